/*
 * Lets the First and Last buttons move the view model held in DataContext to its first or last
 * frame, and supplies a converter that turns a frame count into the index of the last frame.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Sycorax.ViewModel;

namespace Sycorax.Controls
{
    public partial class FrameControl : UserControl
    {
        public class FrameCountConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // The value must be a boxed int or the unboxing cast throws; a count of 10 gives
                // 9, and a count of 0 gives -1.
                int i = (int)value;
                return --i;
            }   // end of convert

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }   // end of ConvertBack
        }   // end of class FrameCountConverter

        public static FrameCountConverter Converter
        {
            get { return new FrameCountConverter(); }
        }

        public FrameControl()
        {
            InitializeComponent();
        }   // end of constructor

        private void First_Click(object sender, RoutedEventArgs e)
        {
            // DataContext must be an ImageViewModelBase; otherwise vm is null and the call below
            // throws.
            ImageViewModelBase vm = DataContext as ImageViewModelBase;
            vm.MoveFirst();
        }   // end of First_Click

        private void Last_Click(object sender, RoutedEventArgs e)
        {
            ImageViewModelBase vm = DataContext as ImageViewModelBase;
            vm.MoveLast();
        }   // end of Last_Click
    }   // end of FrameControl
}   // end of namespace
