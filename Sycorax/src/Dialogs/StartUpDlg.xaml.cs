/*
 * Startup window bound to itself; ShowStartUp starts true and, as a plain auto-property, changes
 * made to it in code do not reach bound controls.
 */
using System.Windows;
using System.Windows.Controls;

using Sycorax.Model;
using Sycorax.ViewModel;

namespace Sycorax.Dialogs
{
    /// <summary>
    /// 起動ダイアログ
    /// </summary>
    public partial class StartUpDlg : Window
    {
        public bool ShowStartUp
        {
            get;
            set;
        }

        public StartUpDlg()
        {
            InitializeComponent();
            ShowStartUp = true;
            this.DataContext = this;
        }

        private void btnAccept_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void btnDecline_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
