/*
 * Loads the control's markup; the code-behind adds no behaviour of its own.
 */
using System.Windows;
using System.Windows.Controls;
using Sycorax.Common;

namespace Sycorax.Controls
{
    public partial class SeriesDataGrid : UserControl
    {
        public SeriesDataGrid()
        {
            InitializeComponent();
        }
    }
}
