/*
 * Code-behind for a XAML-defined toolbar user control; its constructor only builds the
 * markup-defined element tree.
 */
namespace Sycorax.Controls
{
    using System.Windows.Controls;
    
    
    /// <summary>
    /// ThumbnailViewToolBar
    /// </summary>
    public partial class ThumbnailViewToolBar : UserControl
    {
        public ThumbnailViewToolBar()
        {
            InitializeComponent();
        }
    }
}
