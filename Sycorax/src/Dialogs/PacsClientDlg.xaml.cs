/*
 * Query/retrieve dialog on a Pacs.SearchViewModel. Searching for studies and listing the series of
 * the selected studies are done by the view model; this window passes the study selection to it
 * and downloads the checked series. A download issues one C-MOVE per series through
 * CSeriesMoveClient, whose files arrive at the application's storage server and go to the receiver
 * the user picked: into the viewer (SearchViewModel.LoadedSeries), into the local database, into a
 * folder, or as JPEG files.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Themisto.Network.SCU.Criteria;
using Sycorax.Common;
using Sycorax.DICOM;
using Sycorax.Threads;
using Sycorax.ViewModel.Pacs;

namespace Sycorax.Dialogs
{
    /// <summary>
    /// PACS検索ダイアログ
    /// </summary>
    public partial class PacsClientDlg : Window
    {
        private SearchViewModel vm;

        /// <summary>コンストラクタ</summary>
        /// <param name="vm">SearchViewModel</param>
        public PacsClientDlg(SearchViewModel vm)
        {
            InitializeComponent();
            this.vm = vm;
            this.DataContext = vm;
        }

        /// <summary>Studyの選択変更：選択されたStudyのSeriesを検索する</summary>
        private void StudyGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            vm.UpdateStudySelection(e.AddedItems.Cast<StudyViewModel>().ToArray(), e.RemovedItems.Cast<StudyViewModel>().ToArray());
        }

        /// <summary>チェックされたSeriesを取得する</summary>
        private void btnDownload_Click(object sender, RoutedEventArgs e)
        {
            IDcmReceiver receiver = CreateReceiver();
            if (receiver == null)
            {
                return;
            }

            List<ICriteria> criterias = new List<ICriteria>();
            foreach (SeriesViewModel series in vm.SeriesList.Where(o => o.IsChecked == true))
            {
                SeriesCriteria criteria = new SeriesCriteria();
                criteria.StudyInstanceUID = series.StudyInstanceUID;
                criteria.SeriesInstanceUID = series.SeriesInstanceUID;
                criterias.Add(criteria);
            }

            CSeriesMoveClient client = new CSeriesMoveClient(receiver, App.Server, criterias.ToArray(), vm.SelectedServer, vm.CallingAE);
            SeriesDownloadDlg dlg = new SeriesDownloadDlg(client);
            dlg.ShowDialog();

            if (client.Result == RunResult.Fail)
            {
                Util.ErrorMessage(string.Format("{0}\n{1}", LocalResource.Resource.OperationFail, client.ErrorString));
            }
            if (receiver.HasError)
            {
                ErrorDialog errDlg = new ErrorDialog(new ViewModel.ErrorDlgViewModel(LocalResource.Resource.MSG_TRANSFER_CMD_ERROR, receiver.ErrorStrings));
                errDlg.ShowDialog();
            }

            // 取得したSeriesをビューアに表示する
            FileReceiver fileReceiver = receiver as FileReceiver;
            if (fileReceiver != null && fileReceiver.DownloadedSeries.Any())
            {
                vm.LoadedSeries.AddRange(fileReceiver.DownloadedSeries);
                this.DialogResult = true;
            }
        }

        /// <summary>
        /// 選択された取得先のレシーバーを作成する（フォルダ選択がキャンセルされた場合はnull）
        /// </summary>
        private IDcmReceiver CreateReceiver()
        {
            switch (cmbReceiver.SelectedIndex)
            {
                case 1:
                    return new LocalDBSaver();
                case 2:
                case 3:
                    using (System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog())
                    {
                        if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                        {
                            return null;
                        }
                        if (cmbReceiver.SelectedIndex == 2)
                        {
                            return new FileSaver(dlg.SelectedPath);
                        }
                        return new JpegSaver(dlg.SelectedPath);
                    }
                default:
                    return new FileReceiver();
            }
        }
    }
}
