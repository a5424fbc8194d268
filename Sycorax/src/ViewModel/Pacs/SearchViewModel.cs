/*
 * A WPF view model for a PACS search screen that holds the study search criteria, runs study and
 * series find clients behind a modal waiting dialog, and shows the results in StudiesList and
 * SeriesList. The criteria properties all read and write one StudyCriteria object and raise change
 * notifications, so that object must exist before any of them is used. Choosing studies triggers a
 * series query through UpdateStudySelection, and the selectAll flag follows each series' check
 * state through OnItemStatusChange. The criteria and the recent ID and name lists round-trip
 * through the CurrentFilter string, which the constructor applies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

using Themisto.Data;
using Themisto;
using System.Windows;
using Themisto.Network.SCU.Criteria;
using System.Collections;
using Themisto.Network.SCP;
using Sycorax;
using Sycorax.Dialogs;
using Sycorax.Threads;
using Sycorax.Common;
using Sycorax.DICOM;
using Sycorax.Model;

namespace Sycorax.ViewModel.Pacs
{
    public class SearchViewModel : ViewModelBase
    {        
        #region Field

        /// <summary>
        /// All Check的狀態值
        /// </summary>
        private bool selectAll = false;

        /// <summary>
        /// Non-empty patient names and IDs typed into the criteria are pushed here, then exposed as
        /// arrays for the pick lists and saved as part of CurrentFilter.
        /// </summary>
        private RecetnValueList<string> recentNameList = new RecetnValueList<string>();
        private RecetnValueList<string> recentIDList = new RecetnValueList<string>();

        /// <summary>
        /// Null when no server is configured; SelectedHost and SelectedPort then return empty
        /// strings, and SearchStudyCommand cannot execute.
        /// </summary>
        private NetworkSettingManager.ServerInfo selectedServer;

        /// <summary>
        /// series item狀態變更後的handle
        /// </summary>
        private SeriesViewModel.ItemStatusChangeHandle ItemStatusChangeHandle;

        private DelegateCommand clearCommand;
        private DelegateCommand searchStudyCommand;
        private DelegateCommand searchTodayCommand;
        private DelegateCommand searchYesterdayCommand;

        #endregion

        #region Properties

        /// <summary>
        /// 網路服務相關設定
        /// </summary>
        public NetworkSettingManager.ServerInfo[] Servers
        {
            get
            {
                // A new array is built from App.NetworkModel on every read, so the binding sees a
                // snapshot that is refreshed only when "Servers" is raised by the NetworkManager
                // setter.
                List<NetworkSettingManager.ServerInfo> svrList = new List<NetworkSettingManager.ServerInfo>();
                foreach (NetworkSettingManager.ServerInfo svr in App.NetworkModel)
                {
                    svrList.Add(svr);
                }

                return svrList.ToArray();
            }
        }

        public string SelectedHost
        {
            get
            {
                if (selectedServer == null)
                    return string.Empty;

                return selectedServer.Host;
            }
        }

        public string SelectedPort
        {
            get
            {
                if (selectedServer == null)
                    return string.Empty;

                return selectedServer.Port.ToString();
            }
        }

        public NetworkSettingManager.ServerInfo SelectedServer
        {
            get { return selectedServer; }
            // SelectedHost and SelectedPort are computed from this field, so their notifications
            // are raised here as well.
            set
            {
                if (this.selectedServer != value)
                {
                    this.selectedServer = value;

                    RaisePropertyChanged("SelectedServer");
                    RaisePropertyChanged("SelectedHost");
                    RaisePropertyChanged("SelectedPort");
                }
            }
        }

        /// <summary>
        /// PatientID
        /// </summary>
        public string PatientID
        {
            // Reads straight from StudyCriteria, so the constructor must create that object before
            // the view binds.
            get { return StudyCriteria.PatientID; }
            set
            {
                if (StudyCriteria.PatientID != value)
                {
                    StudyCriteria.PatientID = value;
                    RaisePropertyChanged("PatientID");

                    // Null or empty values are not recorded, so ClearCommand and empty filter
                    // fields never add blank entries to the recent list.
                    if (!string.IsNullOrEmpty(value))
                    {
                        recentIDList.Push(value);
                        RaisePropertyChanged("RecentPatientIDList");
                    }
                }
            }
        }

        /// <summary>
        /// 病人姓名
        /// </summary>
        public string PatientName
        {
            get { return StudyCriteria.PatientName; }
            set
            {
                if (this.StudyCriteria.PatientName != value)
                {
                    StudyCriteria.PatientName = value;
                    RaisePropertyChanged("PatientName");

                    if (!string.IsNullOrEmpty(value))
                    {
                        recentNameList.Push(value);
                        RaisePropertyChanged("RecentPatientNameList");
                    }
                }
            }
        }

        /// <summary>
        /// 病人生日
        /// </summary>
        public DateTime? BirthDay
        {
            get { return StudyCriteria.PatientBirthDay; }
            set
            {
                if (StudyCriteria.PatientBirthDay != value)
                {
                    StudyCriteria.PatientBirthDay = value;
                    RaisePropertyChanged("BirthDay");
                }
            }
        }

        /// <summary>
        /// 檢查號碼
        /// </summary>
        public string AccessionNO
        {
            get { return StudyCriteria.AccesionNumber; }
            set
            {
                if (StudyCriteria.AccesionNumber != value)
                {
                    StudyCriteria.AccesionNumber = value;
                    RaisePropertyChanged("AccessionNO");
                }
            }
        }

        /// <summary>
        /// 檢查日期起始日期
        /// </summary>
        public DateTime? StudyDateFrom
        {
            get { return StudyCriteria.StudyDateFrom; }
            set
            {
                if (StudyCriteria.StudyDateFrom != value)
                {
                    StudyCriteria.StudyDateFrom = value;
                    RaisePropertyChanged("StudyDateFrom");
                }
            }
        }

        /// <summary>
        /// 檢查日期結束日期
        /// </summary>
        public DateTime? StudyDateTo
        {
            get { return StudyCriteria.StudyDateTo; }
            set
            {
                if (StudyCriteria.StudyDateTo != value)
                {
                    StudyCriteria.StudyDateTo = value;
                    RaisePropertyChanged("StudyDateTo");
                }
            }
        }

        /// <summary>
        /// 檢查Modality
        /// </summary>
        public string Modality
        {
            get { return StudyCriteria.ModalityInStudy; }
            set
            {
                if (StudyCriteria.ModalityInStudy != value)
                {
                    StudyCriteria.ModalityInStudy = value;
                    RaisePropertyChanged("Modality");
                }
            }
        }

        /// <summary>
        /// Modality清單
        /// </summary>
        public string[] ModalityList
        {
            get
            {
                // The leading empty string gives the picker a "no modality" choice. A new array is
                // returned on each read.
                return new string[]{"", "AS", "BI", "CD", "CP", "CR", "CS", "CT", "DD", "DG", "DM", "DR", "DS", "EC", "ECG",
                     "ES", "FA", "FS", "LP", "LS", "MA", "MG", "MR", "MS", "NM", "OT", "PT", "RF", "RG", "SC", "ST", "TG",
                     "US", "VF", "XA", "XC"};
            }
        }

        /// <summary>
        /// Series全選
        /// </summary>
        public bool IsCheckAll
        {
            get
            {
                return selectAll;
            }
            set
            {
                // The new value is copied to every series currently in SeriesList; an empty list
                // just stores the flag.
                if (selectAll != value)
                {
                    selectAll = value;
                    RaisePropertyChanged("IsCheckAll");

                    foreach (SeriesViewModel item in SeriesList)
                    {
                        item.IsChecked = value;
                    }
                }
            }
        }

        /// <summary>
        /// 下載按鍵狀態
        /// </summary>
        public bool EnableDownload
        {
            get
            {
                // At least one series must be checked. All() returns true for an empty list, so no
                // series means no download. A series whose nullable IsChecked is null is not "==
                // false", so it counts as not unchecked.
                if (this.SeriesList.All(o => o.IsChecked == false))
                    return false;

                // Downloads also require the local DICOM server to be running.
                if (App.Server.Status != DcmServer.ServerState.Running)
                    return false;

                return true;
            }
        }

        /// <summary>
        /// Search按鍵狀態
        /// </summary>
        public bool EnableSearch
        {
            // Searching needs at least one configured server.
            get { return App.NetworkModel.ServerCount != 0; }
        }

        public bool EnableLoadSeries
        {
            get { return StudiesList.Any(); }
        }

        public SeriesViewModel SelecteSeries { get; private set; }

        public ObservableCollection<SeriesViewModel> SeriesList { get; private set; }

        public ObservableCollection<StudyViewModel> StudiesList { get; private set; }

        public List<DcmSeries> LoadedSeries { get; set; }

        public int LoadedSeriesCount { get { return LoadedSeries.Count; } }

        public string[] RecentPatientIDList
        {
            get { return recentIDList.ToArray(); }
        }

        public string[] RecentPatientNameList
        {
            get { return recentNameList.ToArray(); }
        }

        public string CurrentFilter
        {
            get
            {
                // Nine values, in the same order the setter reads them back: ID, name, birthday,
                // modality, accession number, date from, date to, and the recent name and recent
                // ID lists, each joined with "|".
                return Util.Append(
                    new List<string>() 
                    {
                        PatientID, PatientName, GetDateTimeString(BirthDay), Modality, AccessionNO, GetDateTimeString(StudyDateFrom), 
                        GetDateTimeString(StudyDateTo), Util.Append(recentNameList, "|"), Util.Append(recentIDList, "|")
                    }, ","
                );
            }
            set
            {
                try
                {
                    // A null or empty filter is ignored, so the criteria keep their defaults.
                    if (string.IsNullOrEmpty(value))
                        return;

                    string[] filters = value.Split(',');

                    // Any other field count is ignored. For example, "P1,,,CT,,,,," splits into
                    // nine parts and sets only PatientID "P1" and Modality "CT".
                    if (filters.Length != 9)
                        return;

                    // Values are assigned through the properties, so change notifications are
                    // raised and non-empty ID and name values are also pushed into the recent
                    // lists.
                    PatientID = filters[0];
                    PatientName = filters[1];
                    // An empty or unparsable date becomes null through GetDateTime.
                    BirthDay = GetDateTime(filters[2]);
                    Modality = filters[3];
                    AccessionNO = filters[4];
                    StudyDateFrom = GetDateTime(filters[5]);
                    StudyDateTo = GetDateTime(filters[6]);

                    // These entries are added with Add, not Push, and any exception in the block
                    // is swallowed, which can leave the criteria partly applied.
                    foreach (string name in filters[7].Split('|'))
                        recentNameList.Add(name);

                    foreach (string id in filters[8].Split('|'))
                        recentIDList.Add(id);
                }
                catch (Exception) { }
            }
        }

        public StudyCriteria StudyCriteria { get; set; }

        public string CallingAE
        {
            get { return App.NetworkModel.AETitle; }
        }

        public FindStudyClient StudyClient
        {
            // Called after a successful study search. It drops the old studies and series and
            // resets the check-all flag before filling StudiesList from the client's datasets.
            set
            {
                this.StudiesList.Clear();
                this.SeriesList.Clear();
                // SeriesList is already empty here, so the setter's loop changes no items and only
                // the flag is reset.
                IsCheckAll = false;

                foreach (DcmDataset ds in value.Studies)
                    StudiesList.Add(new StudyViewModel(ds));

                RaisePropertyChanged("EnableDownload");
                RaisePropertyChanged("EnableLoadSeries");
            }
        }

        public NetworkSettingManager NetworkManager
        {
            // The assigned value is not read. The setter refreshes the server list and search
            // state from App.NetworkModel and reselects the first server, or null when none exist.
            set
            {
                RaisePropertyChanged("Servers");
                RaisePropertyChanged("EnableSearch");

                if (App.NetworkModel.ServerCount != 0)
                {
                    SelectedServer = App.NetworkModel.Servers[0];
                    return;
                }
                
                SelectedServer = null;
            }
        }

        /// <summary>
        /// 清除查詢條件
        /// </summary>
        public DelegateCommand ClearCommand
        {
            get
            {
                if (clearCommand == null)
                {
                    // Setting each criterion to null through its property notifies the view, and
                    // the recent lists stay unchanged because null values are skipped.
                    clearCommand = new DelegateCommand(() =>
                    {
                        PatientID = null;
                        PatientName = null;
                        BirthDay = null;
                        AccessionNO = null;
                        StudyDateFrom = null;
                        StudyDateTo = null;
                        Modality = null;
                    });
                }

                return clearCommand;
            }
        }

        /// <summary>
        /// 查詢Study
        /// </summary>
        public DelegateCommand SearchStudyCommand
        {
            get
            {
                if (searchStudyCommand == null)
                {
                    // Sends the current StudyCriteria to the selected server, using the
                    // application's AE title as the calling AE.
                    searchStudyCommand = new DelegateCommand(() =>
                    {
                        FindStudyClient client = new FindStudyClient();
                        client.CallingAE = CallingAE;
                        client.CalledAE = SelectedServer.AETitle;
                        client.Host = SelectedServer.Host;
                        client.Port = SelectedServer.Port;
                        client.Criteria = StudyCriteria;

                        // The client's result is read only after the modal waiting dialog closes.
                        WatingDlg dlg = new WatingDlg(new WaitingDlgViewModel(client));
                        dlg.ShowDialog();

                        // On failure the error is shown and the previous study and series lists
                        // stay as they were.
                        if (client.Result == RunResult.Fail)
                        {
                            Util.ErrorMessage(string.Format("{0}\n{1}", LocalResource.Resource.OperationFail, client.ErrorString));
                            return;
                        }

                        // On success the StudyClient setter rebuilds StudiesList from
                        // client.Studies.
                        StudyClient = client;
                    },
                    () => !string.IsNullOrEmpty(CallingAE) && SelectedServer != null);
                }

                return searchStudyCommand;
            }
        }

        /// <summary>
        /// 查詢今日的Study
        /// </summary>
        public DelegateCommand SearchTodayCommand
        {
            get
            {
                if (searchTodayCommand == null)
                {
                    // Sets both ends of the date range to the current moment and runs the normal
                    // search. The command is enabled only when SearchStudyCommand can execute.
                    searchTodayCommand = new DelegateCommand(() =>
                    {
                        StudyDateFrom = DateTime.Now;
                        StudyDateTo = DateTime.Now;
                        SearchStudyCommand.Execute();
                    },
                    () => SearchStudyCommand.CanExecute(null));
                }

                return searchTodayCommand;
            }
        }

        /// <summary>
        /// 查詢昨日的Study
        /// </summary>
        public DelegateCommand SearchYesterdayCommand
        {
            get
            {
                if (searchYesterdayCommand == null)
                {
                    searchYesterdayCommand = new DelegateCommand(() =>
                    {
                        // One date is used for both ends so the range covers a single day, one day
                        // back from now.
                        DateTime yesterday = DateTime.Now.AddDays(-1);
                        StudyDateFrom = yesterday;
                        StudyDateTo = yesterday;
                        SearchStudyCommand.Execute();
                    },
                    () => SearchStudyCommand.CanExecute(null));
                }

                return searchYesterdayCommand;
            }
        }

        #endregion

        #region Constructor
        
        /// <summary>
        /// Contructor
        /// </summary>
        /// <param name="filter">查詢條件</param>
        public SearchViewModel(string filter)
        {
            // Preselects the first configured server, if there is one, so a search can run without
            // the user choosing.
            if (App.NetworkModel.ServerCount != 0)
            {
                SelectedServer = App.NetworkModel.Servers[0];
            }

            StudiesList = new ObservableCollection<StudyViewModel>();
            SeriesList = new ObservableCollection<SeriesViewModel>();
            
            // This must come before CurrentFilter is assigned, because every criteria setter
            // writes into StudyCriteria.
            StudyCriteria = new StudyCriteria();

            this.CurrentFilter = filter;

            // This handler is passed to each SeriesViewModel created in UpdateStudySelection, so
            // check changes on a series call back into OnItemStatusChange.
            ItemStatusChangeHandle = new SeriesViewModel.ItemStatusChangeHandle(OnItemStatusChange);
            LoadedSeries = new List<DcmSeries>();
        }

        #endregion

        #region Method

        /// <summary>
        /// Keeps SeriesList in step with the study selection. Series of deselected studies are
        /// removed, then one series query with one criteria per newly selected study is run on the
        /// selected server.
        /// </summary>
        public void UpdateStudySelection(IEnumerable<StudyViewModel> added, IEnumerable<StudyViewModel> removed)
        {
            List<SeriesViewModel> RemoveList = new List<SeriesViewModel>();

            foreach (StudyViewModel studyVM in removed)
            {
                string studyUID = studyVM.StudyInstanceUID;

                // Local predicate that captures the current study's UID, so it matches only that
                // study's series.
                bool In(SeriesViewModel o) { return o.StudyInstanceUID == studyUID; }
                // Matches are collected first and removed in a second loop, because removing from
                // SeriesList while this Where enumerates it would throw.
                foreach (SeriesViewModel seriesVM in SeriesList.Where(In))
                {
                    RemoveList.Add(seriesVM);
                }
            }

            foreach (SeriesViewModel item in RemoveList)
            {
                SeriesList.Remove(item);
            }

            // With nothing added, only the download state needs refreshing after the removals.
            if (!added.Any())
            {
                RaisePropertyChanged("EnableDownload");
                return;
            }

            FindSeriesClient client = new FindSeriesClient();
            client.CallingAE = CallingAE;
            client.CalledAE = SelectedServer.AETitle;
            client.Host = SelectedServer.Host;
            client.Port = SelectedServer.Port;

            foreach (StudyViewModel vm in added)
            {
                SeriesCriteria criteria = new SeriesCriteria();
                criteria.StudyInstanceUID = vm.StudyInstanceUID;

                client.Criterias.Add(criteria);
            }

            WatingDlg dlg = new WatingDlg(new WaitingDlgViewModel(client));
            dlg.ShowDialog();

            // On failure the removals already made stay in effect, and no series are added.
            if (client.Result == RunResult.Fail)
            {
                Util.ErrorMessage(string.Format("{0}\n{1}", LocalResource.Resource.OperationFail, client.ErrorString));
                return;
            }

            // New series start checked. For example, selecting one study with three series adds
            // three checked items and enables download if the local server is running.
            foreach (DcmDataset ds in client.Series)
                SeriesList.Add(new SeriesViewModel(ds, ItemStatusChangeHandle) { IsChecked = true });

            RaisePropertyChanged("EnableDownload");
        }

        /// <summary>
        /// Parses with the current culture, the same culture ToShortDateString uses in
        /// GetDateTimeString, so saved dates read back. Empty or invalid text gives null.
        /// </summary>
        private DateTime? GetDateTime(string v)
        {
            DateTime? ret = null;

            DateTime dt;
            if (DateTime.TryParse(v, out dt))
            {
                ret = dt;
            }
            return ret;
        }

        /// <summary>
        /// A missing date becomes an empty field in the CurrentFilter string.
        /// </summary>
        private string GetDateTimeString(DateTime? v)
        {
            if (!v.HasValue)
                return string.Empty;

            return v.Value.ToShortDateString();
        }

        /// <summary>
        /// 當Series item狀態變更時，更新All check的狀態值
        /// </summary>
        /// <param name="vm">series item</param>
        private void OnItemStatusChange(SeriesViewModel vm)
        {
            // Unchecking any series clears check-all at once. Checking one re-tests the whole
            // list: with three series, two already checked, checking the third makes All true, so
            // IsCheckAll becomes true. The field is set directly, not through the property, so the
            // setter does not overwrite every item's check state.
            bool selected = vm.IsChecked.Value;

            if (selected == false)
            {
                selectAll = false;
                RaisePropertyChanged("IsCheckAll");
            }
            else
            {
                selectAll = SeriesList.All(o => o.IsChecked == true);
                RaisePropertyChanged("IsCheckAll");
            }

            // Any check change can turn the download button on or off.
            RaisePropertyChanged("EnableDownload");
        }

        #endregion
    }
}
