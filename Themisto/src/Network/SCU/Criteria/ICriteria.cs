/*
 * Declares query criteria at patient, study, series or image level that serialize to bytes under a
 * transfer syntax, with a result cap and logging.
 */
using Themisto.Data;

namespace Themisto.Network.SCU.Criteria
{
    public enum QueryLevel
    {
        Patient,
        Study,
        Series,
        Image
    }

    public interface ICriteria
    {
        byte[] Bytes { get; }
        QueryLevel Level { get; }
        int MaxResult { get; set; }
        DcmTransferSyntax TransferSyntax { get; set; }

        void WriteLog();
    }
}
