/*
 * Progress window for a MultiProgressViewModel. The view model becomes the DataContext in the
 * constructor, and the Loaded handler starts its work, so the work begins only once the window is
 * shown. A left-button press anywhere on the window drags it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using LocalResource;
using Sycorax.Common;
using Sycorax.DICOM;
using Sycorax.Model;

namespace Sycorax.Dialogs
{
    /// <summary>
    /// ネットワーク経由の読み込み / 転送処理のための MultiProgressDlg コードビハインド
    /// </summary>
    public partial class MultiProgressDlg : Window
    {
        public MultiProgressDlg(ViewModel.MultiProgressViewModel vm)
        {
            InitializeComponent();
            // ThisWindow_Loaded reads the view model back from here, so DataContext must stay a
            // MultiProgressViewModel.
            this.DataContext = vm;
        }

        /// <summary>
        /// Window Loaded イベントの処理
        /// </summary>
        /// <param name="sender">送信側オブジェクト</param>
        /// <param name="e">イベント情報</param>
        private void ThisWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Sender and event arguments of Loaded are passed to Start unchanged.
            var vm = this.DataContext as ViewModel.MultiProgressViewModel;
            vm.Start(sender, e);
        }

        /// <summary>
        /// MouseLeftButtonDown イベント処理
        /// </summary>
        /// <param name="sender">イベント送信側オブジェクト</param>
        /// <param name="e">イベント情報</param>
        private void ThisWindow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // ドラッグによる Window の移動処理を開始する
            DragMove();
        }
    }
}
