/*
 * Annotation settings window; its only logic is closing with true on OK.
 */
using System.Windows;
using System.Windows.Controls;

namespace Sycorax.Dialogs
{
    /// <summary>
    /// AnnotationSettingDlg.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class AnnotationSettingDlg : Window
    {
        public AnnotationSettingDlg()
        {
            InitializeComponent();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // The caller applies the edited settings only when the dialog returns true.
            this.DialogResult = true;
        }
    }
}
