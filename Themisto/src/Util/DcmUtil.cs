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

        public static string[] GetDcmFiles(string folder)
        {
            List<string> list = new List<string>();
            string[] files = Directory.GetFiles(folder);
            foreach (string str2 in files)
            {
                using (FileStream stream = new FileStream(str2, FileMode.Open, FileAccess.Read))
                {
                    if (FileMetaInfo.IsDicomFile(stream))
                    {
                        list.Add(str2);
                    }
                }
            }
            return list.ToArray();
        }

        public static string GetTartgetFolder(string rootFolder, DcmFile file)
        {
            string str = null;
            DataElement element = file[0x20, 14];
            if (element == null)
            {
                throw new Exception("Can not create folder.because series instanceUID is null");
            }
            str = CheckPathName(element.GetString(), "series instanceUID");
            string str2 = string.Format("{0}\\{1}", rootFolder, str);
            try
            {
                if (!Directory.Exists(str2))
                {
                    Directory.CreateDirectory(str2);
                }
            }
            catch (Exception exception)
            {
                throw new Exception(string.Format("Create trasfer folder  error:{0} path:{1}", exception.Message, str2));
            }
            return str2;
        }

        public static string GetTargetPath(string rootFolder, DcmFile file, string ext)
        {
            string str = null;
            DataElement element = file[8, 0x18];
            if (element == null)
            {
                throw new Exception("Can not create folder.because SOP instanceUID is null");
            }
            str = CheckPathName(element.GetString(), "SOP instanceUID");
            string str2 = GetTartgetFolder(rootFolder, file);
            try
            {
                if (!Directory.Exists(str2))
                {
                    Directory.CreateDirectory(str2);
                }
            }
            catch (Exception exception)
            {
                throw new Exception(string.Format("Create trasfer folder  error:{0} path:{1}", exception.Message, str2));
            }
            return string.Format("{0}\\{1}.{2}", str2, str, ext);
        }

        private static string CheckPathName(string name, string tagName)
        {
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

        public static T[] Merge<T>(IEnumerable<T[]> bytes)
        {
            T[] localArray = new T[bytes.Sum(arr => arr.Length)];
            int index = 0;
            foreach (T[] localArray2 in bytes)
            {
                Array.Copy(localArray2, 0, localArray, index, localArray2.Length);
                index += localArray2.Length;
            }
            return localArray;
        }
    }
}
