/*
 * Dialog that closes with a true result when any item in its list is double-clicked. Closing it
 * any other way leaves the result false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Sycorax.Dialogs
{
    /// <summary>
    /// JunpListDlg.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class JunpListDlg : Window
    {
        public JunpListDlg()
        {
            this.InitializeComponent();
        }

        private void ListBoxItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            DialogResult = true;
        }
    }
}
