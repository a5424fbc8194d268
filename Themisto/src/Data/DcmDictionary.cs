/*
 * Holds a process-wide table of DICOM tag definitions keyed by group and then element, filled from
 * comma-separated lines in an embedded resource and optionally from an external file. Each line is
 * parsed by Tag(string) and stored through AddTags and AddTag. Tags whose group is written with xx
 * are also stored in a second table, so Find can answer for nearby groups of the same family.
 * Instance creates and loads the shared object once under a lock, and Load, Find, the indexer and
 * Save all work on that shared state. Tag.ToString writes the same line format that Tag(string)
 * reads, so saved files can be loaded back.
 */
using System;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Themisto.Common;

namespace Themisto.Data
{
    public partial class DcmDictionary : IEnumerable<DcmDictionary.Tag>
    {
        #region MEMBER_VARIABLE

        /// <summary>
        /// tag A Unknown Length Data
        /// </summary>
        public static readonly int UndefinedLength = -1;
        /// <summary>
        /// Group Length Element
        /// </summary>
        public static readonly ushort GroupLengthElement = 0x0000;
        /// <summary>
        /// Group for Command
        /// </summary>
        public static readonly byte CmdGroup = 0x00;
        /// <summary>
        /// Command elements (group 0000)
        /// </summary>
        public static readonly ushort AffectedSOPClassUIDElement = 0x0002;
        /// <summary>
        /// Element numbers of command fields, meant to be paired with group CmdGroup.
        /// </summary>
        public static readonly ushort CommandFieldElement = 0x0100;
        public static readonly ushort MessageIDElement = 0x0110;
        public static readonly ushort MessageIDResElement = 0x0120;
        public static readonly ushort PriorityElement = 0x0700;
        public static readonly ushort DataTypeElement = 0x0800;
        public static readonly ushort StatusElement = 0x0900;
        public static readonly ushort AffectedSOPInstanceUIDElement = 0x1000;
        /// <summary>
        /// Name of the built-in dictionary resource
        /// </summary>
        private static readonly string DefaultDictionaryResource = "Themisto.Data.DefaultDictionary.txt";

        /// <summary>
        /// Accepted date patterns, from the full date down to year-only and year-month forms; the
        /// arrays are public and not readonly, so callers can replace them.
        /// </summary>
        public static string[] DateFormats = { "yyyyMMdd", "yyyy.MM.dd", "yyyy/MM/dd", "yyyy", "yyyyMM", "yyyy.MM" };
        /// <summary>
        /// Date-time patterns run from six fractional digits with an offset down to no fraction,
        /// longest fraction first.
        /// </summary>
        public static string[] DateTimeFormats = { "yyyyMMddHHmmss.ffffffzzzz", "yyyyMMddHHmmss.ffffff", "yyyyMMddHHmmss.fffff", "yyyyMMddHHmmss.ffff", "yyyyMMddHHmmss.fff", "yyyyMMddHHmmss.ff", "yyyyMMddHHmmss.f", "yyyyMMddHHmmss" };
        /// <summary>
        /// Time patterns cover compact forms (HHmmss, HHmm, HH) and colon-separated forms, each
        /// with one to six fractional digits or none.
        /// </summary>
        public static string[] TimeFormats = { "HHmmss.ffffff", "HHmmss.fffff", "HHmmss.ffff", "HHmmss.fff", "HHmmss.ff", "HHmmss.f", "HHmmss", "HHmm", "HH", "HH:mm:ss.ffffff", "HH:mm:ss.fffff", "HH:mm:ss.ffff", "HH:mm:ss.fff", "HH:mm:ss.ff", "HH:mm:ss.f", "HH:mm:ss", "HH:mm"};
        #endregion
        #region INTERNAL_CLASS

        /// <summary>
        /// One dictionary entry: group and element number, allowed VRs, value multiplicity,
        /// description, and retired and repeating flags; every field is readonly and is set only by
        /// the constructors.
        /// </summary>
        public class Tag
        {
            #region MEMBER VARIABLE

            /// <summary>
            /// Group Number
            /// </summary>
            public readonly ushort Group;
            /// <summary>
            /// Element Number
            /// </summary>
            public readonly ushort Element;
            /// <summary>
            /// VR
            /// </summary>
            public readonly VR[] Vr;
            /// <summary>
            /// Value Multipcity
            /// </summary>
            public readonly VM Vm;
            /// <summary>
            /// Description
            /// </summary>
            public readonly string Description;
            /// <summary>
            /// Retired
            /// </summary>
            public readonly bool Retired;
            /// <summary>
            /// Repeating
            /// </summary>
            public readonly bool Repeating;
            #endregion
            #region CONSTRUCTOR
            /// <summary>
            /// Only the number pair is set; Vr, Vm and Description stay null and Retired stays
            /// false.
            /// </summary>
            public Tag(ushort group, ushort element)
            {
                Group = group;
                Element = element;

                Repeating = false;
            }

