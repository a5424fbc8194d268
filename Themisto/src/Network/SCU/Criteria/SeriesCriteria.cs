/*
 * Builds the identifier for a series-level query. SeriesCriteria holds the study and series keys
 * set by the caller. GetDataset builds a new DcmDataset from them each time Bytes or WriteLog is
 * read, so property changes show up in the next encoding. Environment.MaxResult supplies the
 * default result cap that each new criteria copies.
 */
namespace Themisto.Network.SCU.Criteria
{
    using System;
    using System.Text;
   
    using Themisto.Common;
    using Themisto.Data;

    public static class Environment
    {
        /// <summary>
        /// This is static and writable, so a change affects only criteria constructed afterward.
        /// </summary>
        public static int MaxResult = 300;
    }

    public class SeriesCriteria : ICriteria
    {
        public SeriesCriteria()
        {
            // Empty strings rather than null give each key element in GetDataset a non-null value.
            this.StudyID = "";
            this.StudyInstanceUID = "";
            this.SeriesInstanceUID = "";
            this.MaxResult = Environment.MaxResult;
            this.TransferSyntax = DcmTransferSyntax.Default;
        }

        /// <summary>
        /// The first four elements carry the level text and the caller's keys. The other eight are
        /// added with empty values, which in a query ask the peer to return those attributes.
        /// </summary>
        private DcmDataset GetDataset()
        {
            DcmTransferSyntax transferSyntax = this.TransferSyntax;
            DcmDataset dataset = new DcmDataset(transferSyntax);
            // Level is always Series, so this element carries the text SERIES.
            dataset.AddNew(new DataElement(8, 0x52, transferSyntax, this.Level.ToString().ToUpper()));
            dataset.AddNew(new DataElement(0x20, 0x10, transferSyntax, this.StudyID));
            dataset.AddNew(new DataElement(0x20, 0x0D, transferSyntax, this.StudyInstanceUID));
            dataset.AddNew(new DataElement(0x20, 0x0E, transferSyntax, this.SeriesInstanceUID));
            dataset.AddNew(new DataElement(8, 0x60, dataset.TransferSyntax, string.Empty));
            dataset.AddNew(new DataElement(0x20, 0x11, dataset.TransferSyntax, string.Empty));
            dataset.AddNew(new DataElement(8, 0x21, dataset.TransferSyntax, string.Empty));
            dataset.AddNew(new DataElement(8, 0x103e, dataset.TransferSyntax, string.Empty));
            dataset.AddNew(new DataElement(8, 5, dataset.TransferSyntax, string.Empty));
            dataset.AddNew(new DataElement(0x18, 0x15, dataset.TransferSyntax, string.Empty));
            dataset.AddNew(new DataElement(0x10, 0x10, dataset.TransferSyntax, string.Empty));
            dataset.AddNew(new DataElement(0x10, 0x20, dataset.TransferSyntax, string.Empty));
            return dataset;
        }

        public void WriteLog()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("SeriesCriteria Parameter:");
            builder.AppendLine();
            DcmDataset dataset = this.GetDataset();
            foreach (DataElement element in dataset)
            {
                builder.AppendLine(string.Format("\t{0}", element.ToString()));
            }
            NetworkLogger.Logger.Info(builder.ToString());
        }

        public DcmTransferSyntax TransferSyntax { get; set; }

        public byte[] Bytes
        {
            get
            {
                // Each read builds and encodes a new dataset, so it reflects the current property
                // values.
                return this.GetDataset().Bytes;
            }
        }

        public QueryLevel Level
        {
            get
            {
                return QueryLevel.Series;
            }
        }

        /// <summary>
        /// GetDataset does not encode this value.
        /// </summary>
        public int MaxResult { get; set; }

        public string StudyID { get; set; }

        public string StudyInstanceUID { get; set; }

        public string SeriesInstanceUID { get; set; }
    }
}
