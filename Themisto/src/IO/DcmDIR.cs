/*
 * Reads a DICOMDIR file and rebuilds its directory records as a tree of DirItem objects. Load
 * opens the file through DcmFile. ParseTree then indexes every item of the record sequence
 * (0004,1220) by its byte offset and follows the offset links stored in each record: (0004,1400)
 * to the next record on the same level, and (0004,1420) to the first record of the level below.
 * GetItems walks the finished tree to collect records of one type, which DirItem derives from the
 * record type text in (0004,1430).
 */
using System.Collections.Generic;
using System.IO;
using Themisto.Data;
using Themisto.Common;
using Themisto.Network;

namespace Themisto.IO
{
    public class DcmDIR
    {
        /// <summary>
        /// Exact, case-sensitive name compared by IsDICOMDIR.
        /// </summary>
        public static string FILE_NAME = "DICOMDIR";

        /// <summary>
        /// Backing file for every accessor; it is null until Load runs, which the null checks in
        /// FileMetaInfomation and Path allow for.
        /// </summary>
        private DcmFile file;

        /// <summary>
        /// Check whether the path is for DICOMDIR file
        /// </summary>
        /// <param name="path">file path</param>
        /// <returns>
        /// true : is DICOMDIR
        /// false : is not DICOMDIR
        /// </returns>
        public static bool IsDICOMDIR(string path)
        {
            // Only the file name part is compared, so any directory works, but names such as
            // dicomdir or DICOMDIR.DAT do not match.
            return (System.IO.Path.GetFileName(path) == FILE_NAME);
        }

        /// <summary>
        /// File meta infomation
        /// </summary>
        public FileMetaInfo FileMetaInfomation
        {
            get
            {
                if (file == null) return null;
                return file.FileMetaInfomation;
            }
        }

        /// <summary>
        /// Top-level records in link order; each one holds its own lower-level children.
        /// </summary>
        public List<DirItem> Children
        {
            get;
            private set;
        }

        public string Path
        {
            get
            {
                if (file == null)
                {
                    return string.Empty;
                }
                return file.Path;
            }
        }
        
        /// <summary>
        /// Creates an empty directory; file stays null until Load is called.
        /// </summary>
        public DcmDIR()
        {
            Children = new List<DirItem>();
        }

        public DcmDIR(string path)
        {
            try
            {
                Children = new List<DirItem>();
                // Children must exist before Load, because ParseTree appends to it.
                Load(path);
            }
            catch (DcmException e)
            {
                // A DcmException passes through; other failures are wrapped as GeneralException.
                throw e;
            }
            catch (System.Exception e)
            {
                throw new DcmException(ErrorCode.GeneralException, e);
            }
        }

        public DataElement this[ushort group, ushort element]
        {
            get
            {
                // Reads from the top-level dataset of the loaded file.
                return file[group, element];
            }
        }

        /// <summary>
        /// Load DICOM dir
        /// </summary>
        /// <param name="path">DICOMDir path</param>
        public void Load(string path)
        {           
            // Children is not cleared here, so records from a second Load on the same object are
            // appended after the first.
            file = new DcmFile(path);
            ParseTree(file);
        }

        public DirItem[] GetItems(eDirectroyRecordType type)
        {
            var items = new List<DirItem>();
            // Without the record sequence there is nothing to search, and an empty array is
            // returned.
            var root = file[0x0004, 0x1220];
            if (root == null)
            {
                return items.ToArray();
            }

            // Each top-level record starts a depth-first walk, so results come in tree pre-order,
            // each parent before its children.
            foreach (var child in Children)
            {
                GetItems(type, child, items);
            }
            return items.ToArray();
        }

        /// <summary>
        /// Recursive
        /// </summary>
        private void GetItems(eDirectroyRecordType type, DirItem src, List<DirItem> lst)
        {
            // A match is added and its subtree is still searched, so nested records of the same
            // type are found too.
            if (src.RecordType == type)
            {
                lst.Add(src);
            }
            foreach (var item in src.Children)
            {
                GetItems(type, item, lst);
            }
        }



