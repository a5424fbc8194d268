/*
 * Starts and stops the DICOM viewer and holds the models and view models that other code reaches
 * through static members of App. OnStartup runs a fixed sequence, and most failures end the
 * process with exit code -1: parse arguments, load setting.xml and push its values into other
 * classes' statics, apply the culture, show the optional startup dialog and splash, load the DICOM
 * dictionary, optionally ask for network settings, open the local series database, create the SCP
 * server, load overlay settings, then show the Shell window. The server's default receive handler
 * saves each incoming file under TransferFolder. OnExit stops the server and writes the same
 * settings back, so every value read in LoadSetting has a matching write there.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.Windows.Threading;

using Themisto.Network;
using Themisto.Network.SCU;
using Themisto.Network.PDU;
using Themisto.Imaging;
using Themisto.Data;
using Themisto.Common;
using Themisto.IO;

using Sycorax.Common;
using Sycorax.Model;
using Sycorax.Dialogs;
using Sycorax.DICOM;
using static Sycorax.DB.LocalDB;

using Sycorax.ViewModel;

using LocalResource;
using NLog;

namespace Sycorax
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Used as the folder name under both ApplicationData and Documents, and as the NLog logger
        /// name.
        /// </summary>
        public static string AppName = "Sycorax";

        /// <summary>
        /// SetUpNetwork replaces this object with the dialog's Setting when the dialog is
        /// confirmed, so code that keeps its own reference can end up holding the old instance.
        /// </summary>
        public static NetworkSettingManager NetworkModel = new NetworkSettingManager();
        public static WindowingSettingVeiwModel WindowingSettignVM = new WindowingSettingVeiwModel();
        /// <summary>
        /// Null until OnStartup constructs it, and it stays null if the constructor throws.
        /// SetUpNetwork and OnExit both check for null before using it.
        /// </summary>
        public static DICOM.ScpServer Server = null;
        public static Sycorax.Model.OverlaySettingManager OverlaySettingModel = new Sycorax.Model.OverlaySettingManager();

        public static MainViewModel MainVM = new MainViewModel();
        public static MouseStatusViewModel MouseStatus = new MouseStatusViewModel();

        /// <summary>
        /// If opening or initializing fails, OnStartup shows an error and exits, so this is
        /// non-null once the Shell window exists.
        /// </summary>
        public static Database LocalDB = null;


        /// <summary>
        /// Computed once at type initialization as ApplicationData\Sycorax\windowing.xml.
        /// LoadSetting reads it and OnExit writes it.
        /// </summary>
        public static string WindowingSettingPath = String.Format("{0}\\{1}", GetFolder(), "windowing.xml");

        /// <summary>
        /// Delegate bound to OnDefaultReceiveDataset. It is handed to the ScpServer constructor as
        /// the handler for received files.
        /// </summary>
        private DICOM.ScpServer.SCPEventHander.DcmFileReceiveHandle defaultRcvHandler;

        /// <summary>
        /// Assigned before Parse runs. If parsing throws, this holds the arguments read so far
        /// rather than null.
        /// </summary>
        public static CommandLine StartUpInfo { get; private set; }

        /// <summary>
        /// Starts as Documents\Sycorax\TransferFiles, is then replaced by KeyTransferFolder from
        /// the settings, and is written back on exit.
        /// </summary>
        public static string TransferFolder { get; set; }


        public static BitmapSource ErrorBitmap
        {
            get
            {
                // Built on first read and frozen. That makes it read-only and usable from threads
                // other than the one that created it.
                if (_ErrorBitmap == null)
                {

                    Uri uri = new Uri("pack://application:,,,/Images/image_error.png", UriKind.RelativeOrAbsolute);


                    _ErrorBitmap = new BitmapImage(uri);
                    _ErrorBitmap.Freeze();
                }
                return _ErrorBitmap;
            }
        }

        private static BitmapSource _ErrorBitmap = null;

        public static Logger Logger
        {
            get
            {
                // Each read asks NLog for the logger named by AppName, so every caller shares the
                // same named logger.
                return LogManager.GetLogger(AppName);
            }
        }

        /// <summary>
        /// Stores arguments as an ordered list of name/value pairs, so a name may appear more than
        /// once and argument order is kept.
        /// </summary>
        public class CommandLine
        {
            private List<KeyValuePair<string, string>> Values { get; set; }

            /// <summary>
            /// Collects every value whose name matches the key exactly (case-sensitive, slash
            /// included, e.g. "/DCM") in argument order. The result is an empty array when none
            /// match.
            /// </summary>
            public string[] this[string key]
            {
                get
                {
                    List<string> ret = new List<string>();
                    foreach (var i in Values)
                    {
                        if (i.Key == key)
                        {
                            ret.Add(i.Value);
                        }
                    }

                    return ret.ToArray();
                }
            }


            public CommandLine()
            {
                Values = new List<KeyValuePair<string, string>>();
            }

            public void Parse(StartupEventArgs e)
            {

                // A slash, one or more word characters, a colon, then the rest. For "/port:104",
                // argname is "/port" and argvalue is "104". Match is not anchored, so a "/name:"
                // anywhere in the argument also matches.
                string pattern = @"(?<argname>/\w+):(?<argvalue>.*)";

                foreach (var arg in e.Args)
                {

                    System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(arg, pattern);

                    if (!match.Success)
                    {
                        // An argument without the "/name:" form is kept under the "/DCM" name. For
                        // example, C:\images\a.dcm contains no slash-word-colon sequence and ends
                        // up here.
                        this.Values.Add(new KeyValuePair<string, string>("/DCM", arg));
                        continue;
                    }

                    string argname = match.Groups["argname"].Value;
                    string argvalue = match.Groups["argvalue"].Value;

                    this.Values.Add(new KeyValuePair<string, string>(argname, argvalue));

                }
            }


            /// <summary>
            /// Returns the first value given for the key, or null when the key never appeared.
            /// </summary>
            public string GetValue(string key)
            {
                string[] vals = this[key];
                if (vals.Length == 0)
                {
                    return null;
                }
                return vals[0];
            }

        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // In WPF, the first window created becomes MainWindow, and closing the only window can
            // end the application. Explicit shutdown keeps the startup dialogs from ending the
            // process until the Shell is set up at the end.
            Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // The shared style dictionary is merged before any dialog is created, so the startup
            // dialogs already pick up these styles.
            string uriString = @"/Sycorax.SimpleStyles;component/Resources/Themes/Wpf/Styles.xaml";
         
            Uri uri = new Uri(uriString, UriKind.Relative);
            ResourceDictionary style = Application.LoadComponent(uri) as ResourceDictionary;
            this.Resources.MergedDictionaries.Add(style);
            

            TransferFolder = String.Format("{0}\\{1}\\{2}", Environment.GetFolderPath(Environment.SpecialFolder.Personal), AppName, "TransferFiles");

            // Set before ChangeCulture below. FindResource throws if no resource keyed "rc"
            // exists.
            ResourceManager.Provider = (System.Windows.Data.ObjectDataProvider)this.FindResource("rc");

            // Argument parsing errors are swallowed, and startup continues with whatever was
            // parsed.
            try
            {
                StartUpInfo = new CommandLine();
                StartUpInfo.Parse(e);
            }
            catch (Exception) { }

            // LoadSetting only logs its failure, so the user sees no message before this exit with
            // code -1.
            if (!LoadSetting())
            {
                Current.Shutdown(-1);
                return;
            }

            // LoadSetting always writes a language when none is stored, so the default passed here
            // is only a fallback.
            CultureInfo culture = CultureInfo.GetCultureInfo( AppSettings.GetStringValue(AppSettings.SectionApp, AppSettings.KeyLanguage, LocalResource.ResourceManager.Default) );


            ResourceManager.ChangeCulture(culture);


            // Enabled unless previously turned off. Cancelling the dialog, or a null dialog
            // result, ends the application.
            if (AppSettings.GetBooleanValue(AppSettings.SectionApp, AppSettings.KeyShowStartUp, true))
            {
                StartUpDlg dlg = new StartUpDlg();

                bool r = dlg.ShowDialog() ?? false;
                if (!r)
                {
                    Current.Shutdown(-1);
                    return;
                }


                // Stores the dialog's choice, which decides whether the dialog appears on the next
                // start.
                AppSettings.SetBooleanValue(AppSettings.SectionApp, AppSettings.KeyShowStartUp, dlg.ShowStartUp);
            }

            SplashScreen splash = new SplashScreen("Images/Splash.png");
            // Shown with automatic closing off; it is closed explicitly with a fade once the setup
            // steps have run.
            splash.Show(false);

            // Dictionary loading returns false only for unrecoverable cases, which are handled
            // inside LoadDictionary.
            if (!LoadDictionary())
            {
                Current.Shutdown(-1);
                return;
            }

            // Ensures ApplicationData\Sycorax exists, since the database, windowing, overlay and
            // settings files all live under it.
            if (!Directory.Exists(GetFolder()))
            {
                Directory.CreateDirectory(GetFolder());
            }

            // Asked only when the server is not set to start and the ask flag is still on. The
            // flag is rewritten from vm.DisplayAtStartUp, which starts true.
            if (!NetworkModel.EnableStartServer && AppSettings.GetBooleanValue(AppSettings.SectionApp, AppSettings.KeyAskNetworkSetting, true))
            {
                AskDialog ask = new AskDialog();

                AskViewModel vm = new AskViewModel();

                vm.Message = LocalResource.Resource.MSG_ASK_NETWORKSETTINGS;
                vm.ShowDisplayAtStartUp = false;
                vm.DisplayAtStartUp = true;

                ask.DataContext = vm;

                bool r = ask.ShowDialog() ?? false;

                if (r)
                {
                    // Server is still null at this point, so SetUpNetwork only saves the new
                    // settings. The server is started further down if EnableStartServer is set.
                    SetUpNetwork();
                }

                AppSettings.SetBooleanValue(AppSettings.SectionApp, AppSettings.KeyAskNetworkSetting, vm.DisplayAtStartUp);
            }


            //local database load

            try
            {

                 // Database file is ApplicationData\Sycorax\LocalDB\series.db. Any failure to
                 // create or initialize it is fatal.
                 LocalDB = new Database(String.Format("{0}\\{1}", GetFolder(), "LocalDB\\series.db"));
                 LocalDB.Initialize();

            }
            catch (Exception er)
            {
                ErrorDlgViewModel erm = new ErrorDlgViewModel(er);

                ErrorDialog error = new ErrorDialog(erm);

               
                error.ShowDialog();
                Current.Shutdown(-1);
                return;


            }

            try
            {
                TransferFolder = AppSettings.GetStringValue(AppSettings.SectionApp, AppSettings.KeyTransferFolder, TransferFolder);
                defaultRcvHandler = OnDefaultReceiveDataset;
                // MainVM receives the server's status changes through the second handler.
                Server = new DICOM.ScpServer(defaultRcvHandler, App.MainVM.LocalServerStatusChangeHandler);

                // A failure to create or start the server only shows a message. Startup then
                // continues without a listening server.
                if (NetworkModel.EnableStartServer)
                {
                    Server.Start(NetworkModel.Port);
                }

            }
            catch (Exception er)
            {
                ErrorDlgViewModel erm = new ErrorDlgViewModel(LocalResource.Resource.MSG_SCPSERVER_EXEC, er.Message);

                ErrorDialog error = new ErrorDialog(erm);

                error.ShowDialog();

            }

            try
            {

                string filepath = String.Format("{0}\\{1}", GetFolder(), "overlay.xml");
                // If overlay.xml cannot be loaded, the user is told and built-in defaults are used
                // instead.
                OverlaySettingModel.Load(filepath);

            }
            catch (Exception er)
            {
                ErrorDlgViewModel erm = new ErrorDlgViewModel(LocalResource.Resource.MSG_OVERLAY_LOAD_ERROR, er.Message);

                ErrorDialog error = new ErrorDialog(erm);

                error.ShowDialog();

                OverlaySettingModel.LoadDefault();

            }


            // Fades the splash out over one second.
            splash.Close(TimeSpan.FromMilliseconds(1000));
            
            // The shutdown mode is switched before the Shell is created, and the Shell is assigned
            // explicitly, so closing it ends the application.
            Current.ShutdownMode = ShutdownMode.OnMainWindowClose;

            Current.MainWindow = new Sycorax.Shell();
            Current.MainWindow.Show();

  
            
        }

        /// <summary>
        /// Shows the network dialog over the current model. On OK, the server is restarted only
        /// when it exists and the port differs; for example, moving from 104 to 11112 calls
        /// Start(11112). The model is then replaced and saved. If Start throws, neither step after
        /// it runs, so the old settings stay in place and an error is shown.
        /// </summary>
        public void SetUpNetwork()
        {

            NetworkSettingDlg dlg = new NetworkSettingDlg(NetworkModel);

            bool? vlgResult = dlg.ShowDialog();

            if (vlgResult ?? false)
            {
               
                try
                {

                    if (NetworkModel.Port != dlg.Setting.Port && Server != null)
                    {
                      Server.Start(dlg.Setting.Port);
                    }

                    
                    NetworkModel = dlg.Setting;

                    NetworkModel.Save();

                }
                catch (Exception er)
                {
                    ErrorDlgViewModel erm = new ErrorDlgViewModel(LocalResource.Resource.MSG_SCPSERVER_EXEC, er.Message);

                    ErrorDialog error = new ErrorDialog(erm);

                    error.ShowDialog();
                }

            }

        }

        protected override void OnExit(ExitEventArgs e)
        {

            base.OnExit(e);

            // The server is stopped before settings are saved.
            if (Server != null) { Server.Stop(); }

            NetworkModel.Save();

            // A settings file that cannot be written is reported; the other settings are still saved.
            try
            {
                WindowingSettignVM.Manager.Save(WindowingSettingPath);
            }
            catch (Exception er)
            {
                Util.ErrorMessage(er.Message);
            }

            MouseStatus.Save();

            try
            {
                OverlaySettingModel.Save( String.Format("{0}\\{1}", GetFolder(), "overlay.xml") );
            }
            catch (Exception er)
            {
                Util.ErrorMessage(er.Message);
            }

            // These writes copy runtime values back into the settings that LoadSetting reads.
            // AppSettings.Save comes last so it includes all of them.
            AppSettings.SetStringValue(AppSettings.SectionApp, AppSettings.KeyTransferFolder, TransferFolder);
            AppSettings.SetIntegerValue(AppSettings.SectionApp, AppSettings.KeyThumbnailColumsCount, ThumbnailViewModel.ThumbnailViewColumnCount);
            AppSettings.SetIntegerValue(AppSettings.SectionApp, AppSettings.KeyLoupeSize, ImageViewModelBase.LoupeSizeValue);
            AppSettings.SetDoubleValue(AppSettings.SectionApp, AppSettings.KeyLoupeMag, ImageViewModelBase.LoupeMagnificationValue);
   
            AppSettings.SetDoubleValue(AppSettings.SectionDCM, AppSettings.KeyGamma, Themisto.Imaging.DcmImage.Gamma);

            // Stores the selected resource culture's name, which the next start passes to
            // CultureInfo.GetCultureInfo.
            AppSettings.SetStringValue(AppSettings.SectionApp, AppSettings.KeyLanguage, LocalResource.ResourceManager.SelectedLocalResourceItem.Culture.ToString());

            // Written in the "a,b|c" form that LoadSetting splits apart again.
            AppSettings.SetStringValue(AppSettings.SectionApp, AppSettings.KeyAnnotationSetting, AnnotationList.GetAnnotationSetting());

            AppSettings.Save(String.Format("{0}\\{1}", GetFolder(), "setting.xml"));

        }

        /// <summary>
        /// Saves each received dataset under TransferFolder, at the path and with the "dcm"
        /// extension chosen by DcmUtil.GetTargetPath. Failures are logged and written to the
        /// console but not rethrown, so the caller never sees them.
        /// </summary>
        private void OnDefaultReceiveDataset(string originatorAE, ushort? originatorMsgID, DcmFile file)
        {
            try
            {
                string dir = TransferFolder;

                string path = Themisto.Util.DcmUtil.GetTargetPath(dir, file, "dcm");


                file.Save(path);
            }
            catch (Exception er)
            {
                
                Logger.ErrorException("App OnDefaultReceiveDataset ", er);

                System.Console.WriteLine( er.Message );
                return;
            }

        }

        public static string GetFolder()
        {
            // Per-user roaming application data folder joined with AppName, typically
            // %APPDATA%\Sycorax.
            return String.Format("{0}\\{1}", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppName);
        }

        /// <summary>
        /// Loads the dictionary from the path in the settings, which is null when none is
        /// configured. A FileFormat error falls back to the parameterless DcmDictionary.Load(),
        /// warns, and continues. A FileOpen error shows a message and aborts, and other
        /// DcmException codes abort after only logging. Exceptions of other types are not caught
        /// here.
        /// </summary>
        private bool LoadDictionary()
        {
            try
            {
                string path = AppSettings.GetStringValue(AppSettings.SectionDCM, AppSettings.KeyDictionary, null);
                DcmDictionary.Load(path);
                return true;
            }
            catch ( DcmException er)
            {
                Logger.ErrorException("App LoadDictionary ", er);

                //辞書ファイルのエラーの場合は、元に戻して読み込み
                if (er.Error == ErrorCode.FileFormat)
                {
                    
                    DcmDictionary.Load();

                    Util.ExclamationMessage(LocalResource.Resource.MSG_INVALID_DICTIONARY);
                    return true;
                }

                if (er.Error == ErrorCode.FileOpen)
                {
                    Util.ErrorMessage(LocalResource.Resource.MSG_LOAD_DICTIONARY_ERROR);
                    return false;
                }

                return false;
            }
            
        }

        /// <summary>
        /// Loads setting.xml, writes defaults for missing keys, then copies values into static
        /// members of other classes. Any exception is logged and returns false, and OnStartup then
        /// exits.
        /// </summary>
        private bool LoadSetting()
        {
 
            try
            {

                AppSettings.Load(String.Format("{0}\\{1}", GetFolder(), "setting.xml"));

                if (AppSettings.GetStringValue(AppSettings.SectionApp, AppSettings.KeyLanguage, null) == null)
                {

                    // The current UI culture is used only when a local resource set exists for it.
                    // For example, fr-FR without French resources falls back to
                    // ResourceManager.Default.
                    string language = System.Globalization.CultureInfo.CurrentUICulture.ToString();

                    CultureInfo culture = CultureInfo.GetCultureInfo(language);

                    if (!ResourceManager.LocalResourcesItems.Any(item => item.Culture.Equals(culture)))
                    {
                        language = LocalResource.ResourceManager.Default;
                    }

                    AppSettings.SetStringValue(AppSettings.SectionApp, AppSettings.KeyLanguage, language);

                }



                // int.MinValue and double.MinValue act as "missing" markers, so a stored value
                // equal to the marker is also replaced by the default.
                if (AppSettings.GetIntegerValue(AppSettings.SectionApp, AppSettings.KeyThumbnailColumsCount, int.MinValue) == int.MinValue)
                {
                    AppSettings.SetIntegerValue(AppSettings.SectionApp, AppSettings.KeyThumbnailColumsCount, 6);
                }

                if (AppSettings.GetIntegerValue(AppSettings.SectionPACS, AppSettings.KeyMaxResult, int.MinValue) == int.MinValue)
                {
                    // The library's current default is stored so that the read below gets it back
                    // unchanged on a first run.
                    AppSettings.SetIntegerValue(AppSettings.SectionPACS, AppSettings.KeyMaxResult, Themisto.Network.SCU.Criteria.Environment.MaxResult);
                }

                if (AppSettings.GetIntegerValue(AppSettings.SectionPACS, AppSettings.KeyMaxPDU, int.MinValue) == int.MinValue)
                {
                    AppSettings.SetIntegerValue(AppSettings.SectionPACS, AppSettings.KeyMaxPDU, (int)UserInformationItem.MAXIMUM_PDU);
                }

                if (AppSettings.GetDoubleValue(AppSettings.SectionDCM, AppSettings.KeyGamma, double.MinValue) == double.MinValue)
                {
                    AppSettings.SetDoubleValue(AppSettings.SectionDCM, AppSettings.KeyGamma, 1.0);
                }



                

                NetworkModel.Load();

                WindowingSettingManager manager = App.WindowingSettignVM.Manager;
                // The manager is loaded in place, then assigned back through the view model's
                // setter.
                manager.Load(WindowingSettingPath);
                App.WindowingSettignVM.Manager = manager;

                // The defaults written above guarantee these keys exist, so the fallback arguments
                // are not reached.
                Themisto.Network.SCU.Criteria.Environment.MaxResult = AppSettings.GetIntegerValue(AppSettings.SectionPACS, AppSettings.KeyMaxResult, Themisto.Network.SCU.Criteria.Environment.MaxResult);
                UserInformationItem.MAXIMUM_PDU = (uint)AppSettings.GetIntegerValue(AppSettings.SectionPACS, AppSettings.KeyMaxPDU, (int)UserInformationItem.MAXIMUM_PDU);



                Themisto.Imaging.DcmImage.Gamma = AppSettings.GetDoubleValue(AppSettings.SectionDCM, AppSettings.KeyGamma, 1.0);

                ThumbnailViewModel.ThumbnailViewColumnCount = AppSettings.GetIntegerValue(AppSettings.SectionApp, AppSettings.KeyThumbnailColumsCount, 6);

                ImageViewModelBase.LoupeSizeValue = AppSettings.GetIntegerValue(AppSettings.SectionApp, AppSettings.KeyLoupeSize, ImageViewModelBase.LoupeSizeValue);
                ImageViewModelBase.LoupeMagnificationValue = AppSettings.GetDoubleValue(AppSettings.SectionApp, AppSettings.KeyLoupeMag, 2.0);

                string setting = AppSettings.GetStringValue(AppSettings.SectionApp, AppSettings.KeySeriesTabContext, null);
                if (!String.IsNullOrEmpty(setting))
                {

                    // Expected form is "group|element" in decimal; for example, "16|16" becomes
                    // Tuple(16, 16). A missing part or a non-number throws inside the try and
                    // leaves TitleElement unchanged.
                    string[] vals = setting.Split('|');
                    try
                    {
                        ushort groupTag = ushort.Parse(vals[0]);
                        ushort elementTag = ushort.Parse(vals[1]);

                        SeriesViewModel.TitleElement = new Tuple<ushort, ushort>(groupTag, elementTag);
                    }
                    catch (Exception) { }

                }


                string annotationSetting = AppSettings.GetStringValue(AppSettings.SectionApp, AppSettings.KeyAnnotationSetting, null);

                if (!String.IsNullOrEmpty(annotationSetting))
                {

                    // Groups are separated by '|' and fields by ','. "a,b|c" calls
                    // SetAnnotationSetting with ["a","b"] and then ["c"].
                    string[] vals = annotationSetting.Split('|');
                    foreach (string val in vals)
                    {
                        string[] secvals = val.Split(',');

                        AnnotationList.SetAnnotationSetting(secvals);
                    }

                }

                MouseStatus.Load();


                return true;
            }
            catch (Exception er)
            {
                Logger.ErrorException("App LoadSetting ", er);

                return false;
            }
        }


    }
}
