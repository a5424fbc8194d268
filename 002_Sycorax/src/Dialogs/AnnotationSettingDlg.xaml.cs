/*
 * Annotation settings window that only loads its markup and has no logic of its own.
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
    }
}
