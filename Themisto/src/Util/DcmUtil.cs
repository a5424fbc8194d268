/*
 * Helpers for DICOM files on disk: finding them in a folder, building the series folder and file
 * path under which an instance is stored, and joining arrays. Paths take the form root\series
 * UID\SOP instance UID.ext, and each UID is checked as a file name before it is used.
 */
namespace Themisto.Util
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using Themisto.Data;
    using Themisto.IO;

    public static class DcmUtil
    {

        /// <summary>
        /// Looks only at the top level of the folder. Each file is opened for reading and kept when
        /// its header marks it as DICOM; a file that cannot be opened throws and ends the scan.
        /// </summary>
        public static string[] GetDcmFiles(string folder)
        {
            List<string> list = new List<string>();
            string[] files = Directory.GetFiles(folder);
            foreach (string path in files)
            {
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    if (FileMetaInfo.IsDicomFile(stream))
                    {
                        list.Add(path);
                    }
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Creates the folder if it is missing. A missing Series Instance UID element throws, while
        /// an empty value passes and gives "root\".
        /// </summary>
        public static string GetTartgetFolder(string rootFolder, DcmFile file)
        {
            string seriesUid = null;
            DataElement element = file[DcmTags.SeriesInstanceUID.Group, DcmTags.SeriesInstanceUID.Element];
            if (element == null)
            {
                throw new Exception("Can not create folder.because series instanceUID is null");
            }
            seriesUid = CheckPathName(element.GetString(), "series instanceUID");
            string folder = string.Format("{0}\\{1}", rootFolder, seriesUid);
            try
            {
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
            }
            catch (Exception exception)
            {
                throw new Exception(string.Format("Create trasfer folder  error:{0} path:{1}", exception.Message, folder));
            }
            return folder;
        }

        public static string GetTargetPath(string rootFolder, DcmFile file, string ext)
        {
            string sopInstanceUid = null;
            DataElement element = file[DcmTags.SOPInstanceUID.Group, DcmTags.SOPInstanceUID.Element];
            if (element == null)
            {
                throw new Exception("Can not create folder.because SOP instanceUID is null");
            }
            sopInstanceUid = CheckPathName(element.GetString(), "SOP instanceUID");
            string folder = GetTartgetFolder(rootFolder, file);
            try
            {
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
            }
            catch (Exception exception)
            {
                throw new Exception(string.Format("Create trasfer folder  error:{0} path:{1}", exception.Message, folder));
            }
            return string.Format("{0}\\{1}.{2}", folder, sopInstanceUid, ext);
        }

        private static string CheckPathName(string name, string tagName)
        {
            // Rejects names that contain characters invalid in file names, and names made only of
            // dots and spaces such as "..", which names the parent folder. Null or empty names are
            // returned unchanged.
            if (!string.IsNullOrEmpty(name) && ((name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) || (name.Trim('.', ' ').Length == 0)))
            {
                throw new Exception(string.Format("Can not create path.because {0} is not a valid name:{1}", tagName, name));
            }
            return name;
        }

        public static List<DcmFile> Sort(List<DcmFile> src, ushort group, ushort element)
        {
            return src;
        }

        /// <summary>
        /// Enumerates bytes twice, once to size the result and once to copy, so the sequence must
        /// yield the same arrays both times. Example: {1,2} and {3} give {1,2,3}.
        /// </summary>
        public static T[] Merge<T>(IEnumerable<T[]> bytes)
        {
            T[] merged = new T[bytes.Sum(arr => arr.Length)];
            int index = 0;
            foreach (T[] array in bytes)
            {
                Array.Copy(array, 0, merged, index, array.Length);
                index += array.Length;
            }
            return merged;
        }
    }
}
