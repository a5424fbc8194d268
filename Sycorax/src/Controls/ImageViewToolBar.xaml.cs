/*
 * Builds the toolbar from its markup, which also wires up the Loaded handler.
 */
using System.Windows;
using System.Windows.Controls;

namespace Sycorax.Controls
{
    public partial class ImageViewToolBar : UserControl
    {
        public ImageViewToolBar()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// WPF raises this once the control is laid out and ready to render.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
