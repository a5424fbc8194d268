/*
 * Lets the user pick which loaded series to save locally or send to a remote server, and which
 * configured server to use. Each series is wrapped in a checkable item that calls back into the
 * parent whenever its check state changes. The parent then re-raises every derived property
 * (counts, select-all state, enable flags), so the dialog's buttons follow the checkboxes. Server
 * choices, the default server and the calling AE title are read live from App.NetworkModel.
 * CleanUp should be called once the dialog is done, so items drop their callback to this view
 * model.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media.Imaging;
using Themisto.Data;
using Themisto.Network;
using Sycorax.Common;
using static Sycorax.Model.NetworkSettingManager;

namespace Sycorax.ViewModel
{
    public class SaveSeriesViewModel : ViewModelBase
    {
        public ServerInfo[] Servers
        {
            get
            {
                // Builds a fresh array from App.NetworkModel on every read, so the list reflects
                // the network settings at the moment a binding asks.
                var servers = new List<ServerInfo>();
                foreach (ServerInfo item in App.NetworkModel)
                {
                    servers.Add(item);
                }
                return servers.ToArray();
            }
        }

        public string SelectedHost
        {
            get
            {
                // With no server chosen, host and port read as empty strings rather than null, so
                // bound text shows blank.
                if (selectedServer == null)
                    return string.Empty;
                else
                    return selectedServer.Host;
            }
        }

        public string SelectedPort
        {
            get
            {
                if (selectedServer == null)
                    return string.Empty;
                else
                    return selectedServer.Port.ToString();
            }
        }

        public string CallingAE
        {
            get
            {
                return App.NetworkModel.AETitle;
            }
        }

        private ServerInfo selectedServer = null;
        public ServerInfo SelectedServer
        {
            get
            {
                return selectedServer;
            }
            set
            {
                // Host and port are derived from the selected server, so their notifications are
                // raised here too; assigning the same server again raises nothing.
                if (selectedServer != value)
                {
                    selectedServer = value;
                    RaisePropertyChanged("SelectedServer");
                    RaisePropertyChanged("SelectedHost");
                    RaisePropertyChanged("SelectedPort");
                }
            }
        }

        public bool EnableSave
        {
            get
            {
                return this.SelectedSeriesCount != 0;
            }
        }

        public bool EnableSend
        {
            get
            {
                // Sending needs at least one checked series plus everything echo needs; saving
                // needs only a checked series.
                return this.SelectedSeriesCount != 0 && EnableEcho;
            }
        }

        public bool EnableEcho
        {
            get
            {
                // Echo is possible only once a server is chosen and a non-empty calling AE title
                // is configured.
                return SelectedServer != null && !string.IsNullOrEmpty(App.NetworkModel.AETitle);
            }
        }
        /// <summary>
        /// save series list
        /// </summary>
        public ObservableCollection<SaveSeriesItemViewModel> SeriesList { get; private set; }

        public SaveSeriesItemViewModel[] SelectedSeries
        {
            get
            {
                // A null (indeterminate) check state counts as unchecked here, in the count below
                // and in IsCheckAll.
                return this.SeriesList.Where(o => (o.IsChecked ?? false) == true).ToArray();
            }
        }

        public int SelectedSeriesCount
        {
            get
            {
                return this.SeriesList.Where(o => (o.IsChecked ?? false) == true).Count();
            }
        }

        public bool IsCheckAll
        {
            get
            {
                // All returns true for an empty list, so with no series this reads as checked.
                return this.SeriesList.All(o => (o.IsChecked ?? false) == true);
            }
            set
            {
                var isCheckAll = this.IsCheckAll;

                // Skips the work when the request changes nothing: checking all when all are
                // already checked, or unchecking all when none is checked. For example, with three
                // items of which two are checked, setting true runs the loop, but only the
                // unchecked item changes, so its callback fires once.
                if ((value == isCheckAll && value == true) || (value == false && this.SelectedSeries.Length == 0))
                {
                    return;
                }

                foreach (var item in this.SeriesList)
                {
                    item.IsChecked = value;
                }

                // Raised again after the loop so bindings see the final state, even though each
                // changed item already triggered the same notifications through its callback.
                RaisePropertyChanged("IsCheckAll");
                RaisePropertyChanged("SelectedSeries");
                RaisePropertyChanged("EnableSave");
                RaisePropertyChanged("EnableSend");
                RaisePropertyChanged("SelectedSeriesCount");
            }
        }
        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="series"></param>
        public SaveSeriesViewModel(IEnumerable<SeriesViewModel> series)
        {
            this.SeriesList = new ObservableCollection<SaveSeriesItemViewModel>();
            foreach (var item in series)
            {
                // Items are created already checked, so every series starts selected and the
                // IsCheckAll assignment below finds nothing to change.
                this.SeriesList.Add(new SaveSeriesItemViewModel(item, OnItemStatusChange));
            }

            this.IsCheckAll = true;

            // The field is set directly, skipping the setter's notifications, because nothing is
            // bound to the view model yet during construction.
            this.selectedServer = App.NetworkModel.DefaultServer;
        }

        public SaveSeriesViewModel(SeriesViewModel series)
        {
            this.SeriesList = new ObservableCollection<SaveSeriesItemViewModel>();
            // Single-series variant: the one item is created checked, as in the other constructor.
            this.SeriesList.Add(new SaveSeriesItemViewModel(series, OnItemStatusChange));

            this.selectedServer = App.NetworkModel.DefaultServer;
        }

        public void CleanUp()
        {
            foreach (var item in this.SeriesList)
            {
                // Detaches the parent's callback from each item so the items no longer reference
                // this view model.
                item.ItemStatusChangeHandler -= OnItemStatusChange;
            }
        }

        /// <summary>
        /// Shared callback for every item: any check change can alter the count, the select-all
        /// state and both enable flags, so all of them are re-raised.
        /// </summary>
        private void OnItemStatusChange(SaveSeriesItemViewModel vm)
        {
            RaisePropertyChanged("IsCheckAll");
            RaisePropertyChanged("SelectedSeries");
            RaisePropertyChanged("EnableSave");
            RaisePropertyChanged("EnableSend");
            RaisePropertyChanged("SelectedSeriesCount");
        }

        /// <summary>
        /// Wraps one SeriesViewModel for the dialog's list, exposing its display fields read-only
        /// and adding a nullable check state.
        /// </summary>
        public class SaveSeriesItemViewModel : ViewModelBase
        {
            private bool? isChecked = false;
            private SeriesViewModel vm;

            public bool? IsChecked
            {
                get
                {
                    return isChecked;
                }
                set
                {
                    // Notifies only on a real change, then calls the owner's callback so the owner
                    // can refresh its derived properties.
                    if (isChecked != value)
                    {
                        isChecked = value;
                        this.RaisePropertyChanged("IsChecked");
                        ItemStatusChangeHandler(this);
                    }
                }
            }

            public string PatientName
            {
                get
                {
                    return vm.PatientName;
                }
            }

            public string PatientID
            {
                get
                {
                    return vm.PatientID;
                }
            }

            public string StudyDate
            {
                get
                {
                    return vm.StudyDate;
                }
            }

            public string BirthDay
            {
                get
                {
                    return vm.BirthDay;
                }
            }

            public string StudyDescription
            {
                get
                {
                    return vm.StudyDescription;
                }
            }

            public string SeriesDescription
            {
                get
                {
                    return vm.SeriesDescription;
                }
            }

            public string SeriesNo
            {
                get
                {
                    return vm.SeriesNo;
                }
            }

            public int FrameCount
            {
                get
                {
                    return vm.FrameCount;
                }
            }

            public BitmapSource Thumnail
            {
                get
                {
                    return vm.Thumnail;
                }
            }

            public ItemStatusChangeHandle ItemStatusChangeHandler { get; set; }


            /// <summary>
            /// The underlying series data that a save or send works on.
            /// </summary>
            public DcmSeries Series
            {
                get
                {
                    return this.vm.Series;
                }
            }

            /// <summary>
            /// seriesviewmodel
            /// </summary>
            public SeriesViewModel SeriesVm
            {
                get
                {
                    return this.vm;
                }
            }
            /// <summary>
            /// ctor
            /// </summary>
            /// <param name="vm"></param>
            /// <param name="handler"></param>
            public SaveSeriesItemViewModel(SeriesViewModel vm, ItemStatusChangeHandle handler)
            {
                this.vm = vm;

                // The flag is set on the field, not the property, so building an item raises no
                // notification and does not call the handler.
                this.isChecked = true;

                this.ItemStatusChangeHandler = handler;
            }

            /// <summary>
            /// Signature of the callback an item uses to tell its owner that its check state
            /// changed.
            /// </summary>
            public delegate void ItemStatusChangeHandle(SaveSeriesItemViewModel vm);
        }
    }
}
