/*
 * Passes list selection changes and item double-clicks to the ThumbnailViewModel in DataContext,
 * and a double-click asks it to show the clicked slice. Each handler does nothing when the view
 * model, item or slice isn't of the expected type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Sycorax.ViewModel;

namespace Sycorax.Controls
{
    public partial class DcmThumbnailView : UserControl
    {
        public DcmThumbnailView()
        {
            InitializeComponent();
        }   // end of constructor

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ThumbnailViewModel vm = DataContext as ThumbnailViewModel;
            if (vm != null)
                vm.SelectedSliceChange();
        }   // end of ListBox_SelectionChanged

        private void ListBoxItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ThumbnailViewModel vm = DataContext as ThumbnailViewModel;
            if (vm == null)
                return;

            // The XAML attaches this handler through the item container style, so the sender is
            // the ListBoxItem that was double-clicked.
            ListBoxItem lbItem = sender as ListBoxItem;
            if (lbItem == null)
                return;

            SliceViewModel item = lbItem.DataContext as SliceViewModel;
            if (item == null)
                return;

            vm.ShowImage(item);
        }   // end of ListBoxItem_MouseDoubleClick

        private void uc_Unloaded(object sender, RoutedEventArgs e)
        {
        }   // end of uc_Unloaded
    }   // end of DcmThumbnailView
}   // end of Sycorax.Controls
