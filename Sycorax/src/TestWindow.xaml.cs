/*
 * A simple modal window whose OK and Cancel buttons set DialogResult to true or false.
 */
using System.Windows;

namespace Sycorax
{
    /// <summary>
    /// TestWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class TestWindow : Window
    {
        public TestWindow()
        {
            InitializeComponent();
            this.Loaded += TestWindow_Loaded;
        }

        void TestWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // An implicit style keyed by typeof(Window) does not reach subclasses, so it is looked
            // up and applied here, and then the template is applied again.
            this.Style = this.FindResource(typeof(Window)) as Style;
            this.ApplyTemplate();
        }

        private void btnKOK_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
