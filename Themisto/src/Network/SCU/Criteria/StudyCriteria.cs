/*
 * Holds study-level query filters and turns them into a DICOM dataset when asked. Bytes and
 * WriteLog each call GetDataset, which rebuilds the dataset from the current property values on
 * every call, so a changed property shows up on the next call. The constructor sets the string
 * filters to empty and the date and time ranges to open ranges, so GetDataset can write every
 * element even when nothing has been set.
 */
using System;
using System.Text;
// DCM
using Themisto.Data;

namespace Themisto.Network.SCU.Criteria
{
    public class StudyCriteria : ICriteria
    {
        /// <summary>
        /// Level is always Study, and GetDataset writes its upper-cased name, "STUDY", as the query
        /// level.
        /// </summary>
        public QueryLevel Level { get { return QueryLevel.Study; } }
        public DcmTransferSyntax TransferSyntax { get; set; }
        public int MaxResult { get; set; }

        public string PatientName { get; set; }
        public string PatientID { get; set; }
        public string ModalityInStudy { get; set; }
        public DcmRange<DateTime?> StudyDate { get; set; }
        /// <summary>
        /// When StudyDateFrom or StudyDateTo is set, it takes the place of the matching end of
        /// StudyDate in GetDataset.
        /// </summary>
        public DateTime? StudyDateFrom { get; set; }
        public DateTime? StudyDateTo { get; set; }
        public DateTime? PatientBirthDay { get; set; }
        public DcmRange<DateTime?> StudyTime { get; set; }
        public string AccesionNumber { get; set; }
        public string StudyID { get; set; }

        public byte[] Bytes
        {
            get { return this.GetDataset().Bytes; }
        }

        public StudyCriteria()
        {
            this.PatientName = "";
            this.PatientID = "";
            this.AccesionNumber = "";
            this.StudyID = "";
            this.ModalityInStudy = "";

            // Both ends are null, which gives an open range, so an unset date still produces a
            // study date element.
            this.StudyDate = new DcmRange<DateTime?>(null, null);
            this.StudyTime = new DcmRange<DateTime?>(null, null);

            this.MaxResult = Environment.MaxResult;
            this.TransferSyntax = DcmTransferSyntax.Default;
        }

        public void WriteLog()
        {
            var sb = new StringBuilder();
            sb.Append("StudyCriteria Parameter:");
            sb.AppendLine();
            // Writes one tab-indented line for each element of a fresh dataset, then logs the
            // whole text as a single info message.
            var dcmds = this.GetDataset();
            foreach (DataElement element in dcmds)
                sb.AppendLine(string.Format("\t{0}", element.ToString()));
            NetworkLogger.Logger.Info(sb.ToString());
        }

        private DcmDataset GetDataset()
        {
            var defTs = this.TransferSyntax;
            var dcmds = new DcmDataset(defTs);
            // (0008,0052) is the DICOM Query/Retrieve Level.
            dcmds.AddNew(new DataElement(0x0008, 0x0052, defTs, this.Level.ToString().ToUpper()));
            // Each end is chosen separately. If StudyDateFrom is set and StudyDateTo is null, the
            // range runs from StudyDateFrom to StudyDate.To. If StudyDate is also null, the ?.
            // operator makes that end null.
            dcmds.AddNew(new DataElement(0x0008, 0x0020, defTs, new DcmRange<DateTime?>(this.StudyDateFrom ?? this.StudyDate?.From, this.StudyDateTo ?? this.StudyDate?.To)));
            dcmds.AddNew(new DataElement(0x0008, 0x0050, defTs, this.AccesionNumber));
            dcmds.AddNew(new DataElement(0x0020, 0x0010, defTs, this.StudyID));

            dcmds.AddNew(new DataElement(0x0010, 0x0010, dcmds.TransferSyntax, this.PatientName));
            dcmds.AddNew(new DataElement(0x0010, 0x0020, dcmds.TransferSyntax, this.PatientID));

            dcmds.AddNew(new DataElement(0x0008, 0x0061, dcmds.TransferSyntax, this.ModalityInStudy));
            // A missing birth date is written as an empty value, so Patient Birth Date is still
            // requested rather than left out.
            if (PatientBirthDay != null)
            {
                dcmds.AddNew(new DataElement(0x0010, 0x0030, dcmds.TransferSyntax, (DateTime)PatientBirthDay));
            }
            else
            {
                dcmds.AddNew(new DataElement(0x0010, 0x0030, dcmds.TransferSyntax, string.Empty));
            }

            // Empty values for Study Description, Study Instance UID, Specific Character Set and
            // Body Part Examined use DICOM universal matching, which asks the responder to return
            // these attributes without filtering on them.
            dcmds.AddNew(new DataElement(0x0008, 0x1030, dcmds.TransferSyntax, ("")));
            dcmds.AddNew(new DataElement(0x0020, 0x000D, dcmds.TransferSyntax, ("")));
            dcmds.AddNew(new DataElement(0x0008, 0x0005, dcmds.TransferSyntax, ("")));
            dcmds.AddNew(new DataElement(0x0018, 0x0015, dcmds.TransferSyntax, ("")));

            return dcmds;
        }
    }
}
