/*
 * Code-behind for the window that edits one preset's name, WL and WW; OK, enabled only while the
 * three are valid, closes it with true.
 */
using System.Windows;
using Sycorax.ViewModel;

namespace Sycorax.Dialogs
{
    /// <summary>
    /// WindowingSettingDlg.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class WindowingSettingDlg : Window
    {        
        public WindowingSettingDlg()
        {
            InitializeComponent();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
