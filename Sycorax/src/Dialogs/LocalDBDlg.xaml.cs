/*
 * Dialog over a LocaDBViewModel that searches, loads and deletes series, each by building a worker
 * object, running it inside a modal waiting or progress dialog, then checking its Result. Only a
 * successful search replaces vm.SearchSeries; load and delete hand their worker to the view model
 * even after a failure, once the error has been shown. Loading closes the dialog with a true
 * result, while search and delete leave it open.
 */
using System.Windows;
using System.Windows.Controls;

using Sycorax.ViewModel;
using Sycorax.DB;
using Sycorax.Common;
using lr = LocalResource;
namespace Sycorax.Dialogs
{
    /// <summary>
    /// ローカルDBダイアログ
    /// </summary>
    public partial class LocalDBDlg : Window
    {
        private LocaDBViewModel vm;

        /// <summary>コンストラクタ</summary>
        /// <param name="vm">LocaDBViewModel</param>
        public LocalDBDlg(LocaDBViewModel vm)
        {
            InitializeComponent();
            this.vm = vm;
            this.DataContext = vm;
        }

        /// <summary>検索</summary>
        private void btnSearch_Click(object sender, RoutedEventArgs e)
        {
            SearchSeries series = new SearchSeries(vm.Criteria);
            WatingDlg dlg = new WatingDlg(new WaitingDlgViewModel(series));
            // series.Result is read only after the waiting dialog has closed.
            dlg.ShowDialog();

            if (series.Result != Threads.RunResult.Success)
            {
                Util.ErrorMessage(series.ErrorString);
                return;
            }
            vm.SearchSeries = series;
        }

        /// <summary>ロード</summary>
        private void btnLoad_Click(object sender, RoutedEventArgs e)
        {
            LoadSeries load = new LoadSeries(vm.SelectedSeriesID);
            MultiProgressDlg dlg = new MultiProgressDlg(new MultiProgressViewModel("Series", "File", load));
            dlg.ShowDialog();
            if (load.Result == Threads.RunResult.Fail)
            {
                Util.ErrorMessage(load.ErrorString);
            }
            vm.LoadSeries = load;
            // Set even when loading failed, so the caller gets true and reads the outcome from
            // vm.LoadSeries.
            this.DialogResult = true;
        }

        /// <summary>削除</summary>
        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = Util.QuestionMessage(lr.Resource.MSG_CONFIRM_REMOVE);
            // Any answer other than OK stops before a worker is built.
            if (result != MessageBoxResult.OK)
            {
                return;
            }

            DeleteSeries delete = new DeleteSeries(vm.SelectedSeriesID);
            ProgressDlg dlg = new ProgressDlg(new ProgressViewModel(lr.Resource.Deleting, delete));
            dlg.ShowDialog();
            if (delete.Result == Threads.RunResult.Fail)
            {
                Util.ErrorMessage(delete.ErrorString);
            }
            vm.DeleteSeries = delete;
        }

        /// <summary>シリーズのチェック状態変更</summary>
        private void ItemsSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // 行のチェックボックスのクリックで選択された場合は、そのクリック自身がチェックを切り替える
            if (System.Windows.Input.Mouse.Captured is CheckBox) return;
            // Each newly selected row is checked; rows that lose selection keep their check state.
            for (int i = 0; i < e.AddedItems.Count; i++ )
            {
                LocaDBViewModel.SeriesRowViewModel item = e.AddedItems[i] as LocaDBViewModel.SeriesRowViewModel;
                item.IsChecked = true;
            }
        }

        
    }
}
