/*
 * Checks the Themisto DICOM library against files made while the tests run: MakeImage writes a
 * dump2dcm text covering every value kind, a nested sequence and ISO_IR 144 text, and Convert
 * re-encodes the result with dcmconv. AssertValues then checks the decoded values of any such
 * file, and Dump lists its elements without the meta group so different encodings can be compared.
 * Each DataIOTests instance owns a temporary folder made in the constructor and deleted in
 * Dispose. DictionaryFileTests adds entries to the shared dictionary, so it sits in a collection
 * that runs without parallelization.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Themisto.Common;
using Themisto.Data;
using Themisto.IO;
using Themisto.Util;
using Xunit;

namespace Themisto.Tests
{
    /// <summary>
    /// Themisto data model and file IO: dictionary, reading, saving, exporting, DICOMDIR and output paths.
    /// Test files are made at test time with dcmtk (dump2dcm, dcmconv, dcmcrle, dcmmkdir).
    /// </summary>
    public class DataIOTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "themisto-dataio-" + Guid.NewGuid().ToString("N"));

        public DataIOTests()
        {
            Directory.CreateDirectory(dir);
            // Loads the dictionary before any file is read in the test.
            DcmDictionary.Load();
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        #region helpers

        /// <summary>(0010,0010) in ISO_IR 144 (Cyrillic): "Иван^Петров"</summary>
        private static readonly byte[] CyrillicName = { 0xB8, 0xD2, 0xD0, 0xDD, (byte)'^', 0xBF, 0xD5, 0xE2, 0xE0, 0xDE, 0xD2 };

        /// <summary>
        /// A CT image of 2x3 pixels with a nested sequence, every value kind, and Cyrillic text,
        /// as Explicit VR Little Endian with defined lengths (dump2dcm's default).
        /// </summary>
        private string MakeImage(string name, string sopUid = "1.2.826.0.1.3680043.2.1143.9.1", string seriesUid = "1.2.826.0.1.3680043.2.1143.9.0.1", string position = "-10.5\\20\\30.25", string patientId = "PID001")
        {
            // Collected as bytes rather than a string so the ISO_IR 144 name reaches the dump
            // unchanged.
            var text = new List<byte>();
            Action<string> line = s => text.AddRange(Encoding.ASCII.GetBytes(s + "\n"));
            line("(0008,0005) CS [ISO_IR 144]");
            line("(0008,0016) UI =CTImageStorage");
            line("(0008,0018) UI [" + sopUid + "]");
            line("(0008,0020) DA [20240131]");
            line("(0008,002a) DT [20240131101530]");
            line("(0008,0030) TM [101530.25]");
            line("(0008,0060) CS [CT]");
            // The dump is ASCII except for the name, written as raw bytes between the brackets in
            // the character set that (0008,0005) declares.
            text.AddRange(Encoding.ASCII.GetBytes("(0010,0010) PN ["));
            text.AddRange(CyrillicName);
            line("]");
            line("(0010,0020) LO [" + patientId + "]");
            line("(0010,1010) AS [045Y]");
            line("(0018,9306) FD 0.625\\1.25");
            line("(0020,000d) UI [1.2.826.0.1.3680043.2.1143.9]");
            line("(0020,000e) UI [" + seriesUid + "]");
            line("(0020,0010) SH [STUDY1]");
            line("(0020,0011) IS [7]");
            line("(0020,0013) IS [3]");
            line("(0020,0032) DS [" + position + "]");
            line("(0020,0037) DS [1\\0\\0\\0\\1\\0]");
            // A two-item sequence of undefined length; the second item holds a nested sequence,
            // which AssertValues and the export test reach at depth two.
            line("(0008,1140) SQ (Sequence with undefined length)");
            line("(fffe,e000) na (Item with undefined length)");
            line("(0008,1150) UI =MRImageStorage");
            line("(0008,1155) UI [1.2.3.9]");
            line("(fffe,e00d) na (ItemDelimitationItem)");
            line("(fffe,e000) na (Item with undefined length)");
            line("(0040,a730) SQ (Sequence with undefined length)");
            line("(fffe,e000) na (Item with undefined length)");
            line("(0040,a160) UT [nested text]");
            line("(fffe,e00d) na (ItemDelimitationItem)");
            line("(fffe,e0dd) na (SequenceDelimitationItem)");
            line("(fffe,e00d) na (ItemDelimitationItem)");
            line("(fffe,e0dd) na (SequenceDelimitationItem)");
            line("(0028,0002) US 1");
            line("(0028,0004) CS [MONOCHROME2]");
            line("(0028,0010) US 2");
            line("(0028,0011) US 3");
            line("(0028,0030) DS [0.5\\0.75]");
            line("(0028,0100) US 16");
            line("(0028,0101) US 12");
            line("(0028,0102) US 11");
            line("(0028,0103) US 0");
            line("(0028,1050) DS [40\\400]");
            line("(0028,1051) DS [80\\1500]");
            line("(0028,1101) US 4096\\0\\16");
            // A private creator and one private element with two UL values, so reading must handle
            // tags missing from the dictionary.
            line("(0029,0010) LO [PRIVATE CREATOR]");
            line("(0029,1001) UL 305419896\\7");
            // Six 16-bit words, one for each pixel of 2 rows by 3 columns.
            line("(7fe0,0010) OW 0001\\0002\\0003\\0004\\0005\\0006");
            string dump = Path.Combine(dir, name + ".dump");
            File.WriteAllBytes(dump, text.ToArray());
            string path = Path.Combine(dir, name);
            Dcmtk.Run("dump2dcm", "-q \"" + dump + "\" \"" + path + "\"");
            return path;
        }

        /// <summary>
        /// dcmconv writes a copy with the given options into the test folder under name.
        /// </summary>
        private string Convert(string src, string name, string options)
        {
            string path = Path.Combine(dir, name);
            Dcmtk.Run("dcmconv", options + " \"" + src + "\" \"" + path + "\"");
            return path;
        }

        private static void AssertValues(DcmFile file)
        {
            // Passes only when the ISO_IR 144 bytes of CyrillicName are decoded through the
            // declared character set.
            Assert.Equal("Иван^Петров", file[0x0010, 0x0010].GetString());
            Assert.Equal("1.2.840.10008.5.1.4.1.1.2", file[0x0008, 0x0016].GetString());
            Assert.Equal(2, file.Height);
            Assert.Equal(3, file.Width);
            Assert.Equal(7, file.SeriesNumber);
            var age = new Themisto.Data.VRValues.ASValue(file[0x0010, 0x1010].GetString());
            Assert.Equal("045Y", age.ValueString);
            Assert.Equal((ushort)16, file[0x0028, 0x0100].GetUShort());
            Assert.Equal(new ushort[] { 4096, 0, 16 }, file[0x0028, 0x1101].GetUShortArray());
            Assert.Equal(new[] { -10.5, 20, 30.25 }, file[0x0020, 0x0032].GetDoubleArray());
            // GetDouble on the multi-valued "40\400" yields its first value, 40.
            Assert.Equal(40.0, file[0x0028, 0x1050].GetDouble());
            Assert.Equal(new[] { 0.625, 1.25 }, file[0x0018, 0x9306].GetDoubleArray());
            Assert.Equal(new DateTime(2024, 1, 31), file[0x0008, 0x0020].GetDateTime());
            Assert.Equal(new DateTime(2024, 1, 31, 10, 15, 30), file[0x0008, 0x002a].GetDateTime());
            // TM "101530.25" gives 10:15:30 with the fraction .25 as 250 ms.
            Assert.Equal(new TimeSpan(0, 10, 15, 30, 250), file[0x0008, 0x0030].GetDateTime().TimeOfDay);
            // The orientation 1\0\0\0\1\0 (rows along x, columns along y) makes the plane axial.
            Assert.Equal(DcmFile.PlaneType.Axial, file.Plane);

            var seq = file[0x0008, 0x1140].Sequence;
            Assert.Equal(2, seq.Count);
            Assert.Equal("1.2.3.9", seq[0][0x0008, 0x1155].GetString());
            Assert.Equal("nested text", seq[1][0x0040, 0xa730].Sequence[0][0x0040, 0xa160].GetString());

            var pixel = file[0x7fe0, 0x0010];
            Assert.Equal(new ushort[] { 1, 2, 3, 4, 5, 6 }, pixel.GetUShortArray());
            // Values are little-endian for every file passed in, big.dcm included, so the reader
            // reorders big-endian pixel words.
            Assert.Equal(new byte[] { 1, 0, 2, 0, 3, 0, 4, 0, 5, 0, 6, 0 }, pixel.Values);
        }

        private static string[] Dump(DcmFile file)
        {
            // The meta group changes with the transfer syntax and on saving, so only the dataset
            // elements are compared.
            return file.GetElements().Where(e => e.Group != 0x0002).Select(e => e.ToString()).ToArray();
        }
        #endregion

        #region job 1: dictionary

        [Fact]
        public void Dictionary_BuiltInLooksUpSavesAndReloads()
        {
            var dic = DcmDictionary.Instance();
            var name = dic.Find(0x0010, 0x0010);
            Assert.Equal("PatientName", name.Description);
            Assert.Equal("PN", name.Vr[0].ToString());
            // An entry may have several VRs; this one allows US and SS.
            Assert.Equal("US/SS", string.Join("/", dic.Find(0x0028, 0x0106).Vr.Select(v => v.ToString())));
            // A repeating-group entry (60xx) is found for the even group 6002 and reports the
            // group asked for; 6020 is past the overlay range 6000–601E, so no entry exists.
            var overlay = dic.Find(0x6002, 0x3000);
            Assert.Equal((ushort)0x6002, overlay.Group);
            Assert.Equal("OverlayData", overlay.Description);
            Assert.Null(dic.Find(0x6020, 0x3000));
            Assert.Contains(dic.GetTagList(0x0028), t => t.Element == 0x0010 && t.Description == "Rows");

            string path = Path.Combine(dir, "default.dic");
            // The embedded dictionary is written as comma-separated text, one line per entry, and
            // Load(path) must accept what was written.
            DcmDictionary.SaveDefaultDictionary(path);
            var lines = File.ReadAllLines(path);
            Assert.Equal(4987, lines.Length); // PS3.6 entries of the embedded dictionary
            Assert.Contains("60xx,3000,OverlayData,OB/OW,1,", lines);
            DcmDictionary.Load(path);
        }
        #endregion

        #region job 2: open a file

        [Fact]
        public void Open_ReadsEveryTransferSyntaxAndRawDataset()
        {
            string src = MakeImage("explicit.dcm");
            // The source is explicit VR little endian; the copies are implicit little endian, big
            // endian, and raw.dcm, a bare dataset with no meta header.
            var paths = new[]
            {
                src,
                Convert(src, "implicit.dcm", "+ti -e"),
                Convert(src, "big.dcm", "+tb"),
                Convert(src, "raw.dcm", "-F +ti"),
            };
            foreach (var path in paths)
            {
                Assert.True(DcmFile.IsDicomFile(path), path);
                var file = new DcmFile(path);
                AssertValues(file);
                using (var stream = File.OpenRead(path))
                {
                    // Reading from a stream and from a path must yield the same elements.
                    Assert.Equal(Dump(file), Dump(new DcmFile(stream)));
                }
            }
            // GetElement fills each SearchItem that it finds and returns how many it found, here
            // both the meta transfer syntax and the patient ID.
            var search = new[] { new DcmFile.SearchItem(0x0002, 0x0010), new DcmFile.SearchItem(0x0010, 0x0020) };
            Assert.Equal(2, DcmFile.GetElement(paths[2], search));
            Assert.Equal("PID001", search[1].Item.GetString());
            Assert.Equal(DcmUID.ExplicitVRBigEndian.UID, new DcmFile(paths[2]).TransferSyntax.Uid);
            // The bare dataset has no transfer syntax element, so the reader must detect implicit
            // little endian itself.
            Assert.Equal(DcmUID.ImplicitVRLittleEndian.UID, new DcmFile(paths[3]).TransferSyntax.Uid);
        }

        [Fact]
        public void Open_KeepsEncapsulatedPixelDataAsFragments()
        {
            string path = Convert(MakeImage("native.dcm"), "rle.dcm", "");
            // dcmcrle compresses the pixel data with RLE, so it becomes encapsulated.
            Dcmtk.Run("dcmcrle", "\"" + path + "\" \"" + path + ".rle\"");
            var file = new DcmFile(path + ".rle");
            var pixel = file[0x7fe0, 0x0010];
            Assert.Equal(DcmUID.RLELossless.UID, file.TransferSyntax.Uid);
            // An encapsulated value is a basic offset table item followed by fragments; with one
            // frame the table holds one 4-byte offset.
            Assert.Equal(2, pixel.Sequence.Count);
            Assert.Equal(4, pixel.Sequence[0].Values.Length);
            Assert.True(pixel.Sequence[1].Values.Length > 0);
        }
        #endregion

        #region job 3: save

        [Fact]
        public void Save_ReloadsTheSameElementsWithRecomputedGroupLength()
        {
            foreach (var options in new[] { "+te", "+ti -e", "+tb" })
            {
                var file = new DcmFile(Convert(MakeImage("src.dcm"), "conv.dcm", options));
                // Adds a meta element, so the group length stored in the file no longer matches
                // until Save recomputes it.
                file.Insert(new DataElement(0x0002, 0x0016, FileMetaInfo.MetaTransferSyntax, Encoding.ASCII.GetBytes("SYCORAX")));
                string path = Path.Combine(dir, "saved.dcm");
                file.Save(path);

                var saved = new DcmFile(path);
                Assert.Equal(Dump(file), Dump(saved));
                Assert.Equal("SYCORAX", saved[0x0002, 0x0016].GetString());
                uint metaLength = saved[0x0002, 0x0000].GetUInt();
                // The (0002,0000) group length must equal the summed encoded lengths of all other
                // group 0002 elements.
                Assert.Equal(saved[0x0002].Where(e => e.Element != 0).Sum(e => e.GetElementLength(FileMetaInfo.MetaTransferSyntax)), (int)metaLength);
                using (var stream = new MemoryStream())
                {
                    saved.Save(stream);
                    // Saving to a stream must give the same bytes as saving to a file.
                    Assert.Equal(File.ReadAllBytes(path), stream.ToArray());
                }
                Dcmtk.Run("dcmdump", "-q \"" + path + "\"");
            }
        }

        [Fact]
        public void Save_WritesAReplacedFragmentWithItsNewLength()
        {
            string path = Convert(MakeImage("native.dcm"), "rle.dcm", "");
            Dcmtk.Run("dcmcrle", "\"" + path + "\" \"" + path + ".rle\"");
            var file = new DcmFile(path + ".rle");
            var fragments = file[0x7fe0, 0x0010].Sequence;
            // The 4-byte offset table becomes empty, so Save must write the item's length from its
            // new value rather than the old one.
            fragments[0].Values = new byte[0]; // empty basic offset table
            file.Save(path + ".saved");

            var saved = new DcmFile(path + ".saved")[0x7fe0, 0x0010].Sequence;
            Assert.Empty(saved[0].Values);
            Assert.Equal(fragments[1].Values, saved[1].Values);
        }

        [Fact]
        public void Save_MetaInfoTakesAPreambleAfterHavingNone()
        {
            var preamble = Enumerable.Repeat((byte)7, FileMetaInfo.PreambleLen).ToArray();
            // Starting with a null preamble and then assigning one checks that the later
            // assignment is what gets written.
            var meta = new FileMetaInfo { Preamble = null };
            meta.Preamble = preamble;
            using (var stream = new MemoryStream())
            {
                meta.Write(stream);
                stream.Position = 0;
                // This copy also starts without a preamble, so Load must take it from the stream.
                var loaded = new FileMetaInfo(new FileMetaInfo { Preamble = null });
                loaded.Load(stream);
                Assert.Equal(preamble, loaded.Preamble);
            }
        }
        #endregion

        #region job 4: export

        [Fact]
        public void Export_WritesOneLinePerElementAndItemsOnDemand()
        {
            var file = new DcmFile(MakeImage("export.dcm"));
            string deep = Path.Combine(dir, "deep.txt");
            string flat = Path.Combine(dir, "flat.txt");
            // With true, sequence items are exported with one ">" per nesting level; with false,
            // no item lines appear.
            file.Export(deep, true);
            file.Export(flat, false);

            var lines = File.ReadAllLines(deep);
            Assert.Contains(lines, l => l.StartsWith("0010,0010,PN,") && l.EndsWith("Иван^Петров"));
            // Unlike Dump, the export includes the meta group.
            Assert.Contains(lines, l => l.StartsWith("0002,0010,UI,") && l.EndsWith(DcmUID.ExplicitVRLittleEndian.UID));
            Assert.Contains(lines, l => l.StartsWith(">>0040,A160,UT,") && l.EndsWith("nested text"));
            Assert.DoesNotContain(File.ReadAllLines(flat), l => l.StartsWith(">"));
        }
        #endregion

        #region job 5: DICOMDIR and series loading

        /// <summary>
        /// Four images: series1 has three slices at z 10, 30 and 20, stored out of z order by file
        /// name, and series2 has one slice under PID002, so the DICOMDIR lists two patients.
        /// </summary>
        private string MakeFileSet()
        {
            string root = Path.Combine(dir, "fs");
            Directory.CreateDirectory(Path.Combine(root, "IMAGES"));
            string series1 = "1.2.826.0.1.3680043.2.1143.9.0.1";
            string series2 = "1.2.826.0.1.3680043.2.1143.9.0.2";
            File.Move(MakeImage("a", "1.2.826.0.1.3680043.2.1143.9.1.1", series1, "0\\0\\10"), Path.Combine(root, "IMAGES", "IM1"));
            File.Move(MakeImage("b", "1.2.826.0.1.3680043.2.1143.9.1.2", series1, "0\\0\\30"), Path.Combine(root, "IMAGES", "IM2"));
            File.Move(MakeImage("c", "1.2.826.0.1.3680043.2.1143.9.1.3", series1, "0\\0\\20"), Path.Combine(root, "IMAGES", "IM3"));
            File.Move(MakeImage("d", "1.2.826.0.1.3680043.2.1143.9.2.1", series2, "0\\0\\0", "PID002"), Path.Combine(root, "IMAGES", "IM4"));
            // dcmmkdir takes the input root with +id, writes the DICOMDIR named with +D, and reads
            // IMAGES recursively with +r.
            Dcmtk.Run("dcmmkdir", "-q +id \"" + root + "\" +D \"" + Path.Combine(root, "DICOMDIR") + "\" +r IMAGES");
            return root;
        }

        [Fact]
        public void DicomDir_BuildsTheRecordTreeAndLoadsSortedSeries()
        {
            string root = MakeFileSet();
            var dicomdir = new DcmDIR(Path.Combine(root, DcmDIR.FILE_NAME));
            Assert.Equal(2, dicomdir.Children.Count);
            Assert.All(dicomdir.Children, p => Assert.Equal(DcmDIR.eDirectroyRecordType.PATIENT, p.RecordType));
            Assert.Equal(2, dicomdir.GetItems(DcmDIR.eDirectroyRecordType.SERIES).Length);
            Assert.Equal(4, dicomdir.GetItems(DcmDIR.eDirectroyRecordType.IMAGE).Length);

            var manager = new DcmDataManager();
            var loader = new DcmSeriesLoader(manager);
            var progress = new List<int>();
            loader.LoadingStatusChangeHandle += (done, total) => progress.Add(done);
            loader.Load_DICOMDIR(Path.Combine(root, DcmDIR.FILE_NAME), true);
            Assert.True(DcmSeriesLoader.State.Done == loader.Status, loader.ErrorString);
            // Progress is reported once before the first image and after each of the four, giving
            // 0 to 4.
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, progress);
            var series = manager.OrderBy(s => s.ImageCount).ToArray();
            Assert.Equal(new[] { 1, 3 }, series.Select(s => s.ImageCount));
            // Slices are ordered by PositionZ from high to low, not by file name or instance
            // number.
            Assert.Equal(new[] { 30.0, 20.0, 10.0 }, series[1].Select(slice => slice.PositionZ));

            var folder = new DcmDataManager();
            // Loading the plain folder, without the DICOMDIR, must give the same two series.
            new DcmSeriesLoader(folder).Load(Path.Combine(root, "IMAGES"), true);
            Assert.Equal(new[] { 1, 3 }, folder.Select(s => s.ImageCount).OrderBy(n => n));

            var cancelled = new DcmDataManager();
            var cancelling = new DcmSeriesLoader(cancelled);
            // Canceling from the progress callback after the first image leaves the manager empty
            // and the status None.
            cancelling.LoadingStatusChangeHandle += (done, total) => { if (done == 1) cancelling.Cancel(); };
            cancelling.Load(Path.Combine(root, "IMAGES"), true);
            Assert.Empty(cancelled);
            Assert.Equal(DcmSeriesLoader.State.None, cancelling.Status);
            var early = new DcmSeriesLoader(new DcmDataManager());
            // A cancel made before Load stays in effect for the following Load and Load_DICOMDIR
            // calls, so neither of them runs.
            early.Cancel();
            early.Load(Path.Combine(root, "IMAGES"), true);
            Assert.Equal(DcmSeriesLoader.State.None, early.Status);
            early.Load_DICOMDIR(Path.Combine(root, DcmDIR.FILE_NAME), true);
            Assert.Equal(DcmSeriesLoader.State.None, early.Status);

            var missing = new DcmSeriesLoader(new DcmDataManager());
            // A missing folder surfaces as an AggregateException and leaves the status Error with
            // a message.
            Assert.Throws<AggregateException>(() => missing.Load(Path.Combine(root, "missing"), true));
            Assert.Equal(DcmSeriesLoader.State.Error, missing.Status);
            Assert.NotEmpty(missing.ErrorString);
        }
        #endregion

        #region job 6: output paths

        [Fact]
        public void Util_NamesTheOutputFilesOfADataset()
        {
            var file = new DcmFile(MakeImage("out.dcm"));
            // The target folder is the series UID under the given root, and it is created if
            // missing.
            string folder = DcmUtil.GetTartgetFolder(dir, file);
            Assert.Equal(dir + "\\1.2.826.0.1.3680043.2.1143.9.0.1", folder);
            Assert.True(Directory.Exists(folder));
            // The output file is named after the SOP Instance UID, with the given extension added.
            Assert.Equal(folder + "\\1.2.826.0.1.3680043.2.1143.9.1.jpg", DcmUtil.GetTargetPath(dir, file, "jpg"));
        }

        [Fact]
        public void Util_MeasuresMillimetresWithRowAndColumnSpacing()
        {
            // pixel spacing 0.5 (between rows) \ 0.75 (between columns): 4 columns = 3 mm, 8 rows = 4 mm
            var measurement = new DcmMeasurement(new DcmFile(MakeImage("measure.dcm")).Elements);
            // The two distances combine as √(3² + 4²) = 5 mm, compared to 9 decimal places.
            Assert.Equal(5.0, measurement.GetLength(0, 0, 4, 8), 9);
        }
        #endregion

        #region failure paths

        [Fact]
        public void Failure_TruncatedFileIsRejectedWithoutStoppingAFolderLoad()
        {
            string path = MakeImage("whole.dcm");
            var bytes = File.ReadAllBytes(path);
            string folder = Path.Combine(dir, "folder");
            Directory.CreateDirectory(folder);
            File.Copy(path, Path.Combine(folder, "whole.dcm"));
            // Two cuts fall close to the end of the file and one early in it; each must raise a
            // specific DcmException, not GeneralException.
            foreach (int cut in new[] { bytes.Length - 5, bytes.Length - 13, 300 })
            {
                string truncated = Path.Combine(folder, "cut" + cut);
                File.WriteAllBytes(truncated, bytes.Take(cut).ToArray());
                var ex = Assert.ThrowsAny<DcmException>(() => new DcmFile(truncated));
                Assert.NotEqual(ErrorCode.GeneralException, ex.Error);
            }

            var manager = new DcmDataManager();
            var loader = new DcmSeriesLoader(manager);
            // The folder holds the intact file and the three cut copies, so the load must skip the
            // bad files, still finish Done, and keep one series.
            loader.Load(folder, true);
            Assert.Equal(DcmSeriesLoader.State.Done, loader.Status);
            Assert.Single(manager);
        }

        [Fact]
        public void Failure_UnknownExplicitVRRaisesDataFormatException()
        {
            // An explicit VR little-endian element whose two VR bytes are "ZZ", which no VR uses.
            var element = new byte[] { 0x10, 0x00, 0x10, 0x00, (byte)'Z', (byte)'Z', 0x02, 0x00, (byte)'A', (byte)'B' };
            using (var stream = new MemoryStream(element))
            {
                var ex = Assert.Throws<DcmDataFormatException>(() => DataElement.GetElement(stream, DcmDictionary.Instance(), FileMetaInfo.MetaTransferSyntax));
                Assert.NotEqual(ErrorCode.GeneralException, ex.Error);
            }
            // The same bytes with the VR changed to PN read back as "AB".
            element[4] = (byte)'P';
            element[5] = (byte)'N';
            using (var stream = new MemoryStream(element))
            {
                Assert.Equal("AB", DataElement.GetElement(stream, DcmDictionary.Instance(), FileMetaInfo.MetaTransferSyntax).GetString());
                // The stream is now at its end, and GetElement returns null there rather than
                // throwing.
                Assert.Null(DataElement.GetElement(stream, DcmDictionary.Instance(), FileMetaInfo.MetaTransferSyntax));
            }
        }

        /// <summary>A stream that hands out one byte on each Read, as a network stream may.</summary>
        private class ByteByByteStream : MemoryStream
        {
            public ByteByByteStream(byte[] bytes) : base(bytes) { }
            /// <summary>
            /// Each Read returns at most one byte, so number reads must loop until every byte has
            /// arrived.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count) { return base.Read(buffer, offset, Math.Min(count, 1)); }
        }

        [Fact]
        public void Stream_ReadsNumbersWholeAndInOrder()
        {
            var little = DcmStream.eEndian.Little;
            Assert.Equal(0x0201, DcmStream.GetUShort(new ByteByByteStream(new byte[] { 1, 2 }), little));
            Assert.Equal(0x04030201, DcmStream.GetInteger(new ByteByByteStream(new byte[] { 1, 2, 3, 4 }), little));
            Assert.Equal(0x04030201u, DcmStream.GetUint(new ByteByByteStream(new byte[] { 1, 2, 3, 4 }), little));
            var reads = new Func<Stream, object>[] { s => DcmStream.GetUShort(s, little), s => DcmStream.GetInteger(s, little), s => DcmStream.GetUint(s, little) };
            foreach (var read in reads)
            {
                // A stream holding only one byte must fail with InvalidData instead of returning
                // part of a number.
                var ex = Assert.ThrowsAny<DcmException>(() => read(new MemoryStream(new byte[] { 1 })));
                Assert.Equal(ErrorCode.InvalidData, ex.Error);
            }
            Assert.Equal(new ushort[] { 1, 2 }, new DcmStream(new byte[] { 0, 1, 0, 2 }, DcmStream.eEndian.Big).ToUShortValues());
        }

        [Fact]
        public void Failure_DanglingDicomDirOffsetSkipsOnlyThatRecord()
        {
            string root = MakeFileSet();
            var file = new DcmFile(Path.Combine(root, DcmDIR.FILE_NAME));
            var firstPatient = file[0x0004, 0x1220].Sequence.First(i => i[0x0004, 0x1430].GetString() == "PATIENT");
            // Points the first patient's lower-level directory offset (0004,1420) far past the end
            // of the file.
            firstPatient[0x0004, 0x1420].SetUInt(0x7FFFFFF0);
            string broken = Path.Combine(root, "broken", DcmDIR.FILE_NAME);
            Directory.CreateDirectory(Path.GetDirectoryName(broken));
            file.Save(broken);

            var dicomdir = new DcmDIR(broken);
            // Both patients remain listed; only the first loses its children, and the second
            // patient's records, one study and one series, still load.
            Assert.Equal(2, dicomdir.Children.Count);
            Assert.Empty(dicomdir.Children[0].Children);
            Assert.Single(dicomdir.Children[1].Children);
            Assert.Single(dicomdir.GetItems(DcmDIR.eDirectroyRecordType.SERIES));
        }
        #endregion
    }

    /// <summary>
    /// Dictionary files: these tests add to the shared dictionary, so they run alone.
    /// </summary>
    [Collection("DictionaryFiles")]
    public class DictionaryFileTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "themisto-dic-" + Guid.NewGuid().ToString("N"));

        public DictionaryFileTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void Dictionary_ExternalFileAddsTagsAndReportsFormatAndOpenErrors()
        {
            string extra = Path.Combine(dir, "extra.dic");
            // Adds a new tag whose VRs are US/SS and whose VM is 2-2n, and tries to rename
            // (0010,0010); the following checks show the built-in name is kept.
            File.WriteAllLines(extra, new[] { "0FF0,0010,TestValue,US/SS,2-2n,", "0010,0010,NotAPatientName,LO,1,RET" });
            DcmDictionary.Load(extra);
            var tag = DcmDictionary.Instance().Find(0x0FF0, 0x0010);
            Assert.Equal("TestValue", tag.Description);
            Assert.Equal("US/SS", string.Join("/", tag.Vr.Select(v => v.ToString())));
            Assert.Equal("PatientName", DcmDictionary.Instance().Find(0x0010, 0x0010).Description);

            // Five fields without the trailing comma, a non-hex element and an unknown VR each
            // fail with FileFormat.
            foreach (var bad in new[] { "0FF0,0012,Five,US,1", "0FF0,00ZZ,BadHex,US,1,", "0FF0,0014,BadVR,QQ,1," })
            {
                File.WriteAllLines(extra, new[] { bad });
                var ex = Assert.ThrowsAny<DcmException>(() => DcmDictionary.Load(extra));
                Assert.Equal(ErrorCode.FileFormat, ex.Error);
            }
            // A missing file fails with FileOpen instead of FileFormat.
            var missing = Assert.ThrowsAny<DcmException>(() => DcmDictionary.Load(Path.Combine(dir, "missing.dic")));
            Assert.Equal(ErrorCode.FileOpen, missing.Error);
        }
    }

    /// <summary>
    /// With DisableParallelization, xUnit runs this collection's tests apart from the parallel
    /// collections, so the shared dictionary is not changed while other tests read it.
    /// </summary>
    [CollectionDefinition("DictionaryFiles", DisableParallelization = true)]
    public class DictionaryFilesCollection
    {
    }
}
