#region using
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using Sycorax.ViewModel;
using Sycorax.DB;
using static Sycorax.DB.LocalDB;
using Sycorax.Common;
using Sycorax.Model;
#endregion  /* using */

namespace Sycorax.Dialogs
{
    /// <summary>
    /// Local DB  View Model
    /// </summary>
    public class LocaDBViewModel : ViewModelBase
    {
        #region local variables
        //search criteria
        /// <summary>
        /// filter criteria
        /// </summary>
        private SeriesCriteria criteria = new SeriesCriteria();
        /// <summary>
        /// recent patient name list
        /// </summary>
        private RecetnValueList<string> recentNameList = new RecetnValueList<string>();
        /// <summary>
        /// recent patient id list
        /// </summary>
        private RecetnValueList<string> recentIDList = new RecetnValueList<string>();
        /// <summary>
        /// the selected series count
        /// </summary>
        private int seriesCheckCount;
        /// <summary>
        /// select all 
        /// </summary>
        private bool selectAll;
        /// <summary>
        /// series selection changed handler
        /// </summary>
        private SeriesRowViewModel.ItemStatusChangeHandle itemStatusChangeHandle;
        #endregion /* local variables */

        #region properties
        /// <summary>
        /// PatientID
        /// </summary>
        public string PatientID
        {
            get { return (Criteria.PatientID); }
            set
            {
                if (Criteria.PatientID != value)
                {
                    Criteria.PatientID = value;
                    RaisePropertyChanged("PatientID");
                }
            }
        }

        /// <summary>
        /// Patient Name
        /// </summary>
        public string PatientName
        {
            get { return (Criteria.PatientName); }
            set
            {
                if (Criteria.PatientName != value)
                {
                    Criteria.PatientName = value;
                    RaisePropertyChanged("PatientName");
                }
            }
        }

        /// <summary>
        /// brith day
        /// </summary>
        public DateTime? BirthDay
        {
            get { return (Criteria.BirthDate); }
            set
            {
                if (Criteria.BirthDate != value)
                {
                    Criteria.BirthDate = value;
                    RaisePropertyChanged("BirthDay");
                }
            }
        }

        /// <summary>
        /// AccessionNO
        /// </summary>
        public string AccessionNO
        {
            get { return (Criteria.AccessionNumber); }
            set
            {
                if (Criteria.AccessionNumber != value)
                {
                    Criteria.AccessionNumber = value;
                    RaisePropertyChanged("AccessionNO");
                }
            }
        }

        /// <summary>
        /// start date of period
        /// </summary>
        public DateTime? StudyDateFrom
        {
            get { return (Criteria.StudyDateFrom); }
            set
            {
                if (Criteria.StudyDateFrom != value)
                {
                    Criteria.StudyDateFrom = value;
                    RaisePropertyChanged("StudyDateFrom");
                }
            }
        }

        /// <summary>
        /// end date of period
        /// </summary>
        public DateTime? StudyDateTo
        {
            get { return (Criteria.StudyDateTo); }
            set
            {
                if (Criteria.StudyDateTo != value)
                {
                    Criteria.StudyDateTo = value;
                    RaisePropertyChanged("StudyDateTo");
                }
            }
        }

        /// <summary>
        /// Enable operation button
        /// </summary>
        public bool EnableOperation
        {
            get
            {
                return (seriesCheckCount != 0);
            }
        }

        public bool IsCheckAll
        {
            get
            {
                return selectAll;
            }
            set
            {
                if (selectAll != value)
                {
                    selectAll = value;
                    RaisePropertyChanged("IsCheckAll");
                    RaisePropertyChanged("EnableOperation");
                    foreach (var row in SeriesList)
                    {
                        row.IsChecked = value;
                    }
                }
            }
        }

        /// <summary>
        /// Recent Patient ID list
        /// </summary>
        public string[] RecentPatientIDList
        {
            get
            {
                return (recentIDList.ToArray());
            }
        }

        public string[] RecentPatientNameList
        {
            get
            {
                return (recentNameList.ToArray());
            }
        }

