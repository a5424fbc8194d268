/*
 * Modal waiting window that takes a WaitingDlgViewModel as its DataContext and tells it to start
 * once the window has loaded.
 */
using System.Windows;
using System.Windows.Controls;
using Sycorax.ViewModel;

namespace Sycorax.Dialogs
{
    public partial class WatingDlg : Window
    {
        public WatingDlg(WaitingDlgViewModel vm)
        {
            this.InitializeComponent();
            this.DataContext = vm;
        }

        private void ThisWindow_Loaded(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as WaitingDlgViewModel;
            // The work starts only after the window is shown, which lets a caller block in
            // ShowDialog.
            vm.Start(sender, e);
        }

    }
}
