/*
 * Confirmation window whose yes button sets DialogResult to true, which closes it and makes
 * ShowDialog return true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Sycorax.Dialogs
{
    /// <summary>
    /// AskDialog.xaml の相互作用ロジック
    /// </summary>
    public partial class AskDialog : Window
    {
        public AskDialog()
        {
            InitializeComponent();
        }

        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
