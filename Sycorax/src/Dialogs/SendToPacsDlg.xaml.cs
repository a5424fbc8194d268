/*
 * Lets the user test the connection to the selected archive server and send the selected series to
 * it. Sending blocks on a single or two-level progress dialog, then lists any transfer errors
 * before this dialog closes.
 */
using System.Windows;
using System.Windows.Controls;
using LocalResource;
using Sycorax.DICOM;
using Sycorax.ViewModel;

namespace Sycorax.Dialogs
{
    /// <summary>
    /// SendToPacsDlg.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class SendToPacsDlg : Window
    {
        public SendToPacsDlg(SaveSeriesViewModel vm)
        {
            InitializeComponent();

            DataContext = vm;
        }

        private void btnEcho_Click(object sender, RoutedEventArgs e)
        {
            SaveSeriesViewModel vm = DataContext as SaveSeriesViewModel;

            // Uses the application-wide AE title as the calling AE, while the send below takes the
            // view model's CallingAE.
            CEchoClient.Try(vm.SelectedServer, App.NetworkModel.AETitle);
        }

        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            SaveSeriesViewModel vm = DataContext as SaveSeriesViewModel;

            var items = vm.SelectedSeries;

            var series = new System.Collections.Generic.List<Themisto.Data.DcmSeries>();
            foreach (var item in items)
            {
                series.Add(item.Series);
            }

            Window dlg = null;
            CStoreClient storeClient = new CStoreClient(vm.SelectedServer, vm.CallingAE, series);

            ViewModel.MultiProgressViewModel mvm;
            ProgressViewModel pvm;

            // Exactly one series gets the simple progress dialog. Two or more, and also an empty
            // selection, get the series-by-file dialog.
            if (series.Count == 1)
            {
                pvm = new ViewModel.ProgressViewModel(LocalResource.Resource.Sending, storeClient);
                dlg = new ProgressDlg(pvm);
            }
            else
            {
                mvm = new ViewModel.MultiProgressViewModel(Resource.Series, Resource.File, storeClient);
                dlg = new MultiProgressDlg(mvm);
            }
            dlg.ShowDialog();

            if (storeClient.HasError)
            {
                ErrorDlgViewModel dvm = new ErrorDlgViewModel(Resource.MSG_TRANSFER_CMD_ERROR, storeClient.ErrorStrings);
                ErrorDialog errDlg = new ErrorDialog(dvm);
                errDlg.ShowDialog();
            }

            // Closes with true whether or not errors occurred, once the error list has been
            // dismissed.
            DialogResult = true;
        }
    }
}
