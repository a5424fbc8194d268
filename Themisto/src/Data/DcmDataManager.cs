/*
 * Groups DICOM files into series and decodes DICOM text with the character sets they declare.
 * DcmDataManager routes each incoming file or series to the first stored series whose IsSameSeries
 * test accepts it, and otherwise stores it as a new series. Each DcmSeries keeps one slice per
 * single-frame file or per frame of a multi-frame file, and reads its identity, geometry and tag
 * lookups from the first file it was built with. DcmEncoding maps character set names to code
 * pages and escape sequences, and splits a byte buffer at escape sequences so that each run is
 * decoded with the encoding the preceding sequence selects.
 */
namespace Themisto.Data
{
    using Themisto.Common;
    using Themisto.Imaging;
    using Themisto.IO;
    using Themisto.Util;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// Holds the loaded series in insertion order and merges new input into the first matching
    /// series, so that one study series never shows up as two entries.
    /// </summary>
    public class DcmDataManager : IEnumerable<DcmSeries>
    {
        /// <summary>
        /// Public and writable, so callers can change the list directly without going through the
        /// matching done by the Add overloads.
        /// </summary>
        public List<DcmSeries> seriesList = new List<DcmSeries>();

        /// <summary>
        /// Removes the first entry equal to the given series and does nothing if none is found.
        /// </summary>
        public void Remove(DcmSeries series)
        {
            this.seriesList.Remove(series);
        }

        /// <summary>
        /// Builds a DcmFile from the path and routes it through Add(DcmFile), so it returns null
        /// when the file joined an existing series.
        /// </summary>
        public DcmSeries Add(string path)
        {
            DcmFile file = new DcmFile(path);
            return this.Add(file);
        }

        /// <summary>
        /// When a match exists, the files from the incoming series's DcmFiles are re-added one by
        /// one to the existing series, and the incoming object itself is not stored. A multi-frame
        /// file appears only once in DcmFiles, so its frames are not duplicated by this merge.
        /// </summary>
        public void Add(DcmSeries series)
        {
            DcmSeries sameSeries = null;
            foreach (DcmSeries existing in this.seriesList)
            {
                if (existing.IsSameSeries(series))
                {
                    sameSeries = existing;
                    break;
                }
            }
            if (sameSeries == null)
            {
                this.seriesList.Add(series);
            }
            else
            {
                foreach (DcmFile file in series.DcmFiles)
                {
                    sameSeries.Add(file);
                }
            }
        }

        /// <summary>
        /// Returns the series only when a new one was created; appending to an existing series
        /// returns null. Since IsSameSeries rejects multi-frame files, every multi-frame file
        /// starts its own series.
        /// </summary>
        public DcmSeries Add(DcmFile file)
        {
            DcmSeries newSeries = null;
            DcmSeries series = null;
            foreach (DcmSeries existing in this.seriesList)
            {
                if (existing.IsSameSeries(file))
                {
                    series = existing;
                    break;
                }
            }
            if (series == null)
            {
                series = new DcmSeries(file);
                newSeries = series;
                this.seriesList.Add(series);
            }
            else
            {
                series.Add(file);
            }
            return newSeries;
        }

        public void Clear()
        {
            this.seriesList.Clear();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Yields straight from the list, so adding or removing series while a caller is still
        /// enumerating makes the List enumerator throw InvalidOperationException.
        /// </summary>
        public IEnumerator<DcmSeries> GetEnumerator()
        {
            foreach (DcmSeries series in this.seriesList)
            {
                yield return series;
            }
        }

        public int SeriesCount
        {
            get
            {
                return this.seriesList.Count;
            }
        }
    }

    /// <summary>
    /// Ordered set of slices that share identity and geometry with the file the series was built
    /// from. That file drives matching, tag lookup, size and plane, while positions and spacings
    /// are read from the slices.
    /// </summary>
    public class DcmSeries : IEnumerable<DcmSeries.DcmSlice>
    {
        /// <summary>
        /// Static, so it is shared by every series. Thumnail reads it, and it starts as First
        /// because that is the enum's zero value.
        /// </summary>
        public static ThumbnailPos ThumbnailPosition;
        /// <summary>
        /// The first file given to a constructor. IsSameSeries, Width, Height, Plane, IsMultiframe,
        /// GetElement and the tag indexer all compare against or read from this file, never from
        /// later ones.
        /// </summary>
        private DcmFile initialFile;

