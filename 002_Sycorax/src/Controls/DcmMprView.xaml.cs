using System.Windows;
using System.Windows.Controls;

using Themisto.Imaging;

using Sycorax.ViewModel;
using Sycorax.Common;

namespace Sycorax.Controls
{
    /// <summary>
    /// DcmMprView.xaml の相互作用ロジック
    /// </summary>
    public partial class DcmMprView : UserControl
    {


        public DcmMprView()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
