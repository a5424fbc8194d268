/*
 * Shows errors from an ErrorDlgViewModel, rejecting a null model before any controls are built.
 */
using System.Windows;
using System.CodeDom.Compiler;
using Sycorax.ViewModel;

namespace Sycorax.Dialogs
{
    public partial class ErrorDialog : Window
    {
        public ErrorDialog(ErrorDlgViewModel vm)
        {
            if (vm == null)
            {
                throw new System.ArgumentNullException();
            }

            this.InitializeComponent();

            this.DataContext = vm;
        }
    }
}