        static DcmSeries()
        {
        }

        /// <summary>
        /// This constructor does not call Sort, so slices keep the frame-number order that Add
        /// gives them.
        /// </summary>
        public DcmSeries(DcmFile file)
        {
            this.DisplayInfo = new DcmDisplayInfo();
            this.Slices = new List<DcmSlice>();
            this.initialFile = file;
            this.ImageInfo = new DcmImageInfo(this.initialFile);
            this.Add(file);
        }

        /// <summary>
        /// The first file becomes initialFile and ImageInfo. After all files are added, Sort
        /// reorders the slices by position and renumbers them. With an empty sequence, initialFile
        /// and ImageInfo stay null.
        /// </summary>
        public DcmSeries(IEnumerable<DcmFile> files)
        {
            this.DisplayInfo = new DcmDisplayInfo();
            this.Slices = new List<DcmSlice>();
            foreach (DcmFile file in files)
            {
                if (this.initialFile == null)
                {
                    this.initialFile = file;
                    this.ImageInfo = new DcmImageInfo(this.initialFile);
                }
                this.Add(file);
            }
            this.Sort();
        }

        /// <summary>
        /// Creates one slice per frame, or one for a single-frame file, and then re-sorts every
        /// slice by image FrameNo. A DcmException ends the call without rethrowing: slices already
        /// added for this file stay, and the sort is skipped for this call.
        /// </summary>
        public void Add(DcmFile file)
        {
            try
            {
                if (file.IsMultiFrame)
                {
                    int frameCount = file.FrameCount;
                    for (uint i = 0; i < frameCount; i++)
                    {
                        DcmSlice sliceInstance = new DcmSlice(file, DcmImage.GetInstance(file, i));
                        this.Slices.Add(sliceInstance);
                    }
                }
                else
                {
                    DcmSlice item = new DcmSlice(file, DcmImage.GetInstance(file));
                    this.Slices.Add(item);
                }
                // FrameNo is unsigned, so the difference wraps before the cast. For 1 and 2 the
                // difference becomes 4294967295, which casts to -1, so frame 1 sorts first.
                this.Slices.Sort((x, y) => ((int)(x.Image.FrameNo - y.Image.FrameNo)));
            }
            catch (DcmException)
            {
            }
        }

        /// <summary>
        /// Looks the tag up in initialFile only and treats an element with zero size the same as a
        /// missing one, returning null in both cases.
        /// </summary>
        public DataElement GetElement(ushort group, ushort element)
        {
            DataElement found = this.initialFile[group, element];
            if ((found != null) && (found.Size != 0))
            {
                return found;
            }
            return null;
        }

