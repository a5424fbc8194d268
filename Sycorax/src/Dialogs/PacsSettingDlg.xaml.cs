/*
 * Dialog around a PacsSettingViewModel, which serves as DataContext for the bound fields and is
 * also kept in a field for the Echo button. Callers read the edited entry back through ServerInfo.
 */
using System.Windows;
using System.Windows.Controls;

using Sycorax.Model;
using Sycorax.DICOM;

namespace Sycorax.Dialogs
{
    /// <summary>
    /// PACS情報ダイアログコードビハインド
    /// </summary>
    public partial class PacsSettingDlg : Window
    {
        private PacsSettingViewModel vm;

        public NetworkSettingManager.ServerInfo ServerInfo
        {
            get
            {
                // Reads the view model from DataContext rather than the field, so the DataContext
                // must not be replaced.
                var vm = this.DataContext as PacsSettingViewModel;
                return vm.Setting;
            }
        }

        /// <summary>
        /// コンストラクタ。
        /// </summary>
        public PacsSettingDlg(PacsSettingViewModel vm)
        {
            InitializeComponent();
            this.vm = vm;
            this.DataContext = vm;
        }

        /// <summary>
        /// Echo 確認のためのイベントハンドラー
        /// </summary>
        /// <param name="sender">イベント発生源</param>
        /// <param name="e">イベントの状態情報</param>
        private void btnEcho_Click(object sender, RoutedEventArgs e)
        {
            // Echoes with the current settings and calling AE title; the button is enabled only
            // while CanEcho is true.
            CEchoClient.Try(vm.Setting, vm.CallingAE);
        }

        /// <summary>
        /// OK ボタン：入力を確定してダイアログを閉じる
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
