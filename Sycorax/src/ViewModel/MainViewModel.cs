/*
 * Holds the viewer's top-level state: every loaded series, the subset open as documents, and which
 * one is active. Loading goes through Add, which also refreshes the save and send commands. Close
 * only hides a series, while Remove may offer to save its changes, then cleans it up and drops it
 * from the loaded list. Settings changes and view synchronisation are passed on to every open
 * series. Server state arrives through LocalServerStatusChangeHandler and ends up in ServerStatus.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using Microsoft.Win32;
using System.Linq;
using Themisto.Data;
using Themisto.Network;
using Sycorax.Common;
using System;
using Sycorax.DB;
using Sycorax.Dialogs;
using ServerState = Themisto.Network.SCP.DcmServer.ServerState;
using ServerStatusChangeHandler = Themisto.Network.SCP.DcmServer.ServerStatusChangeHandler;

namespace Sycorax.ViewModel
{
    public class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Series currently open as documents, a subset of the loaded series held in
        /// SeriesListViewModel.
        /// </summary>
        public ObservableCollection<SeriesViewModel> SelectedSeriesList { get; set; }
        public SeriesListViewModel SeriesListViewModel { get; private set; }

        public int LoadedSeriesCount
        {
            get
            {
                return this.SeriesListViewModel.SeriesList.Count;
            }
        }

        private string _StatusMessage = string.Empty;
        public string StatusMessage
        {
            get
            {
                return _StatusMessage;
            }
            set
            {
                _StatusMessage = value;
                this.RaisePropertyChanged("StatusMessage");
            }
        }

        SeriesListViewModel[] lists;
        public IEnumerable<SeriesListViewModel> Lists
        {
            get
            {
                // Built on first read as a one-element array holding SeriesListViewModel; the same
                // array is returned on every later read.
                if (lists == null)
                {
                    lists = new SeriesListViewModel[]{
                        this.SeriesListViewModel
                        };
                }
                return lists;
            }
        }

        private SeriesViewModel _activeDocument;
        public SeriesViewModel ActiveDocument
        {
            get
            {
                return _activeDocument;
            }
            set
            {
                if (_activeDocument != value)
                {
                    _activeDocument = value; this.RaisePropertyChanged("ActiveDocument");
                }
            }
        }

        /// <summary>
        /// Delegate wrapping OnServerStatusChange, created in the constructor; whoever holds it
        /// reports server state through it.
        /// </summary>
        public ServerStatusChangeHandler LocalServerStatusChangeHandler;
        private ServerState _ServerStatus;
        public ServerState ServerStatus
        {
            get
            {
                return _ServerStatus;
            }
            set
            {
                // Raises a notification on every assignment, even when the state is unchanged.
                _ServerStatus = value;
                this.RaisePropertyChanged("ServerStatus");
            }
        }

        public CommnandManager Commands { get; set; }

        public MainViewModel()
        {
            this.Commands = new CommnandManager();
            this.SelectedSeriesList = new ObservableCollection<SeriesViewModel>();
            this.SeriesListViewModel = new SeriesListViewModel();
            this.LocalServerStatusChangeHandler = new ServerStatusChangeHandler(this.OnServerStatusChange);
        }

        public void Add(DcmSeries series)
        {
            // Wraps the series in a new view model, registers it as loaded, opens it and makes it
            // active. The save and send commands then re-query CanExecute so their enabled state
            // can reflect the new series.
            SeriesViewModel vm = new SeriesViewModel(series, null, null);
            this.SeriesListViewModel.SeriesList.Add(vm);
            this.SelectedSeriesList.Add(vm);
            this.ActiveDocument = vm;

            this.Commands.SaveToLocalDBCommand.RaiseCanExecuteChanged();
            this.Commands.SendToPacsCommand.RaiseCanExecuteChanged();

            this.RaisePropertyChanged("LoadedSeriesCount");
        }

        public void Add(SeriesViewModel seriesVm)
        {
            // Same steps as the other overload, for a view model that already exists.
            this.SeriesListViewModel.SeriesList.Add(seriesVm);
            this.SelectedSeriesList.Add(seriesVm);
            this.ActiveDocument = seriesVm;

            this.Commands.SaveToLocalDBCommand.RaiseCanExecuteChanged();
            this.Commands.SendToPacsCommand.RaiseCanExecuteChanged();

            this.RaisePropertyChanged("LoadedSeriesCount");
        }

        public SeriesViewModel[] GetUnSavedSeriesViewModels()
        {
            List<SeriesViewModel> list = new List<SeriesViewModel>();
            foreach (var item in this.SeriesListViewModel.SeriesList)
            {
                // Only series flagged dirty are returned; an empty array means nothing awaits
                // saving.
                if (item.IsDirty)
                {
                    list.Add(item);
                }
            }
            return list.ToArray();
        }

        public void SyncSeries(bool bSync)
        {
            // Only single-view series carry the sync flag. All flags are set first and
            // notifications raised in a second pass, so any view that re-reads IsSyncAllView sees
            // the final flags of every view rather than a half-updated set.
            foreach (var item in App.MainVM.SelectedSeriesList)
            {
                if (item.ViewType == SeriesViewModel.DcmViewType.Image)
                    item.ImageViewModel.Sync = bSync;
            }

            foreach (var item in App.MainVM.SelectedSeriesList)
            {
                if (item.ViewType == SeriesViewModel.DcmViewType.Image)
                    item.ImageViewModel.RaisePropertyChanged("IsSyncAllView");
            }
        }

        public void CheckSyncFlagState()
        {
            // Re-raises IsSyncAllView on each single-view series without changing any flag, so
            // views recompute their shown sync state.
            foreach (var item in App.MainVM.SelectedSeriesList)
            {
                if (item.ViewType == SeriesViewModel.DcmViewType.Image)
                    item.ImageViewModel.RaisePropertyChanged("IsSyncAllView");
            }
        }

        public void UpdateOverlaySetting()
        {
            // Only open series receive the new settings; loaded but closed series are not touched,
            // here or in the two methods below.
            foreach (var item in App.MainVM.SelectedSeriesList)
            {
                item.ImageViewModel.UpdateOverlaySetting();
            }
        }

        public void UpdateAnnotationSetting()
        {
            foreach (var item in App.MainVM.SelectedSeriesList)
            {
                item.UpdateAnnotationSetting();
            }
        }

        public void UpdateImageSetting()
        {
            foreach (var item in App.MainVM.SelectedSeriesList)
            {
                item.UpdateImageSetting();
            }
        }

        internal void Close(SeriesViewModel series)
        {
            // Close only removes the series from the open documents; it stays loaded and can be
            // reopened through SelectSeries. The active document is cleared once nothing remains
            // open.
            this.SelectedSeriesList.Remove(series);
            if (this.SelectedSeriesList.Any() == false)
            {
                this.ActiveDocument = null;
            }
        }

        internal void Remove(SeriesViewModel series)
        {
            if (series.IsDirty)
            {
                // A DBSeriesID of -1 picks the first-save prompt and later the full save-to-local
                // command; any other id asks to save and only updates annotations through a task
                // run under a progress dialog.
                string msg = (series.DBSeriesID == -1) ? LocalResource.Resource.AskSaveFirst : LocalResource.Resource.AskSave;
                MessageBoxResult result = MessageBox.Show(msg, LocalResource.Resource.Question,
                    MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                // Cancel aborts the removal entirely; No falls through and discards the changes.
                if (result == MessageBoxResult.Cancel)
                    return;

                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        if (series.DBSeriesID == -1)
                        {
                            series.SaveToLocalCommand.Execute();
                            // A first save that failed leaves no DBSeriesID: the series stays.
                            if (series.DBSeriesID == -1)
                                return;
                        }
                        else
                        {
                            UpdateAnnotationThread treatment = new UpdateAnnotationThread(series);
                            ProgressViewModel vm = new ProgressViewModel(
                                LocalResource.Resource.Loading, treatment);
                            ProgressDlg dlg = new ProgressDlg(vm);
                            // ShowDialog is modal, so HasError is read only after the progress
                            // dialog has closed.
                            dlg.ShowDialog();

                            if (treatment.HasError)
                            {
                                ErrorDlgViewModel errorVM = new ErrorDlgViewModel(
                                    LocalResource.Resource.MSG_IMAGE_SAVE_ERROR, treatment.ErrorStrings);
                                ErrorDialog errorDlg = new ErrorDialog(errorVM);
                                errorDlg.ShowDialog();
                                return;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure while saving is shown, and the series stays with its changes.
                        Console.WriteLine(e.Message);
                        Console.WriteLine(e.StackTrace);
                        ErrorDialog errorDlg = new ErrorDialog(new ErrorDlgViewModel(e));
                        errorDlg.ShowDialog();
                        return;
                    }
                }
            }

            this.SelectedSeriesList.Remove(series);
            if (this.SelectedSeriesList.Any() == false)
            {
                this.ActiveDocument = null;
            }

            // Cleanup runs after the series leaves the open documents but before it leaves the
            // loaded list; a forced collection follows once the last references here are dropped.
            series.CleanUp();

            this.SeriesListViewModel.Remove(series);
            series = null;

            this.RaisePropertyChanged("LoadedSeriesCount");

            Util.ForceGarbageCollection();
        }

        internal void SelectSeries(SeriesViewModel series)
        {
            // Adds the series to the open documents only if it is not already there, so
            // reselecting never duplicates an entry, then makes it active.
            if (this.SelectedSeriesList.IndexOf(series) == -1)
            {
                this.SelectedSeriesList.Add(series);
            }
            this.ActiveDocument = series;
        }

        private void OnServerStatusChange(ServerState status)
        {
            // Runs whenever server state is reported through LocalServerStatusChangeHandler.
            ServerStatus = status;
        }
    }
    #region Converter
    /// <summary>
    /// Passes a SeriesViewModel through unchanged in both directions. Any other value, including
    /// null, yields Binding.DoNothing, so the binding leaves its target as it was rather than
    /// assigning something that is not a series.
    /// </summary>
    class ActiveDocumentConverter : System.Windows.Data.IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is SeriesViewModel)
            {
                return value;
            }
            return System.Windows.Data.Binding.DoNothing;
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is SeriesViewModel)
            {
                return value;
            }
            return System.Windows.Data.Binding.DoNothing;
        }

        #endregion
    }
    #endregion
}
