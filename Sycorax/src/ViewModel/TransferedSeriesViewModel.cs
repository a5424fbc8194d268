/*
 * View model for a list of transferred series folders, each shown as a checkable item whose
 * patient, study and series text is read from a DcmFile. It holds the transferred items, the
 * series already loaded, and the root folder given at construction. It keeps a running count of
 * checked items instead of rescanning the list. Add counts items that arrive checked, and each
 * item calls back through the ItemStatusChangeHandle delegate when its check state changes, which
 * adjusts the count and raises IsCheckAll and EnableOperation. SelectedFolder returns the paths of
 * the checked items in list order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

using Themisto.IO;
using Themisto.Imaging;


namespace Sycorax.ViewModel
{
    public class TransferedSeriesViewModel : ViewModelBase
    {
        /// <summary>
        /// チェック済みのアイテム
        /// </summary>
        public bool IsCheckAll
        {
            get
            {
                // True only when the list is not empty and every item is counted as checked. The
                // answer comes from the running count, not from the items.
                if (!TransferedSeriesList.Any()) return false;
                return itemCheckCount == TransferedSeriesList.Count;
            }

            set
            {
                // Each item's setter calls the callback, so the count is kept per item. Items
                // already in the target state raise nothing.
                foreach (var item in TransferedSeriesList)
                {
                    item.IsChecked = value;
                }
                // Raised even when no item changed, so the bound check box reads the value again.
                RaisePropertyChanged("IsCheckAll");
            }
        }

        /// <summary>
        /// 既に表示済のシリーズのリスト
        /// </summary>
        public ObservableCollection<SeriesViewModel> LoadedSeriesList
        {
            get;
            private set;
        }

        /// <summary>
        /// 転送されたシリーズのリスト
        /// </summary>
        public ObservableCollection<TransferedItem> TransferedSeriesList
        {
            get;
            private set;
        }

        /// <summary>
        /// Number of items whose IsChecked is true. Add and OnItemStatusChange keep it, and it must
        /// match the list because IsCheckAll and EnableOperation rely on it.
        /// </summary>
        int itemCheckCount;

        public TransferedItem.ItemStatusChangeHandle ItemStatusChangeHandle
        {
            get;
            private set;
        }


        public TransferedSeriesViewModel(string root)
        {
            LoadedSeriesList = new ObservableCollection<SeriesViewModel>();
            TransferedSeriesList = new ObservableCollection<TransferedItem>();
            // Kept as a delegate so it can be passed to each TransferedItem's constructor. Later
            // changes are counted only for items given this handler.
            ItemStatusChangeHandle = OnItemStatusChange;
            RootFolder = root;
        }

        /// <summary>
        /// Transfered Seriesのフォルダ名一覧
        /// </summary>
        public string[] SelectedFolder
        {
            get
            {
                var lst = new List<string>();
                foreach (var item in TransferedSeriesList)
                {
                    // The nullable state is compared with true, so both unchecked and null items
                    // are left out.
                    if (item.IsChecked==true)
                    {
                        lst.Add(item.Path);
                    }
                }
                return lst.ToArray();
            }
        }

        public bool EnableOperation
        {
            get 
            {
                return itemCheckCount != 0;
            }
        }

        public string RootFolder
        {
            get;
            private set;
        }

        /// <summary>
        /// 転送されたアイテムを追加
        /// </summary>
        /// <param name="item"></param>
        public void Add(TransferedItem item)
        {
            TransferedSeriesList.Add(item);
            
            // The item's constructor sets its state without going through the setter, so no
            // callback has fired yet. An item that arrives checked must be counted here.
            if (item.IsChecked ==true) 
            {
                itemCheckCount++;
                RaisePropertyChanged("IsCheckAll");
                RaisePropertyChanged("EnableOperation");
            }

        }

        void OnItemStatusChange(TransferedItem vm)
        {
            // Expects a non-null state, because reading Value on a null state throws
            // InvalidOperationException. False lowers the count and true raises it.
            if (!vm.IsChecked.Value)
            {
                itemCheckCount--;
            }
            else
            {
                itemCheckCount++;
            }
            RaisePropertyChanged("IsCheckAll");
            RaisePropertyChanged("EnableOperation");
        }

        public class TransferedItem : ViewModelBase
        {
            public TransferedItem(string path, DcmFile file,int fileCnt,ItemStatusChangeHandle handler)
            {
                this.file = file;
                FileCount = fileCnt;
                Path = path;
                // The backing field is assigned directly, so the item starts checked without
                // calling the handler.
                isChecked = true;
                ItemStatusChangeHandler = handler;
            }

            public delegate void ItemStatusChangeHandle(TransferedItem vm);

            /// <summary>
            /// チェック済みのアイテム
            /// </summary>
            public bool? IsChecked
            {
                get { return isChecked; }
                set
                {
                    // Only real changes go on. Setting the same value twice neither raises
                    // IsChecked nor calls the handler, so the count cannot drift.
                    if (isChecked != value)
                    {
                        isChecked = value;
                        RaisePropertyChanged("IsChecked");
                        ItemStatusChangeHandler(this);
                    }
                }
            }

            public string PatientName
            {
                get 
                {
                    // Each get reads the value from the file again. Nothing is cached in the item.
                    return file.GetStringValue(0x0010, 0x0010, null);
                }
            }

            public string PatientID
            {
                get
                {
                    return file.GetStringValue(0x0010, 0x0020, null);
                }
            }

            public string StudyDate
            {
                get
                {
                    var dt = file.GetDateTimeValue(0x0008, 0x0020, null);
                    // A missing date gives null. Otherwise the date is formatted with the current
                    // culture's short date pattern.
                    if (dt == null) return null;
                    return dt.Value.ToShortDateString();
                }
            }

            public string StudyDescription
            {
                get
                {
                    return file.GetStringValue(0x0008, 0x1030, null);
                }
            }

            public string SeriesDescription
            {
                get
                {
                    return file.GetStringValue(0x0008, 0x103E, null);
                }
            }

            public string SeriesNo
            {
                get
                {
                    return file.GetStringValue(0x0020, 0x0011, null);
                }
            }

            DcmFile file;

            public int FileCount
            {
                get;
                private set;
            }

            /// <summary>
            /// The constructor overwrites this initial value with true.
            /// </summary>
            private bool? isChecked = false;

            public string Path
            {
                get;
                private set;
            }

            public ItemStatusChangeHandle ItemStatusChangeHandler
            {
                get;
                set;
            }
        }
    }
}