        /// <summary>
        /// the filter string for persist 
        /// </summary>
        public string CurrentFilter
        {
            get
            {
                return (Util.Append(new List<string>()
                    {PatientID, PatientName, GetDateTimeString(BirthDay), 
                    AccessionNO,GetDateTimeString(StudyDateFrom), GetDateTimeString(StudyDateTo),
                    Util.Append(recentNameList,"|"),Util.Append(recentIDList,"|")}, ","));
            }
            set
            {
                try
                {
                    if (string.IsNullOrEmpty(value)) return;
                    string[] flist = value.Split(',');
                    if (flist.Length != 8) return;

                    PatientID = flist[0];
                    PatientName = flist[1];
                    BirthDay = GetDateTime(flist[2]);
                    AccessionNO = flist[3];
                    StudyDateFrom = GetDateTime(flist[4]);
                    StudyDateTo = GetDateTime(flist[5]);
                    string[] namelist = flist[6].Split('|');
                    foreach (string name in namelist) recentNameList.Add(name);
                    string[] idlist = flist[7].Split('|');
                    foreach (string id in idlist) recentIDList.Add(id);
                }
                catch (Exception ex) { }
            }
        }

        /// <summary>
        /// series list
        /// </summary>
        public ObservableCollection<SeriesRowViewModel> SeriesList { get; private set; }

        /// <summary>
        /// the loaded series
        /// </summary>
        public List<SeriesViewModel> LoadedSeries { get; private set; }

        #endregion /* properties */

        #region Constructor
        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="filter">filter prompty</param>
        public LocaDBViewModel(string filter)
        {
            CurrentFilter = filter;
            itemStatusChangeHandle = OnItemStatusChange;
            SeriesList = new ObservableCollection<SeriesRowViewModel>();
            LoadedSeries = new List<SeriesViewModel>();
        }
        #endregion	/* Constructor */

        #region search criteria

        /// <summary>
        /// get datetime object by string
        /// </summary>
        /// <param name="v"> parameter string </param>
        /// <returns> return object </returns>
        private DateTime? GetDateTime(string v)
        {
            DateTime? ret = null;
            DateTime val;
            if (DateTime.TryParse(v, out val))
            {
                ret = val;
            }
            return (ret);
        }

        /// <summary>
        /// to date string
        /// </summary>
        /// <param name="v">dateTime object </param>
        /// <returns> add string </returns>
        private string GetDateTimeString(DateTime? v)
        {
            if (!v.HasValue) return (string.Empty);
            return (v.Value.ToShortDateString());
        }

        #endregion /* search criteria */

        #region search result

        /// <summary>
        /// Gets or sets the search criteria for access local db.
        /// </summary>
        /// <value>
        /// The search criteria for access local db.
        /// </value>
        public SeriesCriteria Criteria
        {
            get
            {
                return criteria;
            }
            set
            {
                criteria = value;
                RaisePropertyChanged("PatientID");
                RaisePropertyChanged("PatientName");
                RaisePropertyChanged("BirthDay");
                RaisePropertyChanged("AccessionNO");
                RaisePropertyChanged("StudyDateFrom");
                RaisePropertyChanged("StudyDateTo");
            }
        }


        /// <summary>
        /// Gets or sets the search series.
        /// </summary>
        /// <value>
        /// The search series.
        /// </value>
        public SearchSeries SearchSeries
        {
            set
            {
                //Reset series list and list of selected items.
                SeriesList.Clear();
                seriesCheckCount = 0;

                IsCheckAll = false;
                if (value.Series != null)
                {
                    bool bCheck = ((value.Series.Length > 1 ? false : true));
                    foreach (SeriesInfo info in value)
                    {
                        SeriesList.Add(new SeriesRowViewModel(info, bCheck, itemStatusChangeHandle));
                    }
                }

                if (!string.IsNullOrEmpty(Criteria.PatientName))
                {
                    recentNameList.Push(Criteria.PatientName);
                    RaisePropertyChanged("RecentPatientNameList");
                }
                if (!string.IsNullOrEmpty(Criteria.PatientID))
                {
                    recentIDList.Push(Criteria.PatientID);
                    RaisePropertyChanged("RecentPatientIDList");
                }
            }
        }

        /// <summary>
        /// remove deleted items
        /// </summary>
        /// <value> remove deleted items </value>
        public DeleteSeries DeleteSeries
        {
            set
            {
                List<SeriesRowViewModel> delList = new List<SeriesRowViewModel>();
                foreach (int id in value)
                {
                    foreach (var vm in SeriesList)
                    {
                        if (vm.SeriesID == id)
                        {
                            delList.Add(vm);
                            break;
                        }
                    }
                }
                foreach (var vm in delList)
                {
                    SeriesList.Remove(vm);
                    seriesCheckCount--;
                }
                //clear selecAll flag
                if (!SeriesList.Any()) selectAll = false;
                else selectAll = (seriesCheckCount == SeriesList.Count());
                //refresh commandbutton enable flag
                RaisePropertyChanged("EnableOperation");
                RaisePropertyChanged("IsCheckAll");
            }
        }

