/*
 * Main-window code-behind that binds to the shared main view model, loads DICOM data from
 * command-line or dropped paths, and offers to save unsaved series on close. Load sorts paths into
 * folders and DICOM files, then fills one DcmDataManager, first from the folders and then from the
 * files, each behind a modal progress dialog. Only if every progress dialog returns true are the
 * collected series added to the main view model. Loader errors are listed in an error dialog after
 * the progress dialog closes and do not stop loading.
 */
using AvalonDock;
using LocalResource;
using Sycorax.Dialogs;
using Sycorax.ViewModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Themisto.Data;
using Themisto.IO;

namespace Sycorax
{
    /// <summary>
    /// Shell.xaml の相互作用ロジック
    /// </summary>
    public partial class Shell : Window
    {
        /// <summary>
        /// コンストラクタ．
        /// </summary>
        public Shell()
        {
            InitializeComponent();
            this.DataContext = App.MainVM;
            this.Closing += Shell_Closing;
        }

        private void Shell_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // 保存されていないシリーズを保存する．

            var unsavedVMs = App.MainVM.GetUnSavedSeriesViewModels();
            // With no unsaved series the window closes without asking.
            if (unsavedVMs.Count() == 0)
            {
                return;
            }

            // 保存しますか？
            var result = MessageBox.Show(Resource.AskSave, Resource.Question, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (result == MessageBoxResult.Cancel){
                // Cancelling the close keeps the window open.
                e.Cancel = true;
                return;
            }

            // Answering No lets the window close without saving. After Yes, the window closes
            // whatever the save dialog returns.
            if (result == MessageBoxResult.Yes)
            {
                var vm = new SaveSeriesViewModel(unsavedVMs);
                var dlg = new SaveToLocalDlg(vm);
                dlg.ShowDialog();
                vm.CleanUp();
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // 起動時にコマンドライン引数から読み込む．
            string[] dcmPaths = App.StartUpInfo["/DCM"];
            // Load runs only when at least one /DCM path was given.
            if (dcmPaths.Length > 0){
                Load(dcmPaths);
            }
        }

        private void Window_Drop(object sender, DragEventArgs e)
        {
            // Data that is not a file-drop list yields null through the as cast and is ignored.
            string[] filepaths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (filepaths != null)
            {
                Load(filepaths);
            }
        }

        /// <summary>
        /// 指定したパスから画像をロードする．
        /// </summary>
        /// <param name="paths"></param>
        private void Load(IEnumerable<string> paths)
        {
            var folderList = new List<string>();
            var fileList = new List<string>();
           
            // 指定されたパスを振り分ける．
            foreach (var filepath in paths)
            {
                // Directories are checked first. Paths that are neither a directory nor a DICOM
                // file are dropped silently.
                if (Directory.Exists(filepath)){
                    folderList.Add(filepath);
                    continue;
                }
                if (DcmFile.IsDicomFile(filepath)){
                    fileList.Add(filepath);
                    continue;
                }
            }
           
            // One manager is shared by both loaders, so series from folders and from files end up
            // in the same list.
            var manager = new DcmDataManager();
            // If either loader returns false, Load returns here and no series is registered.
            if (!LoadFolder(folderList,manager)){
                return;
            }

            if (!LoadFiles(fileList,manager)){
                return;
            }

            // シリーズ一覧に登録．
            for (var i = 0; i < manager.seriesList.Count; i++){
                var series = manager.seriesList[i];
                App.MainVM.Add(series);
                series = null;
            }
            // Clear runs only after every series has been handed to the main view model.
            manager.Clear();
            manager = null;
        }

        /// <summary>
        /// 指定したフォルダから画像をロードする．
        /// </summary>
        /// <param name="manager"></param>
        private bool LoadFolder(IEnumerable<string> folders,DcmDataManager manager)
        {
            var result = true;
            foreach (var path in folders)
            {
                var fileloader = new Sycorax.DICOM.FolderLoader(path, manager);
                var progressVM = new ProgressViewModel(Resource.Loading, fileloader);
                var progressDlg = new ProgressDlg(progressVM);
                var dlgResult = progressDlg.ShowDialog();
                // If a progress dialog does not return true, the remaining folders are skipped and
                // LoadFolder returns false.
                if (dlgResult != true){
                    result = false;
                    break;
                }
                // Load errors are shown but leave the result true, and the loop moves on to the
                // next folder.
                if (fileloader.HasError){
                    var dlgVM = new ErrorDlgViewModel(Resource.MSG_IMAGE_LOAD_ERROR, fileloader.ErrorStrings);
                    var dlg = new ErrorDialog(dlgVM);
                    dlg.ShowDialog();
                    continue;
                }
            }
            return result;
           
        }

        /// <summary>
        /// 指定したファイルから読み込む．
        /// </summary>
        /// <param name="files"></param>
        private bool LoadFiles(IEnumerable<string> files, DcmDataManager manager)
        {
            var result = true;

            // An empty file list succeeds at once, without showing a progress dialog.
            if (!files.Any()){
                return true;
            }

            // ファイルから読み込み．
            var fileLoader = new DICOM.FileLoader(files, manager);
            var vm = new ProgressViewModel(Resource.Loading, fileLoader);
            var dlg = new ProgressDlg(vm);
            var dlgResult = dlg.ShowDialog();

            // The error dialog is shown only when the progress dialog returned true.
            if (dlgResult != true){
                result = false;
            }else if (fileLoader.HasError){
                var errorVM = new ErrorDlgViewModel(Resource.MSG_IMAGE_LOAD_ERROR, fileLoader.ErrorStrings);
                var errorDlg = new ErrorDialog(errorVM);
                errorDlg.ShowDialog();
            }

            return result;
        }
    }
}
