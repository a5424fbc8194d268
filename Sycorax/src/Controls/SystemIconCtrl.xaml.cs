/*
 * User control that shows one of the standard Windows system icons in an Image, chosen through the
 * Icon dependency property. A change to Icon runs a callback. The callback maps the enum value to
 * a System.Drawing icon and converts that icon's handle into a WPF bitmap source. Because Icon is
 * a dependency property, it can be set from styles or bindings as well as from code.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace Sycorax.Controls
{
    public partial class SystemIconCtrl : UserControl
    {
        #region Definitions

        public enum IconKind
        {
            Asterisk = 0,
            Error = 1,
            Exclamation = 2,
            Information = 3,
            Question = 4,
            Shield = 5,
            Warning = 6
        }

        #endregion Definitions

        #region Fields

        /// <summary>
        /// The change callback is static, so it gets the control from the sender and reads the new
        /// value through the Icon wrapper.
        /// </summary>
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
            "Icon",
            typeof(IconKind),
            typeof(SystemIconCtrl),
            new FrameworkPropertyMetadata(IconKind.Asterisk,
                new PropertyChangedCallback((o, e) =>
                    {
                        var control = o as SystemIconCtrl;
                        var icon = GetIcon(control.Icon);
                        control.SetIcon(icon);
                    })));

        #endregion

        #region Properties

        public IconKind Icon
        {
            get { return (IconKind)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }

        #endregion

        #region Constructors and Destructors

        public SystemIconCtrl()
        {
            this.InitializeComponent();
            // The default Asterisk raises no change, so its image is set here.
            this.SetIcon(GetIcon(this.Icon));
        }

        #endregion

        #region Static Methods

        /// <summary>
        /// Values outside the declared members, such as a cast 7, match no case and return null.
        /// </summary>
        private static Icon GetIcon(IconKind kind)
        {
            switch (kind)
            {
                case IconKind.Asterisk:
                    return SystemIcons.Asterisk;

                case IconKind.Error:
                    return SystemIcons.Error;

                case IconKind.Exclamation:
                    return SystemIcons.Exclamation;

                case IconKind.Information:
                    return SystemIcons.Information;

                case IconKind.Question:
                    return SystemIcons.Question;

                case IconKind.Shield:
                    return SystemIcons.Shield;

                case IconKind.Warning:
                    return SystemIcons.Warning;
            }
            return null;
        }

        #endregion

        #region Methods

        private void SetIcon(Icon icon)
        {
            // Int32Rect.Empty converts the whole icon, and empty size options keep the icon's own
            // pixel size.
            BitmapSource src = Imaging.CreateBitmapSourceFromHIcon(
                    icon.Handle,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());

            IconImage.Source = src;
        }

        #endregion
    }
}
