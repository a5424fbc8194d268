/*
 * Wraps one DcmDataset as a series row with a checkbox. The text properties read their element on
 * each access and fall back to an empty string. IsChecked is the only stored state, and each real
 * change goes both to bindings and to the callback supplied at construction, so an owner can react
 * when a row is checked or unchecked.
 */
using System.Text;
using Themisto.Data;

namespace Sycorax.ViewModel.Pacs
{
    public class SeriesViewModel : ViewModelBase
    {
        /// <summary>
        /// Callback signature that receives the row whose check state changed.
        /// </summary>
        public delegate void ItemStatusChangeHandle(SeriesViewModel vm);
        DcmDataset elements;
        ItemStatusChangeHandle ItemStatusChangeHandler;
        /// <summary>
        /// Nullable so a three-state checkbox can bind to it; rows start unchecked.
        /// </summary>
        bool? isChecked = false;
        public bool? IsChecked
        {
            get { return isChecked; }
            set
            {
                // Assigning the current value does nothing, so the callback fires only on real
                // changes and cannot loop when it assigns the same value back.
                if (isChecked != value)
                {
                    isChecked = value;
                    RaisePropertyChanged("IsChecked");
                    // Runs after the notification, so the callback already sees the new value. It
                    // is called without a null check, so the handler given to the constructor must
                    // be non-null.
                    ItemStatusChangeHandler(this);
                }
            }
        }
        public string Modality
        {
            get
            {
                string str = string.Empty;
                var el = elements[0x0008, 0x0060];
                if (el != null) { str = el.GetString(); }
                return str;
            }
        }
        public string SeriesNo
        {
            get
            {
                string str = string.Empty;
                var el = elements[0x0020, 0x0011];
                if (el != null) { str = el.GetString(); }
                return str;
            }
        }
        public string SeriesDate
        {
            get
            {
                string str = string.Empty;
                var el = elements[0x0008, 0x0021];
                // Like the study dates, a present but empty element yields an empty string instead
                // of being parsed.
                if (el != null && el.Size != 0) { str = el.GetDateTime().ToShortDateString(); }
                return str;
            }
        }
        public string SeriesDescription
        {
            get
            {
                string str = string.Empty;
                var el = elements[0x0008, 0x103E];
                if (el != null) { str = el.GetString(); }
                return str;
            }
        }
        public string SeriesInstanceUID
        {
            get
            {
                string str = string.Empty;
                var el = elements[0x0020, 0x000E];
                if (el != null) { str = el.GetString(); }
                return str;
            }
        }
        public string StudyInstanceUID
        {
            get
            {
                string str = string.Empty;
                var el = elements[0x0020, 0x000D];
                if (el != null) { str = el.GetString(); }
                return str;
            }
        }
        public string BodyPartExamined
        {
            get
            {
                string str = string.Empty;
                var el = elements[0x0018, 0x0015];
                if (el != null) { str = el.GetString(); }
                return str;
            }
        }
        public string PatientName
        {
            get
            {
                string str = string.Empty;
                var el = elements[0x0010, 0x0010];
                if (el != null) { str = el.GetString(); }
                return str;
            }
        }
        public string PatientID
        {
            get
            {
                string str = string.Empty;
                var el = elements[0x0010, 0x0020];
                if (el != null) { str = el.GetString(); }
                return str;
            }
        }
        /// <summary>
        /// Both arguments are kept as given; every getter indexes the dataset without a null check.
        /// </summary>
        public SeriesViewModel(DcmDataset elements, ItemStatusChangeHandle handler)
        {
            this.elements = elements;
            this.ItemStatusChangeHandler = handler;
        }
    }
}
