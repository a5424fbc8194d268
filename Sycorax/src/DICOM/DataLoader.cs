/*
 * Holds two background jobs that load DICOM data into a DcmDataManager and report progress through
 * IProgress. FolderLoader hands a whole folder to one DcmSeriesLoader and forwards its progress
 * callbacks. FileLoader walks a list of paths, sending DICOMDIR files through DcmSeriesLoader and
 * adding every other path as a single DcmFile, then sorts each series in the manager. Both record
 * failures in the inherited errors list and set Result. A Canceled result set by Cancel is left in
 * place. Load_DICOMDIR runs a FileLoader behind a modal waiting dialog and shows an error dialog
 * afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using
 Sycorax.Model;
using Sycorax.Threads;
using Themisto.Data;
using Themisto.IO;
using Sycorax.Dialogs;
using Sycorax.ViewModel;
using LocalResource;
namespace Sycorax.DICOM
{
    /// <summary>
    /// Dicom フォルダを読み込むクラス
    /// 複数のDicomSeriesを読み込む
    /// </summary>
    public class FolderLoader : Runable, IProgress
{
        string folder;
        DcmDataManager dataManager;
        /// <summary>
        /// Created in the constructor, so Cancel and Status can reach it before Exec runs.
        /// </summary>
        DcmSeriesLoader loader;
        CancellationTokenSource cancelToken = new CancellationTokenSource();

        public event ProgressState.StatusChangeEvent StatusChangeEventHandler;
        /// <summary>
        /// Builds a fresh snapshot on every read, with one parent and the child counts taken from
        /// the series loader.
        /// </summary>
        public ProgressState Status {
            get
            {
                ProgressState state = new ProgressState();
                if (loader == null)
                    return state;

                state.ParentCount = 1;
                state.ChildCount = loader.FileCount;
                state.ChildCompleted = loader.LoadedCount;
                return state;
            }
        }

        public FolderLoader(string folder, DcmDataManager manager)
        {
            // The job counts as running from construction, before Exec starts.
            IsRunning = true;
            EnableCancel = true;
            this.folder = folder;
            this.dataManager = manager;
            loader = new DcmSeriesLoader(dataManager);
        }


        protected override CancellationTokenSource GetCancellationToken()
        {
            return cancelToken;
        }

        public override void Cancel()
        {
            // Result is marked first, so Exec's success assignment after Load returns does not
            // overwrite it.
            Result = RunResult.Canceled;
            loader.Cancel();
        }

        protected override void Exec()
        {
            IsRunning = true;
            DcmSeriesLoader.LoadingStatusChange loadStatusDele = new DcmSeriesLoader.LoadingStatusChange(OnLoadingStatusChange);

            // The progress handler is attached only for the duration of Load, and the finally
            // block detaches it even when Load throws.
            loader.LoadingStatusChangeHandle += loadStatusDele;
            try
            {
                loader.Load(folder, true);
                // A cancel during Load keeps the Canceled result instead of Success.
                if (Result != RunResult.Canceled)
                    Result = RunResult.Success;
            }
            catch (Exception e)
            {
                // Both the loader's own error text and the exception are kept for the caller.
                errors.Add(loader.ErrorString);
                Exception = e;
                Result = RunResult.Fail;

                App.Logger.ErrorException("FolderLoader Exec ", e);
            }
            finally
            {
                loader.LoadingStatusChangeHandle -= loadStatusDele;
            }
            // Reached on success and failure alike, because the catch handles every exception.
            IsRunning = false;
        }

        /// <summary>
        /// Each callback gets its own state object; for example, complete 3 and total 10 report
        /// ChildCompleted 3 of ChildCount 10.
        /// </summary>
        void OnLoadingStatusChange(int complate ,int total)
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

    /// <summary>
    /// Dicomの単一ファイルやDICOMDIR,ディレクトリを読み込む
    /// </summary>
    public class FileLoader:Runable,IProgress {
        public event ProgressState.StatusChangeEvent StatusChangeEventHandler;
        /// <summary>
        /// Returns the same object that Exec updates in place, so readers see live counts.
        /// </summary>
        public ProgressState Status { get { return state; } }

        ProgressState state = new ProgressState();

        CancellationTokenSource cancelToken = new CancellationTokenSource();

        IEnumerable< string> paths;
        DcmDataManager dataManager;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public FileLoader(IEnumerable<string> paths, DcmDataManager manager)
        {
            IsRunning = true;
            EnableCancel = true;
            this.paths = paths;
            this.dataManager = manager;
        }
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public FileLoader(string path, DcmDataManager manager)
        {
            IsRunning = true;
            EnableCancel = true;
            // A single path is wrapped in a one-element array so Exec handles both constructors
            // alike.
            this.paths = new string[] { path };
            this.dataManager = manager;
        }

        /// <summary>
        /// DICOM_DIRを読み込む
        /// </summary>
        public static void Load_DICOMDIR(string path, DcmDataManager manager) {
            // Blocks the caller in ShowDialog while the dialog's view model starts the loader;
            // errors are checked only after the dialog closes.
            var loader = new FileLoader(path, manager);

            //ダイアログ表示
            var vm = new WaitingDlgViewModel(loader);
            var dlg = new WatingDlg(vm);
            dlg.ShowDialog();

            //エラー時エラーダイアログ表示
            if (loader.HasError)
            {
                var evm = new ErrorDlgViewModel(Resource.MSG_DICOMDIR_LOAD_ERROR, loader.ErrorStrings);
                var eDlg = new ErrorDialog(evm);
                eDlg.ShowDialog();
            }
        }

        protected override CancellationTokenSource GetCancellationToken()
        {
            return cancelToken;
        }

        public override void Cancel()
        {
            // Only marks the result; Exec checks it before each path, so the path in progress
            // still finishes.
            Result = RunResult.Canceled;
        }


        protected override void Exec()
        {
            IsRunning = true;
            state.ParentCount = 1;
            // For example, three paths give ChildCount 3, and the first event reports 0 of 3.
            state.ChildCount = paths.Count();
            state.ChildCompleted = 0;

            if (StatusChangeEventHandler != null)
                StatusChangeEventHandler(state);

            foreach (var path in paths)
            {
                if (Result == RunResult.Canceled)
                    break;

                try
                {
                    //Dicom ディレクトリ読み込み
                    if (DcmDIR.IsDICOMDIR(path))
                    {
                        var dcmLoader = new DcmSeriesLoader(dataManager);
                        dcmLoader.Load_DICOMDIR(path, true);
                        // A DICOMDIR error status is recorded without throwing, so the path still
                        // counts as completed.
                        if (dcmLoader.Status == DcmSeriesLoader.State.Error)
                            errors.Add(dcmLoader.ErrorString);
                    }
                    else
                    {
                        //一般ファイル読み込み
                        var file = new DcmFile(path);
                        dataManager.Add(file);
                    }

                    //ステータス更新
                    state.ChildCompleted += 1;
                    // The count advances only when no exception was thrown, so with three paths
                    // and one throwing, progress ends at 2 of 3.
                    if (StatusChangeEventHandler != null)
                        StatusChangeEventHandler(state);
                }
                catch (Exception e)
                {
                    App.Logger.ErrorException("FileLoader Exec ", e);
                    // The message is recorded and the loop moves on to the next path.
                    errors.Add(e.Message);
                }
            }
            //ソート
            foreach (DcmSeries s in dataManager)
            {
                // Sorts every series in the manager, including ones loaded before this job, and
                // does so even after a cancel.
                s.Sort();
            }
            if (Result != RunResult.Canceled)
                Result = RunResult.Success;
            IsRunning = false;
        }
    }
}
