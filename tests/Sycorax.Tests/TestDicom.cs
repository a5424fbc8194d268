/*
 * Makes small DICOM files for the tests with dcmtk's dump2dcm.
 */
using System;
using System.IO;
using Themisto.Tests;

namespace Sycorax.Tests
{
    /// <summary>
    /// Each call writes a dump2dcm text file, converts it to a one-slice CT, and returns the path
    /// of the .dcm; NewFolder gives a unique scratch folder.
    /// </summary>
    internal static class TestDicom
    {
        /// <summary>
        /// Writes a 2x2 CT image into a new file under folder and returns its path.
        /// </summary>
        public static string Create(string folder, string patientName, string patientId, string birthDate,
            string accession, string studyDate, string seriesUid, string sopUid)
        {
            // The folder is created when missing, so callers may pass a new path.
            Directory.CreateDirectory(folder);
            // Both files are named after sopUid, so it must be usable as a file name, and a second
            // call with the same sopUid overwrites both.
            string dump = Path.Combine(folder, sopUid + ".txt");
            string path = Path.Combine(folder, sopUid + ".dcm");
            // The Study Instance UID is derived as seriesUid + ".0", so files of one series always
            // share one study; the OW values give four 16-bit pixels for 2x2.
            File.WriteAllText(dump, string.Join("\n",
                "(0008,0016) UI =CTImageStorage",
                "(0008,0018) UI [" + sopUid + "]",
                "(0008,0020) DA [" + studyDate + "]",
                "(0008,0050) SH [" + accession + "]",
                "(0008,0060) CS [CT]",
                "(0010,0010) PN [" + patientName + "]",
                "(0010,0020) LO [" + patientId + "]",
                "(0010,0030) DA [" + birthDate + "]",
                "(0020,000d) UI [" + seriesUid + ".0]",
                "(0020,000e) UI [" + seriesUid + "]",
                "(0020,0011) IS [1]",
                "(0028,0002) US 1",
                "(0028,0004) CS [MONOCHROME2]",
                "(0028,0010) US 2",
                "(0028,0011) US 2",
                "(0028,0100) US 16",
                "(0028,0101) US 12",
                "(0028,0102) US 11",
                "(0028,0103) US 0",
                "(7fe0,0010) OW 0000\\0001\\0002\\0003",
                ""));

            // Both paths are quoted so folders with spaces survive the command line.
            Dcmtk.Run("dump2dcm", "\"" + dump + "\" \"" + path + "\"");
            return path;
        }

        /// <summary>
        /// A new empty folder under the system's temporary folder.
        /// </summary>
        public static string NewFolder()
        {
            // The "N" format drops the hyphens, giving a unique 32-hex-digit suffix.
            string folder = Path.Combine(Path.GetTempPath(), "sycorax-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
