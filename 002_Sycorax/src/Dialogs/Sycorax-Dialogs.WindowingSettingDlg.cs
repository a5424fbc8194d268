/*
 * Code-behind for a window that holds a single text box; the constructor only loads its XAML.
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
    }
}
