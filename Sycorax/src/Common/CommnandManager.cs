/*
 * Builds the application's menu commands, each created on the first read of its property and kept
 * in a backing field, so every binding gets the same instance. The open commands share one path:
 * the user picks a file or folder, a loader fills a DcmDataManager while a modal waiting dialog
 * runs, any collected errors are shown, and every item the manager holds is then added to
 * App.MainVM. selectedFolder is shared by the file, folder and disc-index commands, so each picker
 * starts in the last directory chosen. The settings commands show a modal dialog and apply the
 * edits only when it returns true, except the gamma command, which restores the old value when it
 * does not.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.IO;
using Microsoft.Win32;
using System.Windows.Forms;
namespace Sycorax.Common {
  public class CommnandManager {
    DelegateCommand _FileOpenCommand;
    DelegateCommand _FolderOpenCommand;
    DelegateCommand _DicomDirCommand;
    DelegateCommand _LocalDBCommand;
    DelegateCommand _PacsCommand;
    DelegateCommand _SaveToLocalDBCommand;
    DelegateCommand _SendToPacsCommand;
    DelegateCommand _ShowNetworkSettingCommand;
    DelegateCommand _ShowWLWWSettingCommand;
    DelegateCommand _ShowAboutCommand;
    DelegateCommand<Sycorax.ViewModel.SeriesViewModel> _RemoveSeriesCommand;
    DelegateCommand _ShowOverlaySettingCommand;
    DelegateCommand _ShowGeneralSettingCommand;
    DelegateCommand _ShowAnnotationSettingCommand;
    DelegateCommand _ShowGammaSettingCommand;
    DelegateCommand _OpenTransferedFolderCommand;
    DelegateCommand _AppExitCommand;
    /// <summary>
    /// Last directory the user chose; it starts empty and changes only after a picker is confirmed.
    /// </summary>
    string selectedFolder = string.Empty;
    public DelegateCommand FileOpenCommand {
      get {
        // The command is built on first access only; later reads return the cached instance.
        if (_FileOpenCommand == null) {
          _FileOpenCommand = new DelegateCommand(() => {
            Microsoft.Win32.OpenFileDialog _Dlg = new Microsoft.Win32.OpenFileDialog();
            _Dlg.InitialDirectory = selectedFolder;
            _Dlg.DefaultExt = "*.*";
            // Cancelling returns before selectedFolder is touched, so the next picker still starts
            // in the previous directory.
            if (_Dlg.ShowDialog() == false) {
              return;
            }
            selectedFolder = Path.GetDirectoryName(_Dlg.FileName);
            try {
              // A file whose name equals the disc index name is loaded as a whole index, through
              // the loader and waiting dialog. Any other file is wrapped directly as a single-file
              // series.
              if (Path.GetFileName(_Dlg.FileName) == Themisto.IO.DcmDIR.FILE_NAME) {
                Themisto.Data.DcmDataManager mgr = new Themisto.Data.DcmDataManager();
                Sycorax.DICOM.FileLoader loader = new DICOM.FileLoader(_Dlg.FileName, mgr);
                Sycorax.Dialogs.WatingDlg _WatingDlg = new Sycorax.Dialogs.WatingDlg(new ViewModel.WaitingDlgViewModel(loader));
                // The waiting dialog is modal, so the loader has stopped before HasError and mgr
                // are read below.
                _WatingDlg.ShowDialog();
                // Errors are reported but do not stop loading; whatever the manager collected is
                // still added to the main view.
                if (loader.HasError) {
                  ViewModel.ErrorDlgViewModel _ErrorVM = new ViewModel.ErrorDlgViewModel(LocalResource.Resource.MSG_DICOMDIR_LOAD_ERROR, loader.ErrorStrings);
                  Sycorax.Dialogs.ErrorDialog _ErrorDlg = new Sycorax.Dialogs.ErrorDialog(_ErrorVM);
                  _ErrorDlg.ShowDialog();
                }

                foreach (Themisto.Data.DcmSeries data in mgr) {
                  App.MainVM.Add(data);
                }
              }
              else {
                Themisto.Data.DcmSeries sr=new Themisto.Data.DcmSeries(new Themisto.IO.DcmFile(_Dlg.FileName));
                App.MainVM.Add(sr);
              }
            }
            catch (Themisto.Common.DcmException e) {
              ViewModel.ErrorDlgViewModel _ErrorVM = new ViewModel.ErrorDlgViewModel(e);
              Sycorax.Dialogs.ErrorDialog _ErrorDlg = new Sycorax.Dialogs.ErrorDialog(_ErrorVM);
              _ErrorDlg.ShowDialog();
            }
          });
        }
        return _FileOpenCommand;
      }
    }

    public DelegateCommand FolderOpenCommand {
      get {
        if (_FolderOpenCommand == null) {
          _FolderOpenCommand = new DelegateCommand(() => {
            // FolderBrowserDialog is a Windows Forms dialog, so it is disposed by the using block
            // and its result is compared with DialogResult.OK.
            using (FolderBrowserDialog _Dlg = new FolderBrowserDialog()) {
              _Dlg.ShowNewFolderButton = false;
              _Dlg.SelectedPath = selectedFolder;
              if (_Dlg.ShowDialog() != DialogResult.OK) {
                return;
              }
              selectedFolder = _Dlg.SelectedPath;
              Themisto.Data.DcmDataManager mgr = new Themisto.Data.DcmDataManager();
              Sycorax.DICOM.FolderLoader loader = new DICOM.FolderLoader(selectedFolder, mgr);
              ViewModel.WaitingDlgViewModel vm = new ViewModel.WaitingDlgViewModel(loader);
              Sycorax.Dialogs.WatingDlg _WatingDlg = new Sycorax.Dialogs.WatingDlg(vm);
              _WatingDlg.ShowDialog();
              if (loader.HasError) {
                ViewModel.ErrorDlgViewModel _ErrorVM = new ViewModel.ErrorDlgViewModel(LocalResource.Resource.MSG_FOLDER_LOAD_ERROR, loader.ErrorStrings);
                Sycorax.Dialogs.ErrorDialog _ErrorDlg = new Sycorax.Dialogs.ErrorDialog(_ErrorVM);
                _ErrorDlg.ShowDialog();
              }
              foreach (Themisto.Data.DcmSeries data in mgr) {
                App.MainVM.Add(data);
              }
            }
          });
        }
        return _FolderOpenCommand;
      }
    }

    public DelegateCommand DicomDirCommand {
      get {
        if (_DicomDirCommand == null) {
          _DicomDirCommand = new DelegateCommand(() => {
            Microsoft.Win32.OpenFileDialog _Dlg = new Microsoft.Win32.OpenFileDialog();
            _Dlg.InitialDirectory = selectedFolder;
            // The file name is prefilled with the index file name, so the picker offers it in the
            // chosen folder.
            _Dlg.FileName = Themisto.IO.DcmDIR.FILE_NAME;
            _Dlg.DefaultExt = "*.*";
            if (_Dlg.ShowDialog() == false) {
              return;
            }
            selectedFolder = Path.GetDirectoryName(_Dlg.FileName);
            Themisto.Data.DcmDataManager mgr = new Themisto.Data.DcmDataManager();
            Sycorax.DICOM.FileLoader loader = new DICOM.FileLoader(_Dlg.FileName, mgr);
            Sycorax.Dialogs.WatingDlg _WatingDlg = new Sycorax.Dialogs.WatingDlg(new ViewModel.WaitingDlgViewModel(loader));
            _WatingDlg.ShowDialog();
            // Same error handling as the open commands: problems are shown, then all loaded data
            // is still added.
            if (loader.HasError) {
              ViewModel.ErrorDlgViewModel _ErrorVM = new ViewModel.ErrorDlgViewModel(LocalResource.Resource.MSG_DICOMDIR_LOAD_ERROR, loader.ErrorStrings);
              Sycorax.Dialogs.ErrorDialog _ErrorDlg = new Sycorax.Dialogs.ErrorDialog(_ErrorVM);
              _ErrorDlg.ShowDialog();
            }

            foreach (Themisto.Data.DcmSeries data in mgr) {
              App.MainVM.Add(data);
            }
          });
        }
        return _DicomDirCommand;
      }
    }

    public DelegateCommand LocalDBCommand {
      get {
        if (_LocalDBCommand == null) {
          _LocalDBCommand = new DelegateCommand(() => {
            // The last search filter is stored under section "App", key "LocalCriteria". It is
            // passed into the dialog and written back after it closes, whatever the result, so the
            // next search opens with the same filter.
            string criteria = AppSettings.GetStringValue(AppSettings.SectionApp, AppSettings.KeyLocalCriteria, string.Empty);
            Dialogs.LocaDBViewModel LocaDBVM = new Dialogs.LocaDBViewModel(criteria);
            var _dlg = new Sycorax.Dialogs.LocalDBDlg(LocaDBVM);
            _dlg.ShowDialog();
            _dlg = null;
            AppSettings.SetStringValue(AppSettings.SectionApp, AppSettings.KeyLocalCriteria, LocaDBVM.CurrentFilter);
            // Every series the dialog loaded is added to the main view, whatever the dialog
            // returned.
            if (LocaDBVM.LoadedSeries.Any()) {
              foreach (var series in LocaDBVM.LoadedSeries) {
                App.MainVM.Add(series);
              }
            }
            LocaDBVM = null;
            // Called after the view model reference is cleared, so this method no longer holds the
            // dialog's data.
            Util.ForceGarbageCollection();
          });
        }
        return _LocalDBCommand;
      }
    }

    public DelegateCommand PacsCommand {
      get {
        if (_PacsCommand == null) {
          _PacsCommand = new DelegateCommand(() => {
            // Works like the local database command, but keeps its filter under key
            // "PacsCriteria".
            string criteria = AppSettings.GetStringValue(AppSettings.SectionApp, AppSettings.KeyPacsCriteria, string.Empty);
            ViewModel.Pacs.SearchViewModel vm = new ViewModel.Pacs.SearchViewModel(criteria);
            Sycorax.Dialogs.PacsClientDlg dlg = new Dialogs.PacsClientDlg(vm);
            dlg.ShowDialog();
            AppSettings.SetStringValue(AppSettings.SectionApp, AppSettings.KeyPacsCriteria, vm.CurrentFilter);
            if (vm.LoadedSeries.Any()) {
              foreach (var series in vm.LoadedSeries) {
                App.MainVM.Add(series);
              }
            }
            vm = null;
          });
        }
        return _PacsCommand;
      }
    }

    public DelegateCommand SaveToLocalDBCommand {
      get {
        if (_SaveToLocalDBCommand == null) {
          _SaveToLocalDBCommand = new DelegateCommand(() => {
            // Save and send both wrap the current series list in a new SaveSeriesViewModel.
            // CleanUp runs after the dialog closes, whether it was confirmed or not.
            ViewModel.SaveSeriesViewModel _VM = new Sycorax.ViewModel.SaveSeriesViewModel(App.MainVM.SeriesListViewModel.SeriesList);
            Sycorax.Dialogs.SaveToLocalDlg _Dlg = new Sycorax.Dialogs.SaveToLocalDlg(_VM);
            _Dlg.ShowDialog();
            _VM.CleanUp();
          }, () => {
            // Can-execute check: the command is disabled while no series is loaded.
            return App.MainVM.LoadedSeriesCount != 0;
          });
        }
        return _SaveToLocalDBCommand;
      }
    }

    public DelegateCommand SendToPacsCommand {
      get {
        if (_SendToPacsCommand == null) {
          _SendToPacsCommand = new DelegateCommand(() => {
            ViewModel.SaveSeriesViewModel _VM = new Sycorax.ViewModel.SaveSeriesViewModel(App.MainVM.SeriesListViewModel.SeriesList);
            Sycorax.Dialogs.SendToPacsDlg _Dlg = new Sycorax.Dialogs.SendToPacsDlg(_VM);
            _Dlg.ShowDialog();
            _VM.CleanUp();
          }, () => {
            return App.MainVM.LoadedSeriesCount != 0;
          });
        }
        return _SendToPacsCommand;
      }
    }

    public DelegateCommand ShowNetworkSettingCommand {
      get {
        if (_ShowNetworkSettingCommand == null) {
          _ShowNetworkSettingCommand = new DelegateCommand(() => {
            // The network setup work is done by App.SetUpNetwork on the running application
            // instance.
            var _app = System.Windows.Application.Current as App;
            _app.SetUpNetwork();
          });
        }
        return _ShowNetworkSettingCommand;
      }
    }

    public DelegateCommand ShowWLWWSettingCommand {
      get {
        if (_ShowWLWWSettingCommand == null) {
          _ShowWLWWSettingCommand = new DelegateCommand(() => {
            Sycorax.Dialogs.WindowingDlg _Dlg = new Sycorax.Dialogs.WindowingDlg();
            // The dialog edits a new view model that is handed the current windowing Manager.
            ViewModel.WindowingSettingVeiwModel _VM = new Sycorax.ViewModel.WindowingSettingVeiwModel();
            _VM.Manager = App.WindowingSettignVM.Manager;
            _Dlg.DataContext = _VM;
            // True only when ShowDialog returned true; on cancel or close the app-wide Manager is
            // not reassigned.
            if (_Dlg.ShowDialog() == true) {
              App.WindowingSettignVM.Manager = _VM.Manager;
            }
          });
        }
        return _ShowWLWWSettingCommand;
      }
    }

    public DelegateCommand ShowAboutCommand {
      get {
        if (_ShowAboutCommand == null) {
          _ShowAboutCommand = new DelegateCommand(() => {
            Sycorax.Dialogs.AboutDlg _Dlg=new Sycorax.Dialogs.AboutDlg();
            _Dlg.ShowDialog();
          });
        }
        return _ShowAboutCommand;
      }
    }

    public DelegateCommand<Sycorax.ViewModel.SeriesViewModel> RemoveSeriesCommand {
      get {
        if (_RemoveSeriesCommand == null) {
          _RemoveSeriesCommand = new DelegateCommand<Sycorax.ViewModel.SeriesViewModel>((arg) => {
            App.MainVM.Remove(arg);
          }, (arg) => { return true; });
        }
        return _RemoveSeriesCommand;
      }
    }

    public DelegateCommand ShowOverlaySettingCommand
    {
      get {
        if (_ShowOverlaySettingCommand == null)
        {
          _ShowOverlaySettingCommand = new DelegateCommand(() =>
          {
            // Modality of the active document, or null when no document is active.
            string Modality=App.MainVM.ActiveDocument != null ? App.MainVM.ActiveDocument.Modality : null;
            // The dialog edits a new manager built from the current App.OverlaySettingModel. On
            // OK, another manager built from the edited one replaces the app-wide model, and the
            // views are refreshed.
            Model.OverlaySettingManager mgr = new Sycorax.Model.OverlaySettingManager(App.OverlaySettingModel);
            // The font size and colour are static and edited in place, so they are restored on cancel.
            double fontSize = Model.OverlaySettingManager.FontSize;
            string fontColor = Model.OverlaySettingManager.FontColor;
            Dialogs.OverlaySettingDlg _Dlg = new Sycorax.Dialogs.OverlaySettingDlg(Modality, mgr);

            if (_Dlg.ShowDialog() == true)
            {
              App.OverlaySettingModel = new Model.OverlaySettingManager(mgr);
              App.MainVM.UpdateOverlaySetting();
            }
            else
            {
              Model.OverlaySettingManager.FontSize = fontSize;
              Model.OverlaySettingManager.FontColor = fontColor;
            }
          }, () => { return true; });
        }
        return _ShowOverlaySettingCommand;
      }
    }

    public DelegateCommand ShowGeneralSettingCommand
    {
      get {
        if (_ShowGeneralSettingCommand == null)
        {
          _ShowGeneralSettingCommand = new DelegateCommand(() =>
          {
            ViewModel.GeneralSettingViewModel _VM = new Sycorax.ViewModel.GeneralSettingViewModel();
            Sycorax.Dialogs.GeneralSettingDlg _Dlg = new Sycorax.Dialogs.GeneralSettingDlg(_VM);
            if (_Dlg.ShowDialog() == true)
            {
              // Edits are applied only when the dialog returns true.
              _VM.UpdateSetting();
            }
          });
        }
        return _ShowGeneralSettingCommand;
      }
    }

    public DelegateCommand ShowAnnotationSettingCommand
    {
      get {
        if (_ShowAnnotationSettingCommand == null)
        {
          _ShowAnnotationSettingCommand = new DelegateCommand(() =>
          {
            ViewModel.AnnotationSettingViewModel _VM = new Sycorax.ViewModel.AnnotationSettingViewModel();
            Dialogs.AnnotationSettingDlg _Dlg = new Sycorax.Dialogs.AnnotationSettingDlg();
            _Dlg.DataContext = _VM;
            if (_Dlg.ShowDialog() == true)
            {
              // The setting is stored first, then the main view redraws its annotations from it.
              _VM.UpdateSetting();
              App.MainVM.UpdateAnnotationSetting();
            }
          });
        }
        return _ShowAnnotationSettingCommand;
      }
    }

    public DelegateCommand ShowGammaSettingCommand
    {
      get {
        if (_ShowGammaSettingCommand == null) {
          _ShowGammaSettingCommand = new DelegateCommand(() => {
            // The static gamma is saved before the dialog opens. If the dialog is not accepted,
            // this value is written back and the images are refreshed, so gamma after a cancel
            // equals gamma before opening. On accept, nothing more is done here.
            double gamma = Themisto.Imaging.DcmImage.Gamma;
            Dialogs.GammaSettingDlg _Dlg = new Dialogs.GammaSettingDlg();
            if (_Dlg.ShowDialog() != true) {
              Themisto.Imaging.DcmImage.Gamma = gamma;
              App.MainVM.UpdateImageSetting();
            }
          });
        }
        return _ShowGammaSettingCommand;
      }
    }

    public DelegateCommand OpenTransferedFolderCommand {
      get {
        if (_OpenTransferedFolderCommand == null) {
          _OpenTransferedFolderCommand = new DelegateCommand(() => {
            // The dialog lists series from App.TransferFolder. Everything in LoadedSeriesList
            // after it closes is added, without checking the dialog result.
            ViewModel.TransferedSeriesViewModel _VM = new Sycorax.ViewModel.TransferedSeriesViewModel(App.TransferFolder);
            Dialogs.TransferedSeriesDlg _Dlg = new Sycorax.Dialogs.TransferedSeriesDlg(_VM);
            _Dlg.ShowDialog();
            foreach (var series in _VM.LoadedSeriesList) {
              App.MainVM.Add(series);
            }
          });
        }
        return _OpenTransferedFolderCommand;
      }
    }

    public DelegateCommand AppExitCommand {
      get {
        if (_AppExitCommand == null) {
          _AppExitCommand = new DelegateCommand(() => {
            // Exiting closes the main window, so that window's normal closing events run.
            System.Windows.Application.Current.MainWindow.Close();
          });
        }
        return _AppExitCommand;
      }
    }

  }
}
