/*
 * Holds one DICOM file in memory as two parts, the file meta information header and the main
 * dataset, and routes every lookup, insert and removal to one part or the other by tag group. Load
 * parses the header first, or falls back to a blank one when the header is malformed. It then
 * pulls elements from the stream one at a time with the header's transfer syntax until none are
 * left, applies the Specific Character Set to text elements and derives the image plane. Save
 * writes the same two parts back in that order. Static helpers scan a file or stream for chosen
 * tags without building a DcmFile, and the typed getters go through HaveValue, so an element with
 * zero length counts as absent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Themisto.Common;
using Themisto.Data;
using Themisto.Imaging;

namespace Themisto.IO
{
    public class DcmFile : IEnumerable
    {
        /// <summary>
        /// Set by the constructors or by LoadHeader; Load parses a header from the stream only
        /// while this is still null.
        /// </summary>
        private FileMetaInfo meteInfo;
        /// <summary>
        /// Holds everything outside the meta group; the reference never changes, and Load clears
        /// and refills it in place.
        /// </summary>
        readonly DcmDataset elements = new DcmDataset();

        public DcmTransferSyntax TransferSyntax
        {
            get { return FileMetaInfomation.TransferSyntax; }
        }

        public DcmTransferSyntax.eSyntax Syntax
        {
            get { return TransferSyntax.Syntax; }
        }

        public DcmStream.eEndian Endian
        {
            get { return TransferSyntax.Endian; }
        }

        public DcmDataset Elements
        {
            get { return this.elements; }
        }

        public FileMetaInfo FileMetaInfomation
        {
            get { return meteInfo; }
        }

        /// <summary>
        /// True when the frame count element is present with a non-empty value other than 1, so a
        /// stored 0 also counts as multi-frame; an absent or empty element gives false.
        /// </summary>
        public bool IsMultiFrame
        {
            get
            {
                bool ret = false;
                if (elements == null)
                {
                    throw new DcmException(ErrorCode.InvalidPropertyCall, "Unloaded DICOM file");
                }

                DataElement e = HaveValue(DcmTags.FrameCount.Group, DcmTags.FrameCount.Element);
                if (e != null)
                {
                    ret = e.GetInt() != 1;
                }

                return ret;
            }
        }

        /// <summary>
        /// Defaults to 1 when the frame count element is absent or empty; otherwise returns the
        /// stored integer with no range check.
        /// </summary>
        public int FrameCount
        {
            get
            {
                int ret = 1;
                if (elements == null)
                {
                    throw new DcmException(ErrorCode.InvalidPropertyCall, "Unloaded DICOM file");
                }

                DataElement e = HaveValue(DcmTags.FrameCount.Group, DcmTags.FrameCount.Element);
                if (e != null)
                {
                    ret = e.GetInt();
                }

                return ret;
            }
        }

        /// <summary>
        /// True only when all three palette elements (red, green and blue) are present and
        /// non-empty; the first missing one returns false.
        /// </summary>
        public bool HavePalette
        {
            get
            {
                if (HaveValue(DcmTags.PaletteRedTag.Group, DcmTags.PaletteRedTag.Element) == null)
                {
                    return false;
                }

                if (HaveValue(DcmTags.PaletteGreenTag.Group, DcmTags.PaletteGreenTag.Element) == null)
                {
                    return false;
                }
                if (HaveValue(DcmTags.PaletteBlueTag.Group, DcmTags.PaletteBlueTag.Element) == null)
                {
                    return false;
                }
                return true;
            }
        }

        public string StudyID
        {
            get { return GetStringValue(DcmTags.StudyID.Group, DcmTags.StudyID.Element, null); }
        }

        public string StudyInstanceUID
        {
            get { return GetStringValue(DcmTags.StudyInstanceUID.Group, DcmTags.StudyInstanceUID.Element, null); }
        }

        public string SeriesInstanceUID
        {
            get { return GetStringValue(DcmTags.SeriesInstanceUID.Group, DcmTags.SeriesInstanceUID.Element, null); }
        }
        /// <summary>
        /// Null when the element is absent or empty; unlike the string getters, anything GetInt
        /// throws is not caught here.
        /// </summary>
        public int? SeriesNumber
        {
            get
            {
                DataElement e = HaveValue(DcmTags.SeriesNumber.Group, DcmTags.SeriesNumber.Element);
                if (e != null)
                {
                    return e.GetInt();
                }
                return null;
            }
        }
        public string PatientID
        {
            get { return GetStringValue(DcmTags.PatientID.Group, DcmTags.PatientID.Element, null); }
        }

        /// <summary>
        /// Read from the Columns element; a missing or zero-length value throws ElementNotContain
        /// instead of returning a default.
        /// </summary>
        public int Width
        {
            get
            {
                if (HaveValue(DcmTags.Columns.Group, DcmTags.Columns.Element) == null)
                {
                    throw new DcmException(ErrorCode.ElementNotContain, "Not Image Data(Width tag)");
                }
                return this[DcmTags.Columns.Group, DcmTags.Columns.Element].GetInt();
            }
        }

        /// <summary>
        /// Read from the Rows element, with the same throwing rule as Width.
        /// </summary>
        public int Height
        {
            get
            {
                if (HaveValue(DcmTags.Rows.Group, DcmTags.Rows.Element) == null)
                {
                    throw new DcmException(ErrorCode.ElementNotContain, "Not Image Data(Height tag)");
                }
                return this[DcmTags.Rows.Group, DcmTags.Rows.Element].GetInt();
            }
        }

        public string SOPInstanceUID
        {
            get { return GetStringValue(DcmTags.SOPInstanceUID.Group, DcmTags.SOPInstanceUID.Element, null); }
        }

        /// <summary>
        /// Set only at the end of Load, so it stays None for instances built from meta info alone
        /// or copied from another DcmFile.
        /// </summary>
        public PlaneType Plane
        {
            get { return this._Plane; }
        }

        private PlaneType _Plane;

        public string Path
        {
            get;
            private set;
        }


        /// <summary>
        /// Reads the meta header and answers from it when the group is the meta group. Otherwise it
        /// reads dataset elements one after another until the first one whose group and element
        /// match. Returns null when the stream ends without a match, and elements after a match are
        /// never read.
        /// </summary>
        public static DataElement GetElement(string path,ushort group,ushort element)
        {
            DataElement ret = null;
            using (FileStream fs = new FileStream(path,FileMode.Open,FileAccess.Read))
            {
                DcmDictionary dic = DcmDictionary.Instance();
                FileMetaInfo info = new FileMetaInfo(fs);
                if (group == FileMetaInfo.Group)
                {
                    return info[group, element];
                }
                
                DcmTransferSyntax ts = info.TransferSyntax;

                DataElement target;
                while ((target = DataElement.GetElement(fs, dic, ts)) != null)
                {
                    if (target.Group != group || target.Element != element)
                    {
                        continue;
                    }
                    ret = target;
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Opens the file for reading and delegates to the stream overload, returning how many
        /// targets were found.
        /// </summary>
        public static int GetElement(string path, IEnumerable<SearchItem> targets)
        {
            int cnt = 0;
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                cnt = GetElement(fs, targets);
            }
            return cnt;
        }

        /// <summary>
        /// Fills each SearchItem.Item in place and returns how many items got a value. Header tags
        /// are tried first, then dataset elements are read in stream order, and the scan stops as
        /// soon as every target has an element. For a target A in the header and a target B in the
        /// dataset, A gives cnt 1, which is less than 2, so the scan runs until B is read and then
        /// returns 2. targets is enumerated several times, so it must yield the same items each
        /// time.
        /// </summary>
        public static int GetElement(Stream input, IEnumerable<SearchItem> targets)
        {
            int cnt = 0;
            try
            {
                DcmDictionary dic = DcmDictionary.Instance();
                // A stream that fails the DICOM check returns 0 with the items untouched; the
                // check may move the position, hence the rewind below.
                if (!IsDicomFile(input))
                {
                    return cnt;
                }
                input.Position = 0;
                FileMetaInfo info = new FileMetaInfo(input);
                DcmTransferSyntax ts = info.TransferSyntax;

                foreach (SearchItem item in targets)
                {
                    // This overwrites any value an item held before the call, setting it to null
                    // when the header lacks the tag.
                    item.Item = info[item.Group, item.Element];
                    if (item.Item != null)
                    {
                        cnt++;
                    }
                }
                if (cnt == targets.Count())
                {
                    return cnt;
                }

                DataElement target;
                while ((target = DataElement.GetElement(input, dic, ts)) != null)
                {
                    foreach (SearchItem item in targets)
                    {
                        // Only items that are still empty are matched, so the first occurrence of
                        // a tag wins; two items for the same tag are both filled from the same
                        // element and counted twice.
                        if (item.Item == null && item.Group == target.Group && item.Element == target.Element)
                        {
                            item.Item = target;
                            cnt++;
                            if (cnt == targets.Count())
                            {
                                return cnt;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure reports 0, even though some items may already have been filled
                // before the exception.
                return 0;
            }
            return cnt;
        }

        /// <summary>
        /// Reads only the meta header and returns the stream offset just after it, which is where
        /// the dataset elements start.
        /// </summary>
        static public long GetDatasetPostion(string path)
        {
            long ret = 0;
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                FileMetaInfo info = new FileMetaInfo(fs);
                ret = fs.Position;
            }
            return ret;
        }

        /// <summary>
        /// One query for GetElement: the tag to look for and, after the call, the matching element
        /// or null.
        /// </summary>
        public class SearchItem
        {
            public readonly ushort Group;
            public readonly ushort Element;

            public DataElement Item
            {
                get;
                set;
            }

            public SearchItem(ushort group, ushort element)
            {
                Group = group;
                Element = element;
            }


        }

        /// <summary>
        /// Starts with an empty header, so a later Load skips header parsing and reads the stream
        /// straight as dataset elements.
        /// </summary>
        internal DcmFile()
        {
            meteInfo = new FileMetaInfo();
        }

        public DcmFile(System.IO.Stream stream)
        {
            Load(stream);
        }

        /// <summary>
        /// Uses the given header. The dataset stays empty until elements are inserted or Load is
        /// called, and Load then reads no header from the stream.
        /// </summary>
        public DcmFile(FileMetaInfo meta)
        {
            meteInfo = meta;
        }

        /// <summary>
        /// Builds a new header and dataset from the source's and keeps its Path; Plane is not
        /// carried over and stays None.
        /// </summary>
        public DcmFile(DcmFile src)
        {
            this.meteInfo = new FileMetaInfo(src.FileMetaInfomation);
            this.elements = new DcmDataset(src.Elements);
            Path = src.Path;
        }

        /// <summary>
        /// Errors that are not DcmException are wrapped as GeneralException, with the original kept
        /// as the inner exception.
        /// </summary>
        public DcmFile(string path)
        {
            try
            {
                Path = path;
                Load(path);
            }
            catch (DcmException dex)
            {
                throw dex;
            }
            catch (Exception e)
            {
                throw new DcmException(ErrorCode.GeneralException, e.Message, e);
            }
        }

        ~DcmFile()
        {
            
        }

        /// <summary>
        /// Header elements come first, then dataset elements, in the order the enumerator yields
        /// them.
        /// </summary>
        public DataElement[] GetElements()
        {
            List<DataElement> ml = new List<DataElement>();
            
            foreach (DataElement e in this)
            {
                ml.Add(e);
            }

            return ml.ToArray();

        }
        
        /// <summary>
        /// IsMetaInfoTag decides the target: meta header tags go to the header and everything else
        /// goes to the dataset.
        /// </summary>
        public void Insert(DataElement element)
        {
            if (FileMetaInfo.IsMetaInfoTag(element))
            {
                FileMetaInfomation.Insert(element);
                return;
            }
            Elements.Insert(element);
        }

        /// <summary>
        /// Null is ignored, so Remove(group, element) can pass a failed lookup through without
        /// checking it.
        /// </summary>
        public void Remove(DataElement element)
        {
            if (element == null)
            {
                return;
            }
            if (FileMetaInfo.IsMetaInfoTag(element))
            {
                FileMetaInfomation.Remove(element);
                return;
            }
            Elements.Remove(element);
        }

        /// <summary>
        /// The lookup goes through HaveValue, so an element that exists with zero length is not
        /// found and therefore not removed.
        /// </summary>
        public void Remove(ushort group, ushort element)
        {
            DataElement e = HaveValue(group, element);
            Remove(e);
            e = null;
        }
         

        /// <summary>
        /// Writes a text dump: the header first, then each dataset element with the file's transfer
        /// syntax. A bDepth of true passes depth 0 to the writers and false passes -1.
        /// </summary>
        public void Export(string path, bool bDepth)
        {

            int depth = bDepth ? 0 : -1;
            using (StreamWriter sw = new StreamWriter(path))
            {
                
                if (FileMetaInfomation != null)
                {
                    FileMetaInfomation.Export(sw, depth);
                }

                if (Elements != null)
                {
                    
                    foreach (DataElement element in Elements)
                    {
                        element.Write(sw, TransferSyntax, depth);
                    }
                }
            }
        }

        /// <summary>
        /// Path is updated before writing, and FileMode.Create replaces any existing file.
        /// </summary>
        public void Save(string path)
        {
            Path = path;
            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                Save(fs);
            }
        }

        /// <summary>
        /// Writes the header, then every dataset element encoded with the header's transfer syntax,
        /// so changing the header's syntax changes how the dataset is written. Exceptions that are
        /// not DcmException are wrapped as GeneralException.
        /// </summary>
        public void Save(Stream output)
        {
            try
            {
                FileMetaInfomation.Write(output);

                DcmTransferSyntax ts = FileMetaInfomation.TransferSyntax;
                foreach (DataElement element in Elements)
                {
                    element.Write(output, ts);
                }
            }
            catch (DcmException dex)
            {
                throw dex;
            }
            catch (Exception e)
            {
                throw new DcmException(ErrorCode.GeneralException, e);
            }
        }

        /// <summary>
        /// Routes by group: the meta group is answered by the header and any other group by the
        /// dataset. The element is returned even when its value is empty; HaveValue adds that
        /// filter.
        /// </summary>
        public DataElement this[ushort group, ushort element]
        {
            get
            {
                if (group == FileMetaInfo.Group)
                {
                    return FileMetaInfomation[group, element];
                }
                else
                {
                    return Elements.Find(group, element);
                }
            }
        }

        /// <summary>
        /// Returns all elements of one group, from the header for the meta group and from the
        /// dataset otherwise.
        /// </summary>
        public DataElement[] this[ushort group]
        {
            get
            {
                if (FileMetaInfo.Group == group)
                {
                    return FileMetaInfomation.Elements.GetElements(group);
                }
                return Elements.GetElements(group);
            }
        }

        public static bool IsDicomFile(string path)
        {
            bool ret = false;
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                ret = IsDicomFile(fs);
            }

            return ret;
        }

        static public bool IsDicomFile(Stream input)
        {
            return FileMetaInfo.IsDicomFile(input);
        }

        /// <summary>
        /// Same lookup as the two-argument indexer, but an element with Size 0 is reported as null,
        /// so callers treat empty values as missing.
        /// </summary>
        public DataElement HaveValue(ushort group, ushort element)
        {
            DataElement e = this[group, element];

            if (e != null && e.Size == 0)
            {
                e = null;
            }

            return e;
        }

        /// <summary>
        /// Sets Path, then parses the file through the stream overload; the file is closed when
        /// loading ends, even on failure.
        /// </summary>
        public void Load(string path)
        {
            this.Path = path;
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                Load(fs);
            }
        }
        
        /// <summary>
        /// Reads the rest of the stream as dataset elements. When no header is held yet, one is
        /// parsed from the current position first; otherwise the stream must already sit at the
        /// first dataset element.
        /// </summary>
        public void Load(Stream input)
        {
            if (meteInfo == null)
                meteInfo = LoadHeader(input);
            
            DcmTransferSyntax ts = FileMetaInfomation.TransferSyntax;

            // Clearing before reading makes a repeated Load replace the dataset rather than append
            // to it.
            Elements.Clear();
            Elements.TransferSyntax = ts;


            DcmDictionary dic = Data.DcmDictionary.Instance();
            DataElement element = null;
            // GetElement returns null at the end of the stream, which ends the loop.
            while ((element = DataElement.GetElement(input, dic, ts)) != null)
            {
                Elements.AddNew(element);
            }
            // The Specific Character Set is itself a dataset element, so it is only known once
            // reading has finished, and text elements are tagged with it in a second pass.
            // Elements whose VR is not marked Encoded are left alone.
            string specificSet = GetSpecificCharacterSet();

            if (!String.IsNullOrEmpty(specificSet))
            {
                foreach (DataElement e in this.Elements)
                {
                    if (e.Vr.TextEncoding == VR.TextEncode.Encoded)
                    {
                        e.Charcterset = specificSet;
                    }
                }
            }

            this._Plane = GetPlaneType(this);

            
        }
        
        /// <summary>
        /// Classifies the slice by its normal vector. The six orientation values form a row
        /// direction and a column direction, and their cross product is perpendicular to the slice.
        /// The axis with the largest absolute component picks the plane: x gives Sagittal, y gives
        /// Coronal, and anything else gives Axial, including ties. For 1,0,0,0,1,0 the normal is
        /// (0,0,1), so the plane is Axial; for 0,1,0,0,0,-1 it is (-1,0,0), so the plane is
        /// Sagittal.
        /// </summary>
        private static PlaneType GetPlaneType(DcmFile file)
        {
            PlaneType type = PlaneType.None;
            try
            {
                double[,] matrix = new double[2, 3];
                double[] iop = file[DcmTags.ImageOrientation.Group, DcmTags.ImageOrientation.Element].GetDoubleArray();
                matrix[0, 0] = iop[0];
                matrix[0, 1] = iop[1];
                matrix[0, 2] = iop[2];
                matrix[1, 0] = iop[3];
                matrix[1, 1] = iop[4];
                matrix[1, 2] = iop[5];

                double[] vec = new double[3];
                vec[0] = matrix[0, 1] * matrix[1, 2] - matrix[0, 2] * matrix[1, 1];
                vec[1] = matrix[0, 2] * matrix[1, 0] - matrix[0, 0] * matrix[1, 2];
                vec[2] = matrix[0, 0] * matrix[1, 1] - matrix[0, 1] * matrix[1, 0];

                if (Math.Abs(vec[0]) > Math.Abs(vec[1]) && Math.Abs(vec[0]) > Math.Abs(vec[2]))
                {
                    type = PlaneType.Sagittal;
                }
                else if (Math.Abs(vec[1]) > Math.Abs(vec[0]) && Math.Abs(vec[1]) > Math.Abs(vec[2]))
                {
                    type = PlaneType.Coronal;
                }
                else
                {
                    type = PlaneType.Axial;
                }
                return type;
            }
            catch (Exception e)
            {
                // A missing orientation element, or one with fewer than six values, throws inside
                // the block and gives None.
                return PlaneType.None;
            }
        }

        /// <summary>
        /// Reads the dataset only, not the header. Returns an empty string when the element is
        /// absent, and otherwise its values as decoded by DcmEncoding.GetString.
        /// </summary>
        public string GetSpecificCharacterSet()
        {
            string ret = string.Empty;

            DataElement element = Elements[DcmEncoding.TagGroup,DcmEncoding.TagElement];

            if (element != null)
            {
                ret = DcmEncoding.GetString(element.Values);
            }
            

            return ret;
        }

        /// <summary>
        /// Turns the character set string into encoders; an absent element passes an empty string.
        /// </summary>
        public DcmEncoding[] GetSpecificEncoder()
        {
            return DcmEncoding.GetEncoders(GetSpecificCharacterSet());
        }

        /// <summary>
        /// Yields header elements first, then dataset elements, so both foreach over a DcmFile and
        /// GetElements see the header group before the rest.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
              if (this.FileMetaInfomation != null)
              {
                  foreach (DataElement e in this.FileMetaInfomation)
                  {
                      yield return e;
                  }
              }
              if (this.Elements != null)
              {
                  foreach (DataElement e in this.Elements)
                  {
                      yield return e;
                  }
              }
        }

        /// <summary>
        /// An absent or empty element and any exception during conversion all give defValue.
        /// </summary>
        public string GetStringValue(ushort group, ushort element, string defValue = null)
        {
            try
            {
                DataElement e = HaveValue(group, element);
                return e != null ? e.GetString() : defValue;
            }
            catch (Exception e)
            {
                return defValue;
            }
        }

        /// <summary>
        /// Follows the same pattern as GetStringValue, with a nullable date result.
        /// </summary>
        public DateTime? GetDateTimeValue(ushort group, ushort element,DateTime? defValue = null)
        {
            try 
            {
                DataElement e = HaveValue(group, element);
                return e != null ? e.GetDateTime() : defValue;
            }
            catch (Exception e)
            {
                return defValue;
            }
            
        }

        /// <summary>
        /// Unlike the other two getters the default is required, because a double result cannot be
        /// null.
        /// </summary>
        public double GetDecimalValue(ushort group, ushort element,double defValue)
        {
            try
            {
                DataElement e = HaveValue(group, element);
                return e != null ? e.GetDouble() : defValue;
            }
            catch(Exception e)
            {
                return defValue;
            }
        }

        /// <summary>
        /// A header that fails format parsing is treated as absent: the stream is rewound to the
        /// start and a blank header is used, so the whole file is read as dataset elements with
        /// that header's transfer syntax. Other failures propagate, wrapped as DcmException when
        /// needed.
        /// </summary>
        private FileMetaInfo LoadHeader(Stream input)
        {
            try
            {
                return new FileMetaInfo(input);
            }
            catch (DcmDataFormatException dex)
            {
                input.Position = 0;
                return new FileMetaInfo();
                
            }
            catch (DcmException dex)
            {
                throw dex;
            }
            catch (Exception e)
            {
                throw new DcmException(ErrorCode.GeneralException, e);
            }
        }


        /// <summary>
        /// Several names share each value (Unknown and null_plane both equal None, for example), so
        /// comparisons work with any alias, but ToString on such a value may return any of its
        /// names.
        /// </summary>
        public enum PlaneType
        {
            None,
            Axial,
            Coronal,
            Sagittal,
            Unknown = None,
            null_plane = None,
            axial = Axial,
            coronal = Coronal,
            sagittal = Sagittal,
            Saggital = Sagittal,
        };

        
    }


}