            /// <summary>
            /// Single-VR form, used for synthesized entries such as the group-length tag; the VM
            /// text is handed to the VM constructor.
            /// </summary>
            public Tag(ushort group, ushort element, VR vr, string vm, string desc)
            {
                Group = group;
                Element = element;
                Vr = new List<VR>() { vr }.ToArray();
                Description = desc;
                Vm = new VM(vm);

                Retired = false;
                Repeating = false;
            }

            /// <summary>
            /// Full form, used by FindFromRepeatingGroup to copy a repeating entry under a concrete
            /// group number; the VR array and VM object are assigned, not cloned.
            /// </summary>
            public Tag(ushort group, ushort element, VR[] vrs, VM vm, string desc, bool bRetired, bool bRepeating)
            {
                Group = group;
                Element = element;
                Vr = vrs;
                Description = desc;
                Vm = vm;
                Retired = bRetired;
                Repeating = bRepeating;
            }

            /// <summary>
            /// Parses one dictionary line of six comma-separated fields: group, element,
            /// description, VR, VM, retired. A description that contains a comma changes the count,
            /// and the line is rejected.
            /// </summary>
            public Tag(string line)
            {
                try
                {
                    var tokens = line.Split(',');
                    // Exactly six fields are required, so an empty line (one field) or a line with
                    // an extra comma raises InvalidData.
                    if (tokens.Count() != 6)
                    {
                        throw new DcmException(ErrorCode.InvalidData, "Invalid tag line");
                    }

                    Repeating = false;
                    // Group and element are plain hex without a 0x prefix, because
                    // AllowHexSpecifier accepts only hex digits.
                    if (!ushort.TryParse(tokens[0], System.Globalization.NumberStyles.AllowHexSpecifier, NumberFormatInfo.CurrentInfo, out Group))
                    {
                        // A group such as 60xx fails hex parsing; if it matches the xx pattern, xx
                        // becomes 00, so 60xx is stored as 0x6000 and marked Repeating.
                        if (Regex.IsMatch(tokens[0], "^*xx"))
                        {
                            tokens[0] = tokens[0].Replace("xx", "00");
                            Group = ushort.Parse(tokens[0], System.Globalization.NumberStyles.AllowHexSpecifier);
                            Repeating = true;
                        }
                        else
                        {
                            throw new FormatException();
                        }
                    }
                    if (!ushort.TryParse(tokens[1], System.Globalization.NumberStyles.AllowHexSpecifier, NumberFormatInfo.CurrentInfo, out Element))
                    {
                        throw new FormatException();
                    }
                    Description = tokens[2];
                    Vr = VR.Parse(tokens[3]);
                    Vm = VM.Parse(tokens[4]);
                    // Any non-empty sixth field marks the tag retired; ToString writes RET there.
                    Retired = (tokens[5].Length == 0) ? false : true;
                }
                catch (DcmException e)
                {
                    // Format errors already raised as DcmException pass through unchanged;
                    // anything else, such as a bad VR or VM token, is wrapped as GeneralException
                    // below.
                    throw e;
                }
                catch (Exception e)
                {
                    throw new DcmException(ErrorCode.GeneralException, e);
                }
            }
            #endregion
            #region PUBLIC_METHOD
            public override string ToString()
            {
                string tag = null;
                if (Repeating)
                {
                    // A repeating group is written back with its low byte as xx: 0x6000 gives
                    // 60xx, the same text that Tag(string) turns into 0x6000.
                    string tmp = string.Format("{0}{1}", Group.ToString("X4").Substring(0,2), "xx");
                    tag = string.Format("{0},{1}", tmp, Element.ToString("X4"));
                }
                else
                {
                    tag = string.Format("{0},{1}", Group.ToString("X4"), Element.ToString("X4"));
                }

                string vrs = string.Empty;
                foreach (var vr in Vr)
                {
                    vrs += vr.ToString();
                    vrs += "/";
                }
                // VR texts are joined with slashes, and the slash left after the last one is
                // removed here.
                vrs = vrs.Remove(vrs.Length - 1);

                string retired = (Retired) ? "RET" : string.Empty;
                // Fields are emitted in the order Tag(string) reads them; the tag part itself
                // contains one comma, which gives six fields in all.
                return string.Format("{0},{1},{2},{3},{4}", tag, Description, vrs, Vm, retired);
            }
            #endregion
        }

