/*
 * Picks one DICOM element from the dictionary: a group filter, the tags of that group, and OK or a
 * double-click on a row to choose. The view model closes the window through its DialogResult.
 */
using System.Windows;

using Sycorax.ViewModel;

namespace Sycorax.Dialogs
{
    /// <summary>
    /// DcmElementSelectDlg.xaml の相互作用ロジック
    /// </summary>
    public partial class DcmElementSelectDlg : Window
    {
        public DcmElementSelectDlg(ElementSelectViewModel vm)
        {
            InitializeComponent();
            this.DataContext = vm;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Callers read SelectedTag after true, so OK does nothing until a tag is selected.
            ElementSelectViewModel vm = this.DataContext as ElementSelectViewModel;
            if (vm.SelectedItem != null)
            {
                vm.SelectTag();
            }
        }
    }
}