        private void ParseTree(DcmFile file)
        {
            // The record sequence must exist and have VR SQ; either failure throws.
            var root = file[0x0004, 0x1220];
            if (root == null)
            {
                throw new DcmDataFormatException(ErrorCode.InvalidData, "can not find root tag");
            }
            if (root.Vr != VR.SQ)
            {
                throw new DcmDataFormatException(ErrorCode.InvalidData, "root tag VR is not SQ");
            }

            // Items are indexed by TagOffset, so an offset link read from a record resolves
            // directly to the item it points at.
            var itemsDic = new Dictionary<long, SequenceItem>();
            foreach (var item in root.Sequence)
            {
                itemsDic[item.TagOffset] = item;
            }

            // The first item of the sequence starts the top-level chain. If it links to offset
            // 1500, the item whose TagOffset is 1500 follows it, and so on until a link of 0.
            LoadNextItem(root.Sequence[0], Children, itemsDic);

            foreach (var item in Children)
            {
                // A lower-level offset of 0 means the record has no children; an offset with no
                // matching item is skipped rather than treated as an error.
                uint offset = item[0x0004, 0x1420].GetUInt();
                if (offset == 0)
                {
                    continue;
                }

                if (!itemsDic.ContainsKey(offset))
                {
                    continue;
                }
                LoadLowerItem(itemsDic[offset], item.Children, itemsDic);
            }
        }


        private void LoadNextItem(SequenceItem src, List<DcmDIR.DirItem> items, Dictionary<long, SequenceItem> ItemsDic)
        {
            // The record is added before its next link is followed, so the list keeps chain order.
            items.Add(new DcmDIR.DirItem(src));

            var ele = src[0x0004, 0x1400];
            uint ofs = ele.GetUInt();

            // Offset 0 ends the chain on this level; an offset not found in the index also ends it
            // silently.
            if (ofs == 0)
            {
                return;
            }

            if (!ItemsDic.ContainsKey(ofs))
            {
                return;
            }

            // Recursion moves on to the next sibling, one call per record on the level.
            LoadNextItem(ItemsDic[ofs], items, ItemsDic);
        }

        private void LoadLowerItem(SequenceItem src, List<DirItem> children, Dictionary<long, SequenceItem> ItemsDic)
        {
            // First the whole chain of the lower level is built into children, then each of those
            // records gets its own lower level, so the depth of the tree follows the depth of the
            // links.
            LoadNextItem(src, children, ItemsDic);

            foreach (var item in children)
            {
                uint offset = item[0x0004, 0x1420].GetUInt();
                if (offset == 0)
                {
                    continue;
                }

                if (!ItemsDic.ContainsKey(offset))
                {
                    continue;
                }
                LoadLowerItem(ItemsDic[offset], item.Children , ItemsDic);
            }
        }
        #region INTERNAL_CLASS

        /// <summary>
        /// Record types as matched by GetRecordType; UNKNOWN covers a missing or unmatched record
        /// type text.
        /// </summary>
        public enum eDirectroyRecordType : int
        {
	        CURVE = 0,
	        FIDUCIAL = 1,
	        IMAGE = 2,
	        INTERPRETATION = 3,
	        KEY_OBJECT_DOC = 4,
	        MODALITY_LUT = 5,
	        MRDR = 6,
	        OVERLAY = 7,
	        PATIENT = 8,
	        PRESENTATION = 9,
	        PRIVATE = 10,
	        RAW_DATA = 11,
	        REGISTRATION = 12,
	        RESULTS = 13,
	        RT_DOSE = 14,
	        RT_PLAN = 15,
	        RT_STRUCTURE_SET = 16,
	        RT_TREAT_RECORD = 17,
	        SERIES = 18,
	        SPECTROSCOPY = 19,
	        SR_DOCUMENT = 20,
	        STORED_PRINT = 21,
	        STUDY = 22,
	        STUDY_COMPONENT = 23,
	        TOPIC = 24,
	        VISIT = 25,
	        VOI_LUT = 26,
	        WAVEFORM = 27,
	        UNKNOWN = 28
        }

