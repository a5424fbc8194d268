/*
 * Dialog for saving the series selected in a SaveSeriesViewModel. The echo button tests the chosen
 * server with CEchoClient.Try and the app's AE title. Save gathers the SeriesVm of each selected
 * item into one SaveSeries job and shows it modally: a series-and-file progress dialog when the
 * count is not one, a single progress dialog otherwise. After that dialog closes, any error
 * strings the job collected are shown in an ErrorDialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Sycorax.ViewModel;
using Sycorax.DICOM;
using Sycorax.DB;
using System.Windows.Media.Animation;
using static Sycorax.DB.LocalDB;

namespace Sycorax.Dialogs
{
    /// <summary>
    /// SaveToLocalDlg.xaml の相互作用ロジック
    /// </summary>
    public partial class SaveToLocalDlg : Window
    {
        public SaveToLocalDlg(SaveSeriesViewModel vm)
        {
            InitializeComponent();
            this.DataContext = vm;
        }

        private void btnEcho_Click(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as SaveSeriesViewModel;
            CEchoClient.Try(vm.SelectedServer, App.NetworkModel.AETitle);
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as SaveSeriesViewModel;
            var seriesItmes = vm.SelectedSeries;
            List<SeriesViewModel> series = new List<SeriesViewModel>();
            foreach (var item in seriesItmes)
            {
                series.Add(item.SeriesVm);
            }
            SaveSeries ss = new SaveSeries(series);
            Window dlg = null;
            // Only exactly one series takes the simple dialog; an empty selection also goes to the
            // multi-progress path.
            if(series.Count() != 1)
            {
                var progressVm = new MultiProgressViewModel(LocalResource.Resource.Series, LocalResource.Resource.File, ss);
                dlg = new MultiProgressDlg(progressVm);
                dlg.ShowDialog();
            }
            else
            {
                var progressVm = new ProgressViewModel(LocalResource.Resource.Saving, ss);
                dlg = new ProgressDlg(progressVm);
                dlg.ShowDialog();
            }
            // ShowDialog blocks, so HasError is read only after the progress dialog has closed.
            if (ss.HasError)
            {
                var errorVm = new ErrorDlgViewModel(LocalResource.Resource.MSG_IMAGE_SAVE_ERROR, ss.ErrorStrings);
                var errorDlg = new ErrorDialog(errorVm);
                errorDlg.ShowDialog();
            }
        }
    }
}
