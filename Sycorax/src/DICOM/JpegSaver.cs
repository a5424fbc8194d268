/*
 * Converts received DICOM files to JPEG images under a folder that is created at construction if
 * missing. A single-frame file becomes one .jpg at a path from DcmUtil, while a multi-frame file
 * is split into slices that are saved as numbered images in a folder for that file. Failures are
 * logged and their messages collected, and Cancel stops the work before the next file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sycorax.Common;
using Themisto.Data;
using Themisto.IO;
using Themisto.Network;
using Themisto.Util;

namespace Sycorax.DICOM
{
    public class JpegSaver : IDcmReceiver
    {
        private bool bCancel;
        private string folder;
        private List<string> errors = new List<string>();

        public string StatuString { get; set; }

        public string[] ErrorStrings
        {
            get { return errors.ToArray(); }
        }

        public bool HasError
        {
            get { return errors.Any(); }
        }

        public JpegSaver(string folder)
        {
            StatuString = LocalResource.Resource.SaveToJpeg;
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
                    // Cancellation is checked only between files, so a multi-frame file already
                    // started still saves all its slices.
                    if (bCancel) break;

                    if (!file.IsMultiFrame)
                    {
                        var path = DcmUtil.GetTargetPath(folder, file, "jpg");
                        // The target path is logged before saving, so it appears in the log even
                        // when the save fails.
                        NetworkLogger.Logger.Info(string.Format("JpegSaver path [{0}]", path));
                        ImagingUtil.Save(file, path);
                    }
                    else
                    {
                        // Frames go into their own folder so that slices of different files with
                        // the same numbers do not clash.
                        string dir = DcmUtil.GetTartgetFolder(folder, file);
                        DcmSeries series = new DcmSeries(file);

                        var i = 0;
                        foreach (DcmSeries.DcmSlice slice in series)
                        {
                            // The index starts at 0 for each file and is padded to four digits:
                            // slice 12 becomes "0012.jpg" inside dir. The backslash separator is
                            // fixed in the format string.
                            var path = string.Format("{0}\\{1:d4}.{2}", dir, i++, "jpg");
                            ImagingUtil.Save(slice.Image, path);
                        }
                    }
                }
                catch (Exception e)
                {
                    // The full exception goes to the log, while ErrorStrings keeps only its
                    // message.
                    App.Logger.ErrorException("JpegSaver OnReceiveFiles ", e);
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