        /// <summary>
        /// add loaded series into viewer
        /// </summary>
        /// <value> selected series vm </value>
        public LoadSeries LoadSeries
        {
            set
            {
                foreach (var sr in value.SeriesVM)
                {
                    LoadedSeries.Add(sr);
                }
            }

        }

        /// <summary>
        /// selected series id
        /// </summary>
        public int[] SelectedSeriesID
        {
            get
            {
                return ((from e in SeriesList where e.IsChecked == true select e.SeriesID).ToArray());
            }
        }

        #endregion  /* search result */

        #region event handler

        /// <summary>
        /// the Item status changed event handler
        /// </summary>
        /// <param name="vm">item view model </param>
        void OnItemStatusChange(SeriesRowViewModel vm)
        {
            if (!vm.IsChecked.Value)
            {
                selectAll = false;
                seriesCheckCount--;
                RaisePropertyChanged("IsCheckAll");
            }
            else
            {
                seriesCheckCount++;
                if (seriesCheckCount == SeriesList.Count)
                {
                    selectAll = true;
                    RaisePropertyChanged("IsCheckAll");
                }
            }
            RaisePropertyChanged("EnableOperation");
        }

        /// <summary>
        /// Selection changed event handler
        /// </summary>
        public void OnSelectRow()
        {
        }

        #endregion /* event handler */

        #region inner class


        /// <summary>
        /// series row view model
        /// </summary>
        public class SeriesRowViewModel : ViewModelBase
        {
            private SeriesInfo info;
            private ItemStatusChangeHandle ItemStatusChangeHandler;
            private bool? isChecked = false;
            #region properties
            /// <summary>
            /// is checked
            /// </summary>
            public bool? IsChecked
            {
                get { return (isChecked); }
                set
                {
                    if (isChecked != value)
                    {
                        isChecked = value;
                        RaisePropertyChanged("IsChecked");
                        ItemStatusChangeHandler(this);
                    }
                }
            }

            /// <summary>
            /// patient's name
            /// </summary>
            public string PatientName { get { return (info.PatientName); } }

            /// <summary>
            /// patient's id
            /// </summary>
            public string PatientID { get { return (info.PatientID); } }

            /// <summary>
            /// study date
            /// </summary>
            public string StudyDate
            {
                get
                {
                    string ret = string.Empty;
                    if (info.StudyDate != null)
                    {
                        ret = info.StudyDate.Value.ToShortDateString();
                    }
                    return ret;
                }
            }

            /// <summary>
            /// birth day
            /// </summary>
            public string BirthDay
            {
                get
                {
                    string ret = string.Empty;
                    if (info.BirthDate != null)
                    {
                        ret = info.BirthDate.Value.ToShortDateString();
                    }
                    return ret;
                }
            }

            /// <summary>
            /// study descriptoin
            /// </summary>
            public string StudyDescription { get { return (info.StudyDescription); } }

            /// <summary>
            /// study id
            /// </summary>
            public string StudyID { get { return (info.StudyID); } }

            /// <summary>
            /// study instance uid (the local DB keeps none, so it is empty)
            /// </summary>
            public string StudyInstanceUID { get { return (string.Empty); } }

            /// <summary>
            /// series description
            /// </summary>
            public string SeriesDescription { get { return (info.SeriesDescription); } }

            /// <summary>
            /// series no
            /// </summary>
            public string SeriesNo { get { return (info.SeriesNumber); } }

            /// <summary>
            /// series identification
            /// </summary>
            public int SeriesID { get { return (info.SeriesID); } }
            #endregion /* properties */

            /// <summary>
            /// constructor
            /// </summary>
            /// <param name="series"> instance info.</param>
            /// <param name="bChecked"> check flag</param>
            /// <param name="handler">delegate</param>
            public SeriesRowViewModel(SeriesInfo series, bool bChecked, ItemStatusChangeHandle handler)
            {
                info = series;
                ItemStatusChangeHandler = handler;
                IsChecked = bChecked;
            }

            /// <summary>
            /// the status change handler
            /// </summary>
            /// <param name="vm">vm </param>
            public delegate void ItemStatusChangeHandle(SeriesRowViewModel vm);
        }
        #endregion  /* inner class */
    }
}
