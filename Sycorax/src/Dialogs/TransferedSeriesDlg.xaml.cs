/*
 * Scans the view model's root folder for subfolders that hold a readable image file, then loads
 * the folders the user picks as image series. Each job runs as a Runable behind a modal progress
 * dialog, and the window reads the job's result lists only after that dialog returns.
 * TransferedFolderLoader fills the grid when the window loads. SeriesLoader runs on the Load click
 * and reports two levels of progress: folders as the parent and files within the current folder as
 * the child. Both jobs share the view model passed to the constructor, which also carries the
 * chosen series back to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Sycorax.ViewModel;
using Sycorax.Model;
using Themisto.IO;
using Themisto.Data;
using Sycorax.Threads;

namespace Sycorax.Dialogs
{
    /// <summary>
    /// TransferedSeriesDlg.xaml 的交互逻辑
    /// </summary>
    public partial class TransferedSeriesDlg : Window
    {
        /// <summary>
        /// Setting DataContext lets the grid's TransferedSeriesList binding resolve, and both
        /// handlers cast it back to get the same view model.
        /// </summary>
        public TransferedSeriesDlg(TransferedSeriesViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
        /// <summary>
        /// Rescans every time the window loads. The view model's list is cleared first, so repeated
        /// loads replace the rows instead of adding to them.
        /// </summary>
        private void ThisWindow_Loaded(object sender, RoutedEventArgs e)
        {
            TransferedSeriesViewModel vm = DataContext as TransferedSeriesViewModel;
            TransferedFolderLoader loader = new TransferedFolderLoader(vm);
            ProgressViewModel progVM = new ProgressViewModel(LocalResource.Resource.Loading, loader);
            ProgressDlg progDlg = new ProgressDlg(progVM);
            progDlg.ShowDialog();
            // Runs after the scan whatever its Result, so folders found before a failure are still
            // listed.
            vm.TransferedSeriesList.Clear();
            foreach (TransferedSeriesViewModel.TransferedItem item in loader.TransferedSeriesList)
            {
                vm.Add(item);
            }
        }
        /// <summary>
        /// Loads the selected folders. Only a Success result copies the series into
        /// vm.LoadedSeriesList and sets DialogResult, which closes the modal window. Any other
        /// result leaves the window open with nothing copied.
        /// </summary>
        private void Load_Click(object sender, RoutedEventArgs e)
        {
            TransferedSeriesViewModel vm = DataContext as TransferedSeriesViewModel;
            SeriesLoader loader = new SeriesLoader(vm);
            MultiProgressViewModel progVM =
                new MultiProgressViewModel(LocalResource.Resource.Folder, LocalResource.Resource.File, loader);
            MultiProgressDlg progDlg = new MultiProgressDlg(progVM);
            progDlg.ShowDialog();
            if (loader.Result == RunResult.Success)
            {
                foreach (SeriesViewModel series in loader.LoadedSeriesList)
                {
                    vm.LoadedSeriesList.Add(series);
                }
                this.DialogResult = true;
            }
        }

        public class TransferedFolderLoader : Runable, IProgress
        {
            private TransferedSeriesViewModel vm;
            /// <summary>
            /// Number of top-level subfolders found, used as the progress total.
            /// </summary>
            private int folderCount;

            #region IProgress Members

            public event ProgressState.StatusChangeEvent StatusChangeEventHandler;

            /// <summary>
            /// Snapshot for polling. Completed counts only folders accepted so far, not folders
            /// examined.
            /// </summary>
            public ProgressState Status
            {
                get
                {
                    return new ProgressState()
                        {
                            ParentCount = 1,
                            ChildCount = folderCount,
                            ChildCompleted = TransferedSeriesList.Count
                        };
                }
            }

            #endregion

            public List<TransferedSeriesViewModel.TransferedItem> TransferedSeriesList { get; set; }
            public TransferedFolderLoader(TransferedSeriesViewModel vm)
            {
                IsRunning = true;
                EnableCancel = true;
                this.vm = vm;
                TransferedSeriesList = new List<TransferedSeriesViewModel.TransferedItem>();
            }
            private System.Threading.CancellationTokenSource cancelToken = new System.Threading.CancellationTokenSource();

            protected override System.Threading.CancellationTokenSource GetCancellationToken()
            {
                return cancelToken;
            }
            /// <summary>
            /// Only sets Result. Exec checks it before each folder, so the current folder finishes
            /// and the scan stops before the next one.
            /// </summary>
            public override void Cancel()
            {
                Result = RunResult.Canceled;
            }

            protected override void Exec()
            {
                IsRunning = true;
                try
                {
                    // Directory.GetDirectories without options lists direct subfolders only.
                    // Nested folders are not scanned.
                    string[] folders = System.IO.Directory.GetDirectories(vm.RootFolder);
                    folderCount = folders.Length;
                    // Reports 0 of total before any folder is examined, so the display gets its
                    // total early.
                    NotifyStatusChange(0, folderCount);
                    if (folderCount != 0)
                    {

                        foreach (string folder in folders)
                        {
                            if (Result == RunResult.Canceled)
                                break;
                            DcmFile file = GetFolderFile(folder);
                            // Folders with no readable file are skipped and do not advance the
                            // count. For example, with 5 subfolders of which 2 have no readable
                            // file, progress ends at 3 of 5.
                            if (file != null)
                            {
                                // The count passed to the item is every file in the folder,
                                // including files DcmFile could not read.
                                string[] files = System.IO.Directory.GetFiles(folder);
                                TransferedSeriesList.Add(new TransferedSeriesViewModel.TransferedItem(folder, file,
                                    files.Length, vm.ItemStatusChangeHandle));
                                NotifyStatusChange(TransferedSeriesList.Count, folderCount);
                            }
                        }
                    }
                    if (Result != RunResult.Canceled)
                        Result = RunResult.Success;
                }
                catch (Exception err)
                {
                    Exception = err;
                    Result = RunResult.Fail;
                }
                IsRunning = false;
            }
            /// <summary>
            /// Returns the first file in directory order whose DcmFile constructor does not throw.
            /// Files that throw are skipped silently. Returns null for an empty folder or one with
            /// no readable file.
            /// </summary>
            private DcmFile GetFolderFile(string folder)
            {
                DcmFile result = null;
                try
                {
                    string[] files = System.IO.Directory.GetFiles(folder);
                    foreach (string file in files)
                    {
                        try
                        {
                            result = new DcmFile(file);
                            break;
                        }
                        catch (Exception)
                        {
                        }
                    }
                    return result;
                }
                catch (Exception err)
                {
                    throw err;
                }
            }
            private void NotifyStatusChange(int complate, int total)
            {
                if (StatusChangeEventHandler == null)
                    return;
                ProgressState state = new ProgressState();
                state.ParentCount = 1;
                state.ChildCompleted = 0;
                state.ChildCount = total;
                state.ChildCompleted = complate;
                StatusChangeEventHandler(state);
            }
        }
        public class SeriesLoader : Runable, IProgress
        {
            private TransferedSeriesViewModel vm;
            /// <summary>
            /// Total number of selected folders, fixed at construction from vm.SelectedFolder.
            /// </summary>
            private int folderCount;
            /// <summary>
            /// Number of folders fully loaded so far. OnLoadingStatusChange reads it as the parent
            /// progress while a folder is loading.
            /// </summary>
            private int folderComplate;

            public event ProgressState.StatusChangeEvent StatusChangeEventHandler;

            public ProgressState Status
            {
                get
                {
                    return new ProgressState()
                        {
                            ParentCount = 1,
                            ChildCount = folderCount,
                            ChildCompleted = LoadedSeriesList.Count
                        };
                }
            }

            public List<SeriesViewModel> LoadedSeriesList { get; set; }

            private System.Threading.CancellationTokenSource cancelToken = new System.Threading.CancellationTokenSource();
            public SeriesLoader(TransferedSeriesViewModel vm)
            {
                IsRunning = true;
                this.EnableCancel = true;
                this.vm = vm;

                LoadedSeriesList = new List<SeriesViewModel>();
                folderCount = vm.SelectedFolder.Length;
                StatusString = LocalResource.Resource.Loading;
            }

            protected override System.Threading.CancellationTokenSource GetCancellationToken()
            {
                return cancelToken;
            }
            public override void Cancel()
            {
                Result = RunResult.Canceled;
            }


            /// <summary>
            /// Each folder's series are loaded into one shared DcmDataManager. Per-file progress
            /// from DcmSeriesLoader is forwarded through OnLoadingStatusChange.
            /// </summary>
            protected override void Exec()
            {
                IsRunning = true;
                DcmDataManager dataManager = new DcmDataManager();
                DcmSeriesLoader loader = new DcmSeriesLoader(dataManager);
                DcmSeriesLoader.LoadingStatusChange statusChange = new DcmSeriesLoader.LoadingStatusChange(OnLoadingStatusChange);
                loader.LoadingStatusChangeHandle += statusChange;
                try
                {
                    folderComplate = 0;
                    NotifyParentStatusChange(folderComplate, vm.SelectedFolder.Length);
                    if (folderCount != 0)
                    {
                        foreach (string folder in vm.SelectedFolder)
                        {
                            if (Result == RunResult.Canceled)
                                break;
                            // Cancellation is checked only between folders, so a folder that has
                            // started loading finishes first.
                            loader.Load(folder, true);
                            folderComplate++;
                            NotifyParentStatusChange(folderComplate, vm.SelectedFolder.Length);
                        }
                    }
                    if (Result != RunResult.Canceled)
                        Result = RunResult.Success;
                }
                catch (Exception err)
                {
                    Exception = err;
                    Result = RunResult.Fail;
                }
                finally
                {
                    loader.LoadingStatusChangeHandle -= statusChange;
                    foreach (DcmSeries series in dataManager)
                    {
                        LoadedSeriesList.Add(new SeriesViewModel(series, null, null));
                    }
                }
                IsRunning = false;
            }
            /// <summary>
            /// Called at each folder boundary. It resets the child bar to 0 of 0, so the previous
            /// folder's file count does not carry over.
            /// </summary>
            private void NotifyParentStatusChange(int complate, int total)
            {
                if (StatusChangeEventHandler == null)
                    return;
                ProgressState state = new ProgressState();
                state.ParentCount = total;
                state.ParentCompleted = complate;
                state.ChildCompleted = 0;
                state.ChildCount = 0;
                StatusChangeEventHandler(state);
            }
            /// <summary>
            /// Combines the file progress inside the current folder with the folders already
            /// finished. For example, while loading the third of 4 folders at file 10 of 40, it
            /// reports parent 2 of 4 and child 10 of 40.
            /// </summary>
            private void OnLoadingStatusChange(int complate, int total)
            {
                if (StatusChangeEventHandler == null)
                    return;
                ProgressState state = new ProgressState();
                state.ParentCount = folderCount;
                state.ParentCompleted = folderComplate;
                state.ChildCount = total;
                state.ChildCompleted = complate;
                StatusChangeEventHandler(state);
            }
        }

    }
}
