/*
 * Keeps received batches in memory, turning each batch into one DcmSeries appended to
 * DownloadedSeries in arrival order. Exceptions are logged and their messages kept for HasError
 * and ErrorStrings rather than rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sycorax.DICOM
{
    public class FileReceiver : IDcmReceiver
    {
        public FileReceiver()
        {
            this.StatuString = LocalResource.Resource.LoadSeries;
            this.DownloadedSeries = new List<Themisto.Data.DcmSeries>();
        }

        public string StatuString { get; set; }

        public List<Themisto.Data.DcmSeries> DownloadedSeries { get; private set; }
        List<string> errors = new List<string>();
        public string[] ErrorStrings
        {
            get { return errors.ToArray(); }
        }
        public bool HasError
        {
            get { return errors.Any(); }
        }

        public void OnReceiveFiles(List<Themisto.IO.DcmFile> files)
        {
            try
            {
                Sycorax.App.Logger.Info(string.Format("FileReceiver OnReceiveFiles ({0})", files.Count));
                // A batch that fails to become a series adds nothing, so DownloadedSeries can hold
                // fewer entries than batches received.
                DownloadedSeries.Add(new Themisto.Data.DcmSeries(files));
            }
            catch (Exception e)
            {
                App.Logger.ErrorException("FileReceiver OnReceiveFiles ", e);
                errors.Add(e.Message);
            }
        }

        public void Cancel()
        {
        }
    }
}