        private double GetDecimalValue(int pos, ushort group, ushort element)
        {
            DcmSlice slice = this.Slices[pos];
            DataElement found = slice[group, element];
            if (found == null)
            {
                throw new DcmException(ErrorCode.ElementNotContain, "No target tag");
            }
            if (found.Size == 0)
            {
                throw new DcmException(ErrorCode.InvalidDataLength, "tag value is zero");
            }
            return found.GetDouble();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public IEnumerator<DcmSlice> GetEnumerator()
        {
            foreach (DcmSlice slice in this.Slices)
            {
                yield return slice;
            }
        }

        /// <summary>
        /// Goes through GetElement, so the size check is repeated here. The result is null whenever
        /// the element is absent or empty.
        /// </summary>
        public string GetStringValue(ushort group, ushort element)
        {
            DataElement found = this.GetElement(group, element);
            if ((found != null) && (found.Size != 0))
            {
                return found.GetString();
            }
            return null;
        }

        /// <summary>
        /// Compares against the other series's first file, so only that file decides whether two
        /// series match.
        /// </summary>
        public bool IsSameSeries(DcmSeries series)
        {
            DcmFile file = series.FirstFrameFile;
            return this.IsSameSeries(file);
        }

        /// <summary>
        /// A file matches only if its study UID, study ID, series UID, patient ID, transfer syntax,
        /// width, height and plane all equal those of initialFile. A multi-frame file never
        /// matches, even when all of these are equal.
        /// </summary>
        public bool IsSameSeries(DcmFile file)
        {
            if (file.StudyInstanceUID != this.initialFile.StudyInstanceUID)
            {
                return false;
            }
            if (file.StudyID != this.initialFile.StudyID)
            {
                return false;
            }
            if (file.SeriesInstanceUID != this.initialFile.SeriesInstanceUID)
            {
                return false;
            }
            if (file.PatientID != this.initialFile.PatientID)
            {
                return false;
            }
            if (file.TransferSyntax != this.initialFile.TransferSyntax)
            {
                return false;
            }
            if ((file.Height != this.initialFile.Height) || (file.Width != this.initialFile.Width))
            {
                return false;
            }
            if (file.Plane != this.initialFile.Plane)
            {
                return false;
            }
            if (file.IsMultiFrame)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Orders slices by descending PositionZ and then numbers them from zero in the new order,
        /// writing through to each image's FrameNo. For Z values 10, 30 and 20, the order becomes
        /// 30, 20, 10 and the frame numbers become 0, 1, 2.
        /// </summary>
        public void Sort()
        {
            this.Slices.Sort((x, y) =>
            {
                double positionZ = x.PositionZ;
                double otherZ = y.PositionZ;
                if (positionZ == otherZ)
                {
                    return 0;
                }
                if (positionZ > otherZ)
                {
                    return -1;
                }
                return 1;
            });
            uint frameNo = 0;
            foreach (DcmSlice item in this.Slices)
            {
                item.FrameNo = frameNo++;
            }
        }

        public int Width
        {
            get
            {
                return this.initialFile.Width;
            }
        }

        public int Height
        {
            get
            {
                return this.initialFile.Height;
            }
        }

        public DcmFile.PlaneType Plane
        {
            get
            {
                return this.initialFile.Plane;
            }
        }

        /// <summary>
        /// The position of the slice at index 0. After Sort, this is the largest Z value.
        /// </summary>
        public double FirstLocation
        {
            get
            {
                try
                {
                    // This plain Exception is not caught by the DcmException handler, so it
                    // reaches the caller unwrapped. Only a DcmException raised while reading the
                    // position is rethrown with a "FirstLocation:" prefix.
                    if (this.Slices.Count == 0)
                    {
                        throw new Exception("No slice instance in series");
                    }
                    return this.Slices[0].PositionZ;
                }
                catch (DcmException exception)
                {
                    throw new DcmException(ErrorCode.ElementNotContain, string.Format("FirstLocation:{0}", exception.Message));
                }
            }
        }

        /// <summary>
        /// Mirrors FirstLocation for the last slice, including the unwrapped Exception when the
        /// series has no slices.
        /// </summary>
        public double LastLocation
        {
            get
            {
                try
                {
                    if (this.Slices.Count == 0)
                    {
                        throw new Exception("No slice instance in series");
                    }
                    return this.Slices[this.Slices.Count - 1].PositionZ;
                }
                catch (DcmException exception)
                {
                    throw new DcmException(ErrorCode.ElementNotContain, string.Format("LastLocation:{0}", exception.Message));
                }
            }
        }

        /// <summary>
        /// Both pixel spacings come from slice 0's image, so they throw on an empty series.
        /// </summary>
        public double PixelSpacingH
        {
            get
            {
                DcmSlice slice = this.Slices[0];
                return slice.Image.ImageInfo.PixelSpacingH;
            }
        }

        public double PixelSpacingW
        {
            get
            {
                DcmSlice slice = this.Slices[0];
                return slice.Image.ImageInfo.PixelSpacingW;
            }
        }

        /// <summary>
        /// The gap between the first two slices only, so it needs at least two slices. For Z values
        /// 30 and 27.5 it returns 2.5.
        /// </summary>
        public double SliceSpacing
        {
            get
            {
                DcmSlice first = this.Slices[0];
                DcmSlice second = this.Slices[1];
                return Math.Abs(second.PositionZ - first.PositionZ);
            }
        }

        /// <summary>
        /// The absolute distance between the end slices. For a first location of 30 and a last of
        /// 10 it returns 20. Either location getter's exceptions pass through.
        /// </summary>
        public double ZmmLength
        {
            get
            {
                return Math.Abs(this.LastLocation - this.FirstLocation);
            }
        }

        public int ImageCount
        {
            get
            {
                return this.Slices.Count;
            }
        }

        /// <summary>
        /// Picks the slice according to the shared ThumbnailPosition. Center uses integer division,
        /// so five slices give index 2, and four slices also give index 2.
        /// </summary>
        public DcmBitmap Thumnail
        {
            get
            {
                try
                {
                    if (this.ImageCount == 0)
                    {
                        throw new DcmException(ErrorCode.InvalidPropertyCall, "Image count equals 0");
                    }
                    DcmSlice slice = null;
                    if (ThumbnailPosition == ThumbnailPos.First)
                    {
                        slice = this.Slices[0];
                    }
                    else if (ThumbnailPosition == ThumbnailPos.Center)
                    {
                        slice = this.Slices[this.ImageCount / 2];
                    }
                    else if (ThumbnailPosition == ThumbnailPos.Last)
                    {
                        slice = this.Slices[this.ImageCount - 1];
                    }
                    return slice.Image.GetBitmap();
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        public DcmDisplayInfo DisplayInfo { get; set; }

        public DcmImageInfo ImageInfo { get; private set; }

        public bool IsMultiframe
        {
            get
            {
                return this.initialFile.IsMultiFrame;
            }
        }

        /// <summary>
        /// The checks run in order. The count check comes first so that the slice-0 and slice-1
        /// reads in the later checks cannot go out of range. Any exception from ZmmLength,
        /// including a plane or position error from PositionZ, yields false instead of propagating.
        /// </summary>
        public bool IsEnableMPR
        {
            get
            {
                if (this.Slices.Count < 2)
                {
                    return false;
                }
                if ((this.PixelSpacingH == 0.0) || (this.PixelSpacingW == 0.0))
                {
                    return false;
                }
                if (this.Plane == DcmFile.PlaneType.Unknown)
                {
                    return false;
                }
                try
                {
                    return (this.ZmmLength != 0.0);
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Taken from the first slice's image only, and false for an empty series.
        /// </summary>
        public bool EnableApplyPalette
        {
            get
            {
                if (this.Slices.Count == 0)
                {
                    return false;
                }
                return this.Slices[0].EnableApplyPalette;
            }
        }

        public DcmFile FirstFrameFile
        {
            get
            {
                return this.initialFile;
            }
        }

        /// <summary>
        /// Returns one entry per SOPInstanceUID, in the order each first appears among the slices.
        /// The frames of a multi-frame file share one DcmFile, so that file is listed once. The
        /// result is rebuilt on every call.
        /// </summary>
        public DcmFile[] DcmFiles
        {
            get
            {
                List<DcmFile> files = new List<DcmFile>();
                foreach (DcmSlice slice in this.Slices)
                {
                    // The search is linear, so building the array grows quadratically with the
                    // number of slices.
                    DcmFile item = files.Find(c => (c.SOPInstanceUID == slice.File.SOPInstanceUID));
                    if (item == null)
                    {
                        files.Add(slice.File);
                    }
                }
                return files.ToArray();
            }
        }

        public List<DcmSlice> Slices { get; private set; }

        /// <summary>
        /// Reads from initialFile without the zero-size filtering that GetElement applies.
        /// </summary>
        public DataElement this[ushort group, ushort elemet]
        {
            get
            {
                return this.initialFile[group, elemet];
            }
        }

        /// <summary>
        /// Indexes the current slice order, which after Sort is by position rather than by load
        /// order.
        /// </summary>
        public DcmSlice this[int frame]
        {
            get
            {
                return this.Slices[frame];
            }
        }

        public enum ThumbnailPos
        {
            First,
            Center,
            Last
        }

        /// <summary>
        /// Pairs one decoded image (a frame, for multi-frame files) with the file it came from. Tag
        /// reads go to the file, and frame numbering goes to the image.
        /// </summary>
        public class DcmSlice
        {
            public DcmSlice(DcmFile file, DcmImage image)
            {
                this.Image = image;
                this.File = file;
            }

            /// <summary>
            /// Reads Image Position (group 0x0020, element 0x0032) and returns the coordinate along
            /// the plane's normal axis: z for Axial, y for Coronal, x for Sagittal. A missing or
            /// empty element gives 0.0. A value count other than three, or any other plane, throws
            /// a plain Exception.
            /// </summary>
            public double PositionZ
            {
                get
                {
                    double position = 0.0;
                    DataElement element = this[0x20, 50];
                    if ((element != null) && element.HasValue)
                    {
                        double[] imagePosition = element.GetDoubleArray();
                        if (imagePosition.Length != 3)
                        {
                            throw new Exception("ImagePosition vm is not 3");
                        }
                        if (this.File.Plane == DcmFile.PlaneType.Axial)
                        {
                            position = imagePosition[2];
                        }
                        else if (this.File.Plane == DcmFile.PlaneType.Coronal)
                        {
                            position = imagePosition[1];
                        }
                        else
                        {
                            if (this.File.Plane != DcmFile.PlaneType.Sagittal)
                            {
                                throw new Exception("Invalie Plane Type");
                            }
                            position = imagePosition[0];
                        }
                    }
                    return position;
                }
            }

            public DcmImage Image { get; private set; }

            public DcmFile File { get; private set; }

            public DataElement this[ushort group, ushort element]
            {
                get
                {
                    return this.File[group, element];
                }
            }

            public bool EnableApplyPalette
            {
                get
                {
                    return this.Image.EnableApplyPalette;
                }
            }

            /// <summary>
            /// The setter writes into the shared DcmImage, which is how Sort's renumbering becomes
            /// visible through Image.FrameNo.
            /// </summary>
            public uint FrameNo
            {
                get
                {
                    return this.Image.FrameNo;
                }
                set
                {
                    this.Image.FrameNo = value;
                }
            }
        }
    }

    /// <summary>
    /// Describes one character-set term: its name, the .NET code page used to decode it, and the
    /// escape sequence that switches to it inside a string. The static instances are looked up by
    /// name through EncoderMap.
    /// </summary>
    public class DcmEncoding
    {
        public int CodePage;
        public string EscapeSeq;
        /// <summary>
        /// Declared before the static instances, so it already exists when the static constructor
        /// fills it. Keys are exact names, so a name that differs in spelling or spacing falls back
        /// to DEFAULT.
        /// </summary>
        private static Dictionary<string, DcmEncoding> EncoderMap = new Dictionary<string, DcmEncoding>();
        public string Name;
        public static DcmEncoding ASCII = new DcmEncoding("ISO 2022 IR 6", 0x4e9f, "\x001b(B");
        public static DcmEncoding LATIN_1_EX = new DcmEncoding("ISO_IR 100", 0x6faf, "");
        public static DcmEncoding LATIN_2_EX = new DcmEncoding("ISO_IR 101", 0x6fb0, "");
        public static DcmEncoding LATIN_3_EX = new DcmEncoding("ISO_IR 109", 0x6fb1, "");
        public static DcmEncoding LATIN_4_EX = new DcmEncoding("ISO_IR 110", 0x6fb2, "");
        public static DcmEncoding CYRILLIC_EX = new DcmEncoding("ISO_IR 144", 0x6fb3, "");
        public static DcmEncoding ARABIC_EX = new DcmEncoding("ISO_IR 127", 0x6fb4, "");
        public static DcmEncoding GREEK_EX = new DcmEncoding("ISO_IR 126", 0x6fb5, "");
        public static DcmEncoding HEBREW_EX = new DcmEncoding("ISO_IR 138", 0x6fb6, "");
        public static DcmEncoding LATIN_5_EX = new DcmEncoding("ISO_IR 148", 0x6fb7, "");
        /// <summary>
        /// The ISO 2022 forms reuse the code pages of the matching ISO_IR forms and differ from
        /// them only in name.
        /// </summary>
        public static DcmEncoding LATIN_1 = new DcmEncoding("ISO 2022 IR 100", 0x6faf, "");
        public static DcmEncoding LATIN_2 = new DcmEncoding("ISO 2022 IR 101", 0x6fb0, "");
        public static DcmEncoding LATIN_3 = new DcmEncoding("ISO 2022 IR 109", 0x6fb1, "");
        public static DcmEncoding LATIN_4 = new DcmEncoding("ISO 2022 IR 110", 0x6fb2, "");
        public static DcmEncoding CYRILLIC = new DcmEncoding("ISO 2022 IR 144", 0x6fb3, "");
        public static DcmEncoding ARABIC = new DcmEncoding("ISO 2022 IR 127", 0x6fb4, "");
        public static DcmEncoding GREEK = new DcmEncoding("ISO 2022 IR 126", 0x6fb5, "");
        public static DcmEncoding HEBREW = new DcmEncoding("ISO 2022 IR 138", 0x6fb6, "");
        public static DcmEncoding LATIN_5 = new DcmEncoding("ISO 2022 IR 148", 0x6fb7, "");
        public static DcmEncoding JAPANESE = new DcmEncoding("ISO 2022 IR 13", 0x3a4, "");
        public static DcmEncoding THAI = new DcmEncoding("ISO_IR 166", 0x36a, "");
        /// <summary>
        /// Its empty name is also its map key, so an empty or blank term from GetEncoders resolves
        /// to DEFAULT.
        /// </summary>
        public static DcmEncoding DEFAULT = new DcmEncoding("", 0x4e9f, "\x001b(B");
        public static DcmEncoding JAPANESE_KANJI_1 = new DcmEncoding("ISO 2022 IR 87", 0xc42e, "\x001b$B");
        public static DcmEncoding JAPANESE_KANJI_2 = new DcmEncoding("ISO 2022 IR 159", 0xc42e, "\x001b$(D");
        public static DcmEncoding KOREAN = new DcmEncoding("ISO 2022 IR 149", 0x51d5, "\x001b$)C");
        public static DcmEncoding UNICODE_UTF8 = new DcmEncoding("ISO_IR 192", 0xfde9, "");
        public static DcmEncoding GB18030 = new DcmEncoding("GB18030", 0xd698, "");

        /// <summary>
        /// Static field initializers run before this body, so every instance exists by the time it
        /// is registered. The provider registration lets Encoding.GetEncoding resolve the code
        /// pages that .NET Core does not ship by default.
        /// </summary>
        static DcmEncoding()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            EncoderMap[ASCII.Name] = ASCII;
            EncoderMap[LATIN_1_EX.Name] = LATIN_1_EX;
            EncoderMap[LATIN_2_EX.Name] = LATIN_2_EX;
            EncoderMap[LATIN_3_EX.Name] = LATIN_3_EX;
            EncoderMap[LATIN_4_EX.Name] = LATIN_4_EX;
            EncoderMap[CYRILLIC_EX.Name] = CYRILLIC_EX;
            EncoderMap[ARABIC_EX.Name] = ARABIC_EX;
            EncoderMap[GREEK_EX.Name] = GREEK_EX;
            EncoderMap[HEBREW_EX.Name] = HEBREW_EX;
            EncoderMap[LATIN_5_EX.Name] = LATIN_5_EX;
            EncoderMap[LATIN_1.Name] = LATIN_1;
            EncoderMap[LATIN_2.Name] = LATIN_2;
            EncoderMap[LATIN_3.Name] = LATIN_3;
            EncoderMap[LATIN_4.Name] = LATIN_4;
            EncoderMap[CYRILLIC.Name] = CYRILLIC;
            EncoderMap[ARABIC.Name] = ARABIC;
            EncoderMap[GREEK.Name] = GREEK;
            EncoderMap[HEBREW.Name] = HEBREW;
            EncoderMap[LATIN_5.Name] = LATIN_5;
            EncoderMap[JAPANESE.Name] = JAPANESE;
            EncoderMap[THAI.Name] = THAI;
            EncoderMap[DEFAULT.Name] = DEFAULT;
            EncoderMap[JAPANESE_KANJI_1.Name] = JAPANESE_KANJI_1;
            EncoderMap[JAPANESE_KANJI_2.Name] = JAPANESE_KANJI_2;
            EncoderMap[KOREAN.Name] = KOREAN;
            EncoderMap[UNICODE_UTF8.Name] = UNICODE_UTF8;
            EncoderMap[GB18030.Name] = GB18030;
        }

        internal DcmEncoding(string name, int codePage, string seq)
        {
            this.CodePage = codePage;
            this.EscapeSeq = seq;
            this.Name = name;
        }

        private static int CountPatternMatches(byte[] pattern, byte[] bytes, int start)
        {
            int num = 0;
            for (int i = start; i < bytes.Length; i++)
            {
                if ((bytes[i] == pattern[0]) && ((i + pattern.Length) < bytes.Length))
                {
                    for (int j = 0; j < pattern.Length; j++)
                    {
                        if (pattern[j] != bytes[j + i])
                        {
                            break;
                        }
                        if (j == (pattern.Length - 1))
                        {
                            num++;
                            return i;
                        }
                    }
                }
            }
            return num;
        }

        /// <summary>
        /// Unknown names return DEFAULT instead of failing, so a bad term still decodes with the
        /// default code page.
        /// </summary>
        private static DcmEncoding GetEncoder(string specificCharacter)
        {
            DcmEncoding encoding;
            if (EncoderMap.TryGetValue(specificCharacter, out encoding))
            {
                return encoding;
            }
            return DEFAULT;
        }

        /// <summary>
        /// Splits on backslash and keeps one encoding per term, blank terms included. "\ISO 2022 IR
        /// 87" gives DEFAULT followed by JAPANESE_KANJI_1, because the first term is empty. A null
        /// input is treated as empty and gives DEFAULT alone.
        /// </summary>
        public static DcmEncoding[] GetEncoders(string specificCharacter)
        {
            specificCharacter = specificCharacter ?? string.Empty;
            List<DcmEncoding> list = new List<DcmEncoding>();
            string[] names = specificCharacter.Split(new char[] { '\\' });
            if (names.Length == 0)
            {
                list.Add(DEFAULT);
            }
            else
            {
                foreach (string name in names)
                {
                    list.Add(GetEncoder(name.Trim()));
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Decodes the whole buffer with DEFAULT's code page, ignoring any escape sequences.
        /// </summary>
        public static string GetString(byte[] buffer)
        {
            return DEFAULT.Encoding.GetString(buffer);
        }

        /// <summary>
        /// With one term, the whole buffer is decoded with that term's code page. With more than
        /// one, the buffer is decoded once with DEFAULT just to find escape sequences, and each run
        /// between sequences is then decoded with the encoding chosen by the sequence before it.
        /// The first run uses the first listed term.
        /// </summary>
        public static string GetString(string specificCharacter, byte[] buffer)
        {
            if (string.IsNullOrEmpty(specificCharacter))
            {
                return GetString(buffer);
            }
            DcmEncoding[] encodings = GetEncoders(specificCharacter);
            if (encodings.Length == 1)
            {
                return Encoding.GetEncoding(encodings[0].CodePage).GetString(buffer);
            }
            // Set when any listed term uses the code page shared by JAPANESE_KANJI_1 and
            // JAPANESE_KANJI_2. It is checked later to choose the whole-buffer shift-jis path.
            bool hasKanji = false;
            foreach (DcmEncoding encoding in encodings)
            {
                if (encoding.CodePage == 0xc42e)
                {
                    hasKanji = true;
                    break;
                }
            }
            // The character indices found in this string are used as byte offsets into buffer
            // below.
            string s = DEFAULT.Encoding.GetString(buffer);
            DcmEncoding current = encodings[0];
            string result = string.Empty;
            int i = 0;
            // Take s = "AB", then KANJI_1's escape, then "cd", then ASCII's escape, then "EF",
            // with 3-character escapes. "AB" is decoded with the first term, and i moves to 5 with
            // current set to KANJI_1. "cd" is then decoded in kanji mode, and i moves to 10 with
            // current set to ASCII. Finally "EF" is decoded, and i reaches 12 and ends the loop.
            while (i < s.Length)
            {
                int index = s.Length;
                string escape = string.Empty;
                string name = string.Empty;
                // Finds the earliest escape of any listed term at or after i. Because the
                // comparison is strict, a tie keeps the term listed first. Terms with no escape
                // sequence can never be switched to mid-string.
                foreach (DcmEncoding candidate in encodings)
                {
                    string escapeSeq = candidate.EscapeSeq;
                    if (!string.IsNullOrEmpty(escapeSeq))
                    {
                        int startIndex = s.IndexOf(escapeSeq, i);
                        if ((startIndex != -1) && (startIndex < index))
                        {
                            index = startIndex;
                            escape = escapeSeq;
                            name = candidate.Name;
                        }
                    }
                }
                // When an escape sits exactly at i, nothing is decoded and the loop only moves
                // past it.
                if (index > i)
                {
                    int length = index - i;
                    byte[] bytes = new byte[length];
                    // When kanji is listed but the buffer contains no escape of any listed term,
                    // the whole buffer is decoded as shift-jis and the loop stops.
                    if (hasKanji && ((index == s.Length) && (i == 0)))
                    {
                        result = Encoding.GetEncoding("shift-jis").GetString(buffer);
                        break;
                    }
                    // A stateful decoder needs its own escape first to enter kanji mode, so the
                    // run's bytes are wrapped in that escape and DEFAULT's reset sequence before
                    // decoding.
                    if (current.CodePage == 0xc42e)
                    {
                        byte[] escapeBytes = Encoding.ASCII.GetBytes(current.EscapeSeq);
                        byte[] resetBytes = Encoding.ASCII.GetBytes(DEFAULT.EscapeSeq);
                        byte[] dst = new byte[length];
                        Buffer.BlockCopy(buffer, i, dst, 0, length);
                        bytes = new byte[(length + escapeBytes.Length) + resetBytes.Length];
                        Buffer.BlockCopy(escapeBytes, 0, bytes, 0, escapeBytes.Length);
                        Buffer.BlockCopy(dst, 0, bytes, escapeBytes.Length, dst.Length);
                        Buffer.BlockCopy(resetBytes, 0, bytes, dst.Length + escapeBytes.Length, resetBytes.Length);
                    }
                    else
                    {
                        bytes = new byte[length];
                        Buffer.BlockCopy(buffer, i, bytes, 0, length);
                    }
                    result = result + Encoding.GetEncoding(current.CodePage).GetString(bytes);
                }
                // Skips past the escape and switches to the term that owns it. When no escape was
                // found, the name stays empty and resolves to DEFAULT, but by then i has reached
                // the end of the string.
                i = index + escape.Length;
                current = GetEncoder(name);
            }
            return result;
        }

        public override string ToString()
        {
            return this.Name;
        }

        /// <summary>
        /// Resolves the code page again on every access, so it relies on the provider registered in
        /// the static constructor.
        /// </summary>
        public System.Text.Encoding Encoding
        {
            get
            {
                return System.Text.Encoding.GetEncoding(this.CodePage);
            }
        }

        /// <summary>
        /// Together with TagElement, this identifies the element (0008,0005), which holds the
        /// backslash-separated character set terms that GetEncoders parses.
        /// </summary>
        public static ushort TagGroup
        {
            get
            {
                return 8;
            }
        }

        public static ushort TagElement
        {
            get
            {
                return 5;
            }
        }
    }
}
