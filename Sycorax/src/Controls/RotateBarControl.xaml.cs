/*
 * Builds a user control whose layout comes from its paired markup.
 */
using System.Windows.Controls;

namespace Sycorax.Controls
{
    public partial class RotateBarControl : UserControl
    {
        public RotateBarControl()
        {
            this.InitializeComponent();
        }
    }
}
