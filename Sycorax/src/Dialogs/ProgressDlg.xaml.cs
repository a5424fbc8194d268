/*
 * Progress window for a single ProgressViewModel. The constructor sets the DataContext, and the
 * Loaded handler starts the work, so the work begins once the window is shown. The JPEG export
 * relies on this: its ShowDialog call returns only when this window closes. A left-button press
 * anywhere drags the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using LocalResource;
using Sycorax.Common;
using Sycorax.DICOM;
using Sycorax.Model;
using Themisto.IO;

namespace Sycorax.Dialogs
{
    /// <summary>
    /// ネットワーク経由の読み込み / 転送処理のための ProgressDlg コードビハインド
    /// </summary>
    public partial class ProgressDlg : Window
    {
        public ProgressDlg(ViewModel.ProgressViewModel vm)
        {
            InitializeComponent();
            // ThisWindow_Loaded reads the view model back from here, so DataContext must stay a
            // ProgressViewModel.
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
            var vm = this.DataContext as ViewModel.ProgressViewModel;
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