        #endregion
        #region STATIC_MEMBER_VARIANLE

        /// <summary>
        /// Shared instance, created lazily by Instance(); instanceLock guards its creation.
        /// </summary>
        private static DcmDictionary instance = null;
        private static readonly object instanceLock = new object();
        #endregion
        #region MEMBER_VARIABLE

        /// <summary>
        /// Main table mapping group number to element number to Tag. Repeating tags are stored here
        /// too, under their base group (xx read as 00).
        /// </summary>
        private Dictionary<ushort, Dictionary<ushort, Tag>> dictionay = new Dictionary<ushort, Dictionary<ushort, Tag>>();
        /// <summary>
        /// Second table holding only repeating tags, keyed by base group; FindFromRepeatingGroup
        /// consults it when a group is absent from the main table.
        /// </summary>
        private Dictionary<ushort, Dictionary<ushort, Tag>> repeatigGroupTag = new Dictionary<ushort, Dictionary<ushort, Tag>>();
        #endregion
        #region CONSTRUCTOR

        /// <summary>
        /// Private; this class creates instances only in Instance() and SaveDefaultDictionary.
        /// </summary>
        private DcmDictionary()
        {
        }
        #endregion
        #region PUBLIC_METHOD
        /// <summary>
        /// // For foreach use
        /// </summary>
        /// <returns>enumerator</returns>
        public IEnumerator<Tag> GetEnumerator()
        {
            List<Tag> tags = new List<Tag>();

            // Walks only the main table, group by group, so each repeating tag appears once under
            // its base group and synthesized group-length tags never appear.
            foreach (var group in dictionay)
            {
                foreach (var number in group.Value)
                {
                    yield return number.Value;
                }
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Load the built-in dictionary into this instance
        /// </summary>
        public void LoadDefault()
        {
            var lines = new List<string>();
            // Reads the embedded text resource line by line; all lines are collected and the
            // stream is closed before parsing starts.
            using (var stream = typeof(DcmDictionary).Assembly.GetManifestResourceStream(DefaultDictionaryResource))
            using (var reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    lines.Add(line);
                }
            }
            // Calling this more than once adds nothing new, because AddTag keeps the first entry
            // for each group and element.
            AddTags(lines.ToArray());
        }

        /// <summary>
        /// Add the tag to the dictionary
        /// </summary>
        /// <param name="tags">contatin dictionary data</param>
        private void AddTags(string[] tags)
        {
            Tag tag;
            // Lines are added in order. The first line that fails stops the loop, and tags from
            // earlier lines stay in the tables.
            foreach (var line in tags)
            {
                try
                {
                    tag = new Tag(line);
                    AddTag(tag, dictionay);
                    // A repeating tag goes into both tables: the main one for direct lookups of
                    // its base group, and the second one for the range lookup.
                    if (tag.Repeating)
                    {
                        AddTag(tag, repeatigGroupTag);
                    }
                }
                catch (DcmException e)
                {
                    throw e;
                }
                catch (Exception e)
                {
                    // Non-Dcm exceptions are wrapped as a data format error; a DcmException from
                    // Tag(string) passes through.
                    throw new DcmDataFormatException(e);
                }
            }
        }

        /// <summary>
        /// Add a tag
        /// </summary>
        private void AddTag(Tag tag, Dictionary<ushort, Dictionary<ushort, Tag>> dic)
        {
            Dictionary<ushort, Tag> grp;
            if (!dic.ContainsKey(tag.Group))
            {
                // The first tag of a new group creates that group's inner table.
                grp = new Dictionary<ushort,Tag>();
                grp.Add(tag.Element, tag);
                dic.Add(tag.Group, grp);
            }
            else
            {
                grp = dic[tag.Group];
                // An existing group and element entry is kept and the new tag is silently dropped,
                // so earlier loads win over later ones; an external file cannot replace a built-in
                // entry.
                if (!grp.ContainsKey(tag.Element))
                {
                    grp.Add(tag.Element, tag);
                }
            }
        }

        /// <summary>
        /// Get the tag list of the group
        /// </summary>
        /// <param name="group">group number</param>
        public List<Tag> GetTagList(ushort group)
        {
            // An unknown group gives an empty list rather than null; groups inside a repeating
            // range, other than the base group, are not expanded here.
            if(!dictionay.ContainsKey(group))
            {
                return new List<Tag>();
            }
            var l = dictionay[group];

            var lst = new List<Tag>();
            foreach (var g in l)
            {
                lst.Add(g.Value);
            }
            return lst;
        }

        /// <summary>
        /// Get defined Group List
        /// </summary>
        public List<ushort> GetGroupList()
        {
            // Lists only groups present in the main table, including the base groups of repeating
            // families.
            var lst = new List<ushort>();
            foreach (var group in dictionay)
            {
                lst.Add(group.Key);
            }
            return lst;
        }

        /// <summary>
        /// Search the tag with its id
        /// </summary>
        /// <param name="group">Group number</param>
        /// <param name="element">Element number</param>
        /// <returns>Hit -> Tag, Not hit -> null</returns>
        public Tag Find(ushort group, ushort element)
        {
            try
            {
                // Odd groups are private and are never looked up. Only element 0x0000 gets a
                // synthesized group-length tag, so (0009,0000) returns a new UL tag and
                // (0009,0010) returns null.
                if (IsPrivateTag(group))
                {
                    if (IsGroupLengthTag(element))
                    {
                        return GetGroupLengthTag(group);
                    }
                    else
                    {
                        return null;
                    }
                }
                // A group absent from the main table may belong to a repeating family, e.g. 0x6002
                // with base 0x6000.
                if (!dictionay.ContainsKey(group))
                {
                    return FindFromRepeatingGroup(group, element);
                }
                var grp = dictionay[group];
                if (grp.ContainsKey(element))
                {
                    return grp[element];
                }
                else
                {
                    // Element 0x0000 of a known group is answered with a fresh group-length tag
                    // even when the table lacks it; any other missing element gives null.
                    Tag tag = null;
                    if (IsGroupLengthTag(element))
                    {
                        tag = GetGroupLengthTag(group);
                    }
                    return tag;
                }
            }
            catch (Exception)
            {
                // Any exception, including an element missing from a repeating family, becomes
                // null, so callers only have to test for null.
                return null;
            }
        }


        /// <summary>
        /// Group Length Tag
        /// </summary>
        public Tag GetGroupLengthTag(ushort group)
        {
            // Built on every call, so each caller gets a distinct object with VR UL and VM 1.
            return new Tag(group, GroupLengthElement, VR.UL, "1", "GroupLength");
        }


        /// <summary>
        /// Indexer form of Find; it returns null when nothing matches.
        /// </summary>
        public Tag this[ushort group, ushort element]
        {
            get { return Find(group, element); }
        }
        #region PRIVATE

        /// <summary>
        /// Search the tag in the repeating groups and
        /// return a copy of it with the requested group number
        /// </summary>
        private Tag FindFromRepeatingGroup(ushort group, ushort element)
        {
            Tag tag = null;
            foreach (var item in repeatigGroupTag)
            {
                var index = item.Key;
                // A family covers its base group plus 0x1E, so base 0x6000 answers 0x6000 through
                // 0x601E. Find has already rejected odd groups, so only even ones reach this
                // point.
                if (group >= index && group <= index + 0x1E)
                {
                    // The indexer throws when the family lacks the element, and Find turns that
                    // into null. The first family whose range fits ends the search.
                    var t = item.Value[element];
                    // The copy carries the requested group, so the caller sees e.g. group 0x6002
                    // rather than the base group; Repeating stays true.
                    tag = new Tag(group, t.Element, t.Vr, t.Vm, t.Description, t.Retired, t.Repeating);
                    break;
                }
            }
            return tag;
        }
        #endregion
        #endregion
        #region STATIC_METHOD

        /// <summary>
        /// Load default Dictionary
        /// </summary>
        /// <exception cref="Themisto.Common.DcmException">Dictionary file load error.</exception>
        public static void Load()
        {
            // Instance() already loads the default on first use, so this second LoadDefault adds
            // nothing, because duplicates are ignored.
            Instance().LoadDefault();
        }

        /// <summary>
        /// Load external dic is load path is filled. 
        /// In that case it adds extra to default dic.
        /// </summary>
        /// <param name="path">External dic file location</param>
        public static void Load(string path)
        {
            try
            {
                // Default tags go in first, so for any group and element defined in both sources,
                // the built-in entry is the one kept.
                Instance().LoadDefault();

                // A null or empty path loads only the default dictionary.
                if (!string.IsNullOrEmpty(path))
                {
                    Instance().LoadFromFile(path);
                }
            }
            catch (DcmException e)
            {
                // A DcmException from LoadFromFile (FileOpen or FileFormat) passes through;
                // anything else is wrapped as GeneralException.
                throw e;
            }
            catch (Exception e)
            {
                throw new DcmException(ErrorCode.GeneralException, e);
            }
        }

        /// <summary>
        /// Get the instance of the DcmDictionay
        /// </summary>
        public static DcmDictionary Instance()
        {
            // The lock covers both creation and the default load, so a concurrent first caller
            // waits until the tables are filled instead of seeing an empty instance.
            lock (instanceLock)
            {
                if (instance == null)
                {
                    instance = new DcmDictionary();
                    instance.LoadDefault(); // usable before Load() is called
                }
                return instance;
            }
        }

        /// <summary>
        /// Save current dictionary to the file path.
        /// </summary>
        /// <param name="path">file name.</param>
        public void Save(string path)
        {
            // Writes every tag of the main table through Tag.ToString, one per line, in the format
            // Tag(string) reads back; an existing file at path is overwritten.
            using (var fs = new System.IO.StreamWriter(path))
            {
                foreach (var item in this)
                {
                    fs.WriteLine(item.ToString());
                }
            }
        }

        /// <summary>
        /// Save DICOM default Dictionary.
        /// </summary>
        /// <param name="path">file name.</param>
        public static void SaveDefaultDictionary(string path)
        {
            using (var fs = new System.IO.StreamWriter(path))
            {
                // Uses a fresh instance instead of the shared one, so tags added from external
                // files are left out and only the embedded resource is written.
                var dic = new DcmDictionary();
                dic.LoadDefault();
                foreach (var item in dic)
                {
                    fs.WriteLine(item.ToString());
                }
            }
        }

        /// <summary>
        /// Group Number range
        /// </summary>
        public enum eGroups : int
        {
            /// <summary>
            /// Numbers of common groups; the enum is int-based, so a cast is needed to compare a
            /// value with a ushort group field.
            /// </summary>
            Meta = 0x0002,
            Directory = 0x0004,
            Study = 0x0008,
            Patient = 0x0010,
            Image = 0x0028,
        }

        /// <summary>
        /// Clear the dictionary
        /// </summary>
        private void Clear()
        {
            // Empties only the main table; the repeating table keeps its entries, so Find can
            // still answer groups in a repeating range afterwards.
            dictionay.Clear();
        }

        /// <summary>
        /// Tag is pixcel data?
        /// </summary>
        /// <param name="group">group number</param>
        /// <param name="element">element mumber</param>
        public static bool IsPixcelDataElement(ushort group, ushort element)
        {
            // Only (7FE0,0010) counts; every other group or element returns false.
            return (group == 0x7fe0 && element == 0x0010) ? true : false;
        }

        /// <summary>
        /// Tag is private...?
        /// </summary>
        /// <param name="group">group number</param>
        public static bool IsPrivateTag(ushort group)
        {
            // Odd group numbers are private, e.g. 0x0009 is private and 0x0008 is not.
            return (group % 2 == 0) ? false : true;
        }

        /// <summary>
        /// Is Length Tag?
        /// </summary>
        /// <param name="element">element number</param>
        public static bool IsGroupLengthTag(ushort element)
        {
            // Element 0x0000 is treated as the group-length element in every group.
            return (element == 0x0000) ? true : false;
        }

        /// <summary>
        /// Load dictionary data according to the file
        /// </summary>
        /// <param name="path">Dictionary face</param>
        internal void LoadFromFile(string path)
        {
            string line = null;
            var tmp = new List<string>();
            try
            {
                // The whole file is read before parsing, so a read failure leaves the tables
                // unchanged.
                using (var reader = new StreamReader(path))
                {
                    while ((line = reader.ReadLine()) != null)
                    {
                        tmp.Add(line);
                    }
                }
            }
            catch (Exception e)
            {
                // Any read failure, such as a missing file, becomes FileOpen.
                throw new DcmException(ErrorCode.FileOpen, "Dictionary file open error", e);
            }
            try
            {
                AddTags(tmp.ToArray());
            }
            catch (Exception e)
            {
                // Any parse failure, including a DcmException from Tag(string), is rewrapped as
                // FileFormat; lines before the bad one remain loaded.
                throw new DcmException(ErrorCode.FileFormat, "Dictionary file format error", e);
            }
        }
        #endregion
    }
}
