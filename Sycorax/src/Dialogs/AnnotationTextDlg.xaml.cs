/*
 * Dialog for entering annotation text, opened at a given screen position; it is its own
 * DataContext, so its XAML bindings resolve against properties such as TargetText.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Sycorax.ViewModel;

namespace Sycorax.Dialogs
{
    /// <summary>
    /// Interaction logic for AnnotationTextDlg.xaml
    /// </summary>
    public partial class AnnotationTextDlg : Window
    {
        private System.Windows.Point position = new Point();
        public string TargetText { get; set; }
        public AnnotationTextDlg(System.Windows.Point position)
        {
            this.InitializeComponent();
            this.DataContext = this;
            this.position = position;
        }

        private void ThisWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The position is applied on Loaded as the window's left and top coordinates.
            this.Left = position.X;
            this.Top = position.Y;
            Keyboard.Focus(txt);
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // In WPF, setting DialogResult on a window shown with ShowDialog closes it and returns
            // true.
            DialogResult = true;
        }
    }
}
