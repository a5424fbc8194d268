/*
 * A tool button that writes its TargetState into the shared App.MouseStatus: a left click assigns
 * the left mouse button, and a right button press assigns the right one. Its nested view model
 * reads and writes that shared status and listens to its change events. As a result, every such
 * button refreshes its indicator image when any button is reassigned. The view model is created in
 * the constructor, receives its Target and listens again on Loaded and detaches from the shared
 * status on Unloaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Sycorax.ViewModel;
using System.ComponentModel;
using System.Windows.Media.Imaging;

namespace Sycorax.Controls
{
    /// <summary>
    /// w‚Ìƒƒ_ƒtƒbƒOX‚¦‚Ég—p‚·‚é XAML ƒR[ƒh‚Ì—á
    ///
    ///     ‚±‚ÌƒvƒƒpƒeƒB‚Ìî•ñ‚ÌŽb—’I‚È’Ç‰Á
    ///     <MyNamespace:MouseStatusButton/>
    ///
    ///
    /// ‚±‚ÌƒvƒƒpƒeƒB‚Ìî•ñ‚ÌŽb—’I‚È’Ç‰Á
    ///     <MyNamespace:MouseStatusButton/>
    ///
    /// </summary>
    public partial class MouseStatusButton : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Holds no button state of its own; both status properties pass straight through to
        /// App.MouseStatus, so all instances share one value.
        /// </summary>
        public class MouseStatusButtonVeiwModel : ViewModelBase
        {
            public MouseStatusViewModel.MouseState LeftButtonStatus
            {
                get { return App.MouseStatus.LeftButtonStatus; }
                set { App.MouseStatus.LeftButtonStatus = value; }
            }

            public MouseStatusViewModel.MouseState RightButtonStatus
            {
                get { return App.MouseStatus.RightButtonStatus; }
                set { App.MouseStatus.RightButtonStatus = value; }
            }

            /// <summary>
            /// Returns the left-button image when this button's tool is on the left mouse button,
            /// the right-button image when it is on the right, and null otherwise. If both mouse
            /// buttons carry the tool, the left image wins.
            /// </summary>
            public BitmapImage MouseStateImage
            {
                get
                {
                    Uri path = null;
                    if (App.MouseStatus.LeftButtonStatus == this.Target)
                    { path = new Uri("pack://application:,,,/Images/MouseLeft.png"); }
                    else if (App.MouseStatus.RightButtonStatus == this.Target)
                    { path = new Uri("pack://application:,,,/Images/MouseRight.png"); }
                    else
                    { return null; }
                    var im = new BitmapImage(path);
                    // Freezing makes the bitmap immutable, so WPF can share it and use it across
                    // threads.
                    im.Freeze();
                    return im;
                }
            }

            MouseStatusViewModel.MouseState target;

            public MouseStatusViewModel.MouseState Target
            {
                get { return target; }
                set
                {
                    // Assigning the same tool raises nothing; a different tool can change which
                    // image applies.
                    if (target != value)
                    {
                        target = value;
                        RaisePropertyChanged("MouseStateImage");
                    }
                }
            }

            PropertyChangedEventHandler handler;

            public MouseStatusButtonVeiwModel()
            {
                this.Target = MouseStatusViewModel.MouseState.None;
                handler = new PropertyChangedEventHandler(status_PropertyChanged);
                // App.MouseStatus outlives this button, so this subscription keeps the view model
                // reachable until Unload removes the same stored handler.
                App.MouseStatus.PropertyChanged += handler;
            }

            public void Unload()
            {
                App.MouseStatus.PropertyChanged -= handler;
            }

            /// <summary>
            /// Listens again after an Unload, once only, and shows the assignment made meanwhile.
            /// </summary>
            public void Load()
            {
                App.MouseStatus.PropertyChanged -= handler;
                App.MouseStatus.PropertyChanged += handler;
                RaisePropertyChanged("MouseStateImage");
            }

            void status_PropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                // Other property changes on the shared status are ignored.
                if (e.PropertyName == "LeftButtonStatus" || e.PropertyName == "RightButtonStatus")
                {
                    RaisePropertyChanged("MouseStateImage");
                }
            }
        }

        /// <summary>
        /// Registered as attached with a default path; the measure and arrange flags rerun layout
        /// when the path changes.
        /// </summary>
        public static readonly DependencyProperty ImageProperty = DependencyProperty.RegisterAttached(
            "Image",
            typeof(string),
            typeof(MouseStatusButton),
            new FrameworkPropertyMetadata(
                "pack://application:,,,/Images/Viewing.png",
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));
        public string Image
        {
            get { return (string)GetValue(ImageProperty); }
            set { SetValue(ImageProperty, value); }
        }

        /// <summary>
        /// Defaults to Paging, so a button declared without TargetState assigns that tool.
        /// </summary>
        public static readonly DependencyProperty TargetStateProperty = DependencyProperty.Register(
            "TargetState",
            typeof(MouseStatusViewModel.MouseState),
            typeof(MouseStatusButton),
            new PropertyMetadata(MouseStatusViewModel.MouseState.Paging)
            );
        public MouseStatusViewModel.MouseState TargetState
        {
            get { return (MouseStatusViewModel.MouseState)GetValue(TargetStateProperty); }
            set { SetValue(TargetStateProperty, value); }
        }

        public MouseStatusButton()
        {
            this.InitializeComponent();
            this.DataContext = new MouseStatusButtonVeiwModel();
        }

        private void uc_Loaded(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as MouseStatusButtonVeiwModel;
            // TargetState is copied only here, so a value changed after loading does not reach the
            // image logic until the next Loaded.
            vm.Target = this.TargetState;
            vm.Load();
        }

        private void uc_Unloaded(object sender, RoutedEventArgs e)
        {
            MouseStatusButtonVeiwModel vm = this.DataContext as MouseStatusButtonVeiwModel;
            vm.Unload();
        }

        private void Button_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var vm = this.DataContext as MouseStatusButtonVeiwModel;
            // Acts on press rather than release, and leaves the left-button assignment unchanged.
            vm.RightButtonStatus = this.TargetState;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as MouseStatusButtonVeiwModel;
            // Click comes from the left mouse button, so a click puts this tool on the left
            // button.
            vm.LeftButtonStatus = this.TargetState;
        }
    }
}
