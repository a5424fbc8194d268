/*
 * Contract for a receiver of DcmFile batches that exposes status and error text and supports
 * cancellation.
 */
namespace Sycorax.DICOM
{
    using System.Collections.Generic;
    using Themisto.IO;

    public interface IDcmReceiver
    {
        string StatuString { get; set; }

        string[] ErrorStrings { get; }

        bool HasError { get; }

        void OnReceiveFiles(List<DcmFile> files);

        void Cancel();
    }
}
