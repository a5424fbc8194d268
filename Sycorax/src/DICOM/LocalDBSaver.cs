/*
 * Takes one batch of received image files, builds a single series record from header values of the
 * first file, and stores that record together with all the files in App.LocalDB. Failures are not
 * rethrown. They are logged, and their messages are collected for HasError and ErrorStrings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sycorax.DICOM
{
    public class LocalDBSaver : IDcmReceiver
    {
        public LocalDBSaver()
        {
            this.StatuString = LocalResource.Resource.SaveToLocalDB;
        }

        public string StatuString { get; set; }
        /// <summary>
        /// Holds one message per failed batch and is never cleared, so earlier failures stay
        /// reported for the life of the object.
        /// </summary>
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
                // Only the first file's header is read, so the batch is treated as one series. An
                // empty list throws here and becomes a recorded error.
                Themisto.IO.DcmFile file = files[0];
                var series = new DB.LocalDB.SeriesInfo(
                    file.GetStringValue(0x0010, 0x0010, string.Empty),
                    file.GetStringValue(0x0010, 0x0020, string.Empty),
                    file.GetDateTimeValue(0x0010, 0x0030, null),
                    file.GetStringValue(0x0008, 0x0050, string.Empty),
                    file.GetStringValue(0x0020, 0x0010, string.Empty),
                    file.GetDateTimeValue(0x0008, 0x0020, null),
                    file.GetStringValue(0x0008, 0x1030, string.Empty),
                    file.GetStringValue(0x0020, 0x0011, string.Empty),
                    file.GetStringValue(0x0008, 0x103E, string.Empty),
                    string.Empty);
                App.LocalDB.Add(series, files);
            }
            catch (Exception e)
            {
                App.Logger.ErrorException("LocalDBSaver OnReceiveFiles ", e);
                errors.Add(e.Message);
            }
        }

        public void Cancel()
        {
        }
    }
}
