/*
 * Writes each received DICOM file as a .dcm file under a folder that is created at construction if
 * missing, and records the message of any failure instead of stopping. Cancel sets a flag that is
 * checked before each file and never reset, so later files in this batch and in any later batch
 * are skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sycorax.Common;
using Themisto.IO;
using Themisto.Util;

namespace Sycorax.DICOM
{
    public class FileSaver : IDcmReceiver
    {
        private bool bCancel;
        private string folder;
        private List<string> errors = new List<string>();

        public string StatuString { get; set; }

        public string[] ErrorStrings
        {
            // Returns a copy, so callers cannot change the collected errors.
            get { return errors.ToArray(); }
        }

        public bool HasError
        {
            get { return errors.Any(); }
        }

        public FileSaver(string folder)
        {
            StatuString = LocalResource.Resource.SavetToFile;
            this.folder = folder;

            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
        }

        public void OnReceiveFiles(System.Collections.Generic.List<Themisto.IO.DcmFile> files)
        {
            foreach (var file in files)
            {
                try
                {
                    // The check runs before each file is saved, so a save already under way still
                    // completes.
                    if (bCancel) break;

                    var path = DcmUtil.GetTargetPath(folder, file, "dcm");
                    file.Save(path);
                }
                catch (Exception e)
                {
                    // Only the message is kept, one per failing file, and the loop goes on with
                    // the next file.
                    errors.Add(e.Message);
                }
            }
        }

        public void Cancel()
        {
            bCancel = true;
        }
    }
}
