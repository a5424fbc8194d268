/*
 * Hosts a tab control whose tabs (Image, Thumbnail, MPR) choose the series' view type, beside the
 * series' own commands; the converter turns the view type into the tab index and back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Sycorax.ViewModel;

namespace Sycorax.Controls
{
    /// <summary>
    /// w‚Ìƒƒ_ƒtƒbƒOX‚¦‚Ég—p‚·‚é XAML ƒR[ƒh‚Ì—á
    ///
    ///     ‚±‚ÌƒvƒƒpƒeƒB‚Ìî•ñ‚ÌŽb—’I‚È’Ç‰Á
    ///     <MyNamespace:TabToolBar/>
    ///
    ///
    /// ‚±‚ÌƒvƒƒpƒeƒB‚Ìî•ñ‚ÌŽb—’I‚È’Ç‰Á
    ///     <MyNamespace:TabToolBar/>
    ///
    /// </summary>
    public partial class TabToolBar :  System.Windows.Controls.UserControl
    {
        public class ViewTypeConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return (int)(SeriesViewModel.DcmViewType)value;
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                int index = (int)value;
                if (index < 0)
                    return Binding.DoNothing;
                return (SeriesViewModel.DcmViewType)index;
            }
        }

        public static ViewTypeConverter Converter
        {
            get { return new ViewTypeConverter(); }
        }

        public TabToolBar()
        {
            this.InitializeComponent();
        }
    }
}
