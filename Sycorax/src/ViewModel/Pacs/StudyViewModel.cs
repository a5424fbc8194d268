/*
 * Exposes study and patient values of one DcmDataset as display strings. Each property looks up
 * its element by group and element number on every read, with nothing cached, and returns an empty
 * string when the element is missing. The properties raise no change notifications of their own.
 */
using System.Text;
using Themisto.Data;

namespace Sycorax.ViewModel.Pacs
{
    public class StudyViewModel : ViewModelBase
    {
        DcmDataset elements;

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
        public string StudyDate
        {
            get
            {
                string str = string.Empty;
                var el = elements[0x0008, 0x0020];
                // A date element must also have a non-zero Size, so a present but empty element
                // gives an empty string instead of being parsed. Dates are formatted with the
                // current culture's short date pattern.
                if (el != null && el.Size != 0) { str = el.GetDateTime().ToShortDateString(); }
                return str;
            }
        }
        public string BirthDay
        {
            get
            {
                string str = string.Empty;
                var el = elements[0x0010, 0x0030];
                // A missing or empty birth date yields an empty string, not a placeholder date.
                if (el != null && el.Size != 0) { str = el.GetDateTime().ToShortDateString(); }
                return str;
            }
        }
        public string StudyDescription
        {
            get
            {
                string str = string.Empty;
                var el = elements[0x0008, 0x1030];
                if (el != null) { str = el.GetString(); }
                return str;
            }
        }
        public string StudyID
        {
            get
            {
                string str = string.Empty;
                var el = elements[0x0020, 0x0010];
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

        /// <summary>
        /// The dataset is kept by reference and must be non-null, since every getter indexes it
        /// without a check.
        /// </summary>
        public StudyViewModel(DcmDataset elements)
        {
            this.elements = elements;
        }
    }
}