        /// <summary>
        /// Tree node around one directory record item; Children is filled while the tree is built.
        /// </summary>
        public class DirItem : IEnumerable<DirItem>
        {
            /// <summary>
            /// Record item that this node wraps; all element reads go through it.
            /// </summary>
            SequenceItem Sequence;

            /// <summary>
            /// Direct lower-level records, filled by LoadLowerItem.
            /// </summary>
            public List<DirItem> Children
            {
                get;
                set;
            }

            public eDirectroyRecordType RecordType
            {
                get
                {
                    // Read fresh from (0004,1430) on every access.
                    return GetRecordType(Sequence[0x0004, 0x1430]);
                }
            }

            public DataElement this[ushort group, ushort element]
            {
                get
                {
                    if (Sequence == null) return null;
                    return Sequence[group, element];
                }
            }

            public DirItem(SequenceItem sq)
            {
                Children = new List<DirItem>();
                Sequence = sq;
            }

            public override string ToString()
            {
                string recordType = string.Empty;
                var ele = Sequence[0x0004, 0x1430];
                if (ele != null)
                {
                    // The raw record type text is shown untrimmed, or empty when the element is
                    // missing.
                    recordType = ele.GetString();
                }
                return string.Format("DirItem : {0}", recordType);
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            // For foreach use
            public IEnumerator<DirItem> GetEnumerator()
            {
                // Enumerates only direct children; DcmDIR.GetItems does a full-depth search.
                foreach (var item in Children)
                {
                    yield return item;
                }
            }
            #region PRIVATE_METHOD

            private static eDirectroyRecordType GetRecordType(DataElement elemet)
            {
                // A missing element maps to UNKNOWN.
                if (elemet == null) return eDirectroyRecordType.UNKNOWN;

                // Padding is trimmed and the text is compared with each enum name, so single-word
                // types such as IMAGE match directly.
                string str = elemet.GetString().Trim();
                foreach (eDirectroyRecordType e in System.Enum.GetValues(typeof(eDirectroyRecordType)))
                {
                    if (e.ToString() == str)
                    {
                        return e;
                    }
                }

                // Multi-word types are spelled with spaces in the file, e.g. RT DOSE, while enum
                // names use underscores; this table maps those spellings, and anything else falls
                // through to UNKNOWN.
                var list = new KeyValuePair<eDirectroyRecordType, string>[]
                {
                    new KeyValuePair<eDirectroyRecordType, string>(eDirectroyRecordType.KEY_OBJECT_DOC, "KEY OBJECT DOC"),
                    new KeyValuePair<eDirectroyRecordType, string>(eDirectroyRecordType.MODALITY_LUT, "MODALITY LUT"),
                    new KeyValuePair<eDirectroyRecordType, string>(eDirectroyRecordType.RT_DOSE, "RT DOSE"),
                    new KeyValuePair<eDirectroyRecordType, string>(eDirectroyRecordType.RT_PLAN, "RT PLAN"),
                    new KeyValuePair<eDirectroyRecordType, string>(eDirectroyRecordType.RT_STRUCTURE_SET, "RT STRUCTURE SET"),
                    new KeyValuePair<eDirectroyRecordType, string>(eDirectroyRecordType.RT_TREAT_RECORD, "RT TREAT RECORD"),
                    new KeyValuePair<eDirectroyRecordType, string>(eDirectroyRecordType.SR_DOCUMENT, "SR DOCUMENT"),
                    new KeyValuePair<eDirectroyRecordType, string>(eDirectroyRecordType.STORED_PRINT, "STORED PRINT"),
                    new KeyValuePair<eDirectroyRecordType, string>(eDirectroyRecordType.STUDY_COMPONENT, "STUDY COMPONENT"),
                    new KeyValuePair<eDirectroyRecordType, string>(eDirectroyRecordType.VOI_LUT, "VOI LUT"),
                };

                foreach (var item in list)
                {
                    if (item.Value == str)
                    {
                        return item.Key;
                    }
                }

                return eDirectroyRecordType.UNKNOWN;
            }

            #endregion
        }
	
        #endregion


    }
}
