/*
 * Toolbar user control whose code-behind only loads its XAML and adds no logic or state.
 */
using System.Windows;
using System.Windows.Controls;

using Sycorax.ViewModel;
using Sycorax.Model;

namespace Sycorax.Controls
{
    public partial class MprViewToolBar : UserControl
    {
        public MprViewToolBar()
        {
            InitializeComponent();
        }
    }
}
