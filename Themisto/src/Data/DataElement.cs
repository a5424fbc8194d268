/*
 * Reads, holds, converts and writes one DICOM data element. GetElement reads the tag, VR and
 * length in the byte order of the transfer syntax, then does one of three things: reads a sequence
 * through ReadSequence, which calls GetElement again for each nested element; collects
 * encapsulated fragments through ReadFragments; or reads the value bytes and swaps them into this
 * machine's order. The constructors and GetElement fill VR, VM and description through SetTag, and
 * SetValue keeps Size at the value length rounded up to even. Write and GetElementLength size the
 * value through GetValueLength and swap it back with FromLocalEndian, while the typed getters all
 * go through GetDoubleArray.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Themisto.Common;
using Themisto.IO;

namespace Themisto.Data
{
    /// <summary>
    /// Data element: tag, VR, VM and value.
    /// Binary values are held in the byte order of this machine; Write converts them to the
    /// byte order of the transfer syntax.
    /// </summary>
    public class DataElement
    {
        #region MEMBER_VARIABLE

        /// <summary>
        /// Tag (FFFE,E000) that starts each sequence item and each fragment of encapsulated pixel
        /// data.
        /// </summary>
        private static readonly ushort ItemGroup = 0xFFFE;
        private static readonly ushort ItemElement = 0xE000;
        /// <summary>
        /// Printed in place of a value too long to list.
        /// </summary>
        private static readonly string BinaryText = "#### Binary ####";

        /// <summary>
        /// Never null: it starts empty and SetValue turns a null value into an empty array, so
        /// length and HasValue checks need no null test.
        /// </summary>
        private byte[] values = new byte[0];

        /// <summary>
        /// Group number
        /// </summary>
        public ushort Group { get; private set; }

        /// <summary>
        /// Element number
        /// </summary>
        public ushort Element { get; private set; }

        /// <summary>
        /// VR
        /// </summary>
        public VR Vr { get; private set; }

        /// <summary>
        /// VM (from the dictionary)
        /// </summary>
        public VM Vm { get; private set; }

        /// <summary>
        /// Description (from the dictionary)
        /// </summary>
        public string Description { get; private set; }

        /// <summary>
        /// Value length in bytes (DcmDictionary.UndefinedLength for a sequence of undefined length)
        /// </summary>
        public int Size { get; private set; }

        /// <summary>
        /// Items of a sequence, or the fragments of encapsulated pixel data; null otherwise
        /// </summary>
        public List<SequenceItem> Sequence { get; private set; }

        /// <summary>
        /// Specific Character Set (0008,0005) that decodes the text
        /// </summary>
        public string Charcterset { get; set; }

        /// <summary>
        /// Raw value bytes (binary values in the byte order of this machine)
        /// </summary>
        public byte[] Values
        {
            // Returns the held array itself, so changes made through it change the element without
            // updating Size.
            get { return values; }
        }

        /// <summary>
        /// The element has a value
        /// </summary>
        public bool HasValue
        {
            get
            {
                // A sequence counts as having a value only when it has items, whatever its value
                // bytes.
                if (Sequence != null)
                {
                    return Sequence.Count != 0;
                }
                return values.Length != 0;
            }
        }

        /// <summary>
        /// Private tag?
        /// </summary>
        public bool IsPrivateTag
        {
            // Decided by the group number alone.
            get { return DcmDictionary.IsPrivateTag(Group); }
        }

        /// <summary>
        /// DA, DT or TM?
        /// </summary>
        public bool IsDateTime
        {
            get { return Vr == VR.DA || Vr == VR.DT || Vr == VR.TM; }
        }
        #endregion

        #region CONSTRUCTOR

        /// <summary>
        /// Looks the tag up in the shared dictionary; for an unknown tag SetTag falls back to VR UN
        /// and VM One. Group is set first because that fallback reads IsPrivateTag.
        /// </summary>
        private DataElement(ushort group, ushort element)
        {
            Group = group;
            Element = element;
            var tag = DcmDictionary.Instance().Find(group, element);
            SetTag(tag, null);
        }

        /// <summary>
        /// A null vr keeps the dictionary's VR. The public constructors pass (VR)null because a
        /// bare null would match both this overload and the DcmTransferSyntax one.
        /// </summary>
        private DataElement(ushort group, ushort element, VR vr, byte[] value)
            : this(group, element)
        {
            if (vr != null)
            {
                Vr = vr;
            }
            SetValue(value);
        }

        public DataElement(ushort group, ushort element, DcmTransferSyntax ts, string value)
            : this(group, element)
        {
            // The text is encoded for the dictionary VR: numeric VRs become binary numbers, others
            // become text bytes.
            SetValue(Encode(Vr, value));
        }

        /// <summary>
        /// BitConverter gives the bytes in this machine's order, which is the order values are held
        /// in.
        /// </summary>
        public DataElement(ushort group, ushort element, DcmTransferSyntax ts, ushort value)
            : this(group, element, (VR)null, BitConverter.GetBytes(value))
        {
        }

        public DataElement(ushort group, ushort element, DcmTransferSyntax ts, uint value)
            : this(group, element, (VR)null, BitConverter.GetBytes(value))
        {
        }

        public DataElement(ushort group, ushort element, DcmTransferSyntax ts, byte[] value)
            : this(group, element, (VR)null, value)
        {
        }

        public DataElement(ushort group, ushort element, DcmTransferSyntax ts, DateTime value)
            : this(group, element)
        {
            // The DateTime is formatted for the dictionary VR (date, date-time or time) and stored
            // as text.
            SetValue(Encode(Vr, FormatDateTime(Vr, value)));
        }

        public DataElement(ushort group, ushort element, DcmTransferSyntax ts, DcmRange<DateTime?> value)
            : this(group, element)
        {
            string str = string.Empty;
            // A range with one side missing keeps the dash: only From gives "From-", only To gives
            // "-To". A null range, or one with both sides null, gives an empty value.
            if (value != null && (value.From != null || value.To != null))
            {
                str = string.Format("{0}-{1}",
                    value.From != null ? FormatDateTime(Vr, (DateTime)value.From) : string.Empty,
                    value.To != null ? FormatDateTime(Vr, (DateTime)value.To) : string.Empty);
            }
            SetValue(Encode(Vr, str));
        }

        /// <summary>
        /// An explicit VR and VM win over the dictionary; null for either keeps the dictionary's.
        /// </summary>
        public DataElement(ushort group, ushort element, VR vr, VM vm, DcmTransferSyntax ts, byte[] value)
        {
            Group = group;
            Element = element;
            var tag = DcmDictionary.Instance().Find(group, element);
            SetTag(tag, vr);
            if (vm != null)
            {
                Vm = vm;
            }
            SetValue(value);
        }

        /// <summary>
        /// Built from a tag already looked up, with an empty value and Size 0.
        /// </summary>
        public DataElement(DcmDictionary.Tag tag, VR vr, DcmStream.eEndian endian)
        {
            Group = tag.Group;
            Element = tag.Element;
            SetTag(tag, vr);
            SetValue(new byte[0]);
        }

        public DataElement(DataElement src, DcmTransferSyntax ts)
        {
            Group = src.Group;
            Element = src.Element;
            Vr = src.Vr;
            Vm = src.Vm;
            Description = src.Description;
            Size = src.Size;
            Charcterset = src.Charcterset;
            // The value bytes are cloned and each sequence item is rebuilt through the
            // SequenceItem copy constructor into a new list, so adding or removing items on the
            // copy leaves the source's list unchanged.
            values = (byte[])src.values.Clone();
            if (src.Sequence != null)
            {
                Sequence = new List<SequenceItem>();
                foreach (var item in src.Sequence)
                {
                    Sequence.Add(new SequenceItem(item));
                }
            }
        }
        #endregion

        #region READ

        /// <summary>
        /// Read the next element of the stream
        /// </summary>
        /// <returns>element, or null at the end of the stream</returns>
        /// <exception cref="Themisto.Common.DcmDataFormatException">implausible explicit VR or item structure</exception>
        /// <exception cref="Themisto.Common.DcmException">truncated data (InvalidData)</exception>
        public static DataElement GetElement(Stream input, DcmDictionary dic, DcmTransferSyntax ts)
        {
            // At the exact end of the stream there are no more elements and null is returned.
            // Fewer than 8 bytes left cannot hold even the shortest header (4-byte tag plus 4
            // bytes of VR and length), so that case is an error.
            if (input.Position >= input.Length)
            {
                return null;
            }
            if (input.Length - input.Position < 8)
            {
                throw new DcmException(ErrorCode.InvalidData, string.Format("Unexpected end of stream at {0}", input.Position));
            }
            if (ts == null)
            {
                // A null transfer syntax means DcmTransferSyntax.Default.
                ts = DcmTransferSyntax.Default;
            }
            var endian = ts.Endian;

            ushort group = DcmStream.GetUShort(input, endian);
            ushort element = DcmStream.GetUShort(input, endian);

            // May be null for a tag the dictionary lacks; SetTag then falls back to UN.
            var tag = dic.Find(group, element);
            VR vr = null;
            long length;
            if (ts.Syntax == DcmTransferSyntax.eSyntax.ExplicitVR)
            {
                // In explicit VR, two ASCII letters follow the tag. The error offset, Position -
                // 6, points back at the start of the tag.
                string code = DcmStream.GetString(input, 2);
                vr = VR.Find(code);
                if (vr == null)
                {
                    throw new DcmDataFormatException(ErrorCode.InvalidVrType,
                        string.Format("Invalid VR ({0:X4},{1:X4}) at {2}", group, element, input.Position - 6));
                }
                if (vr.IsLongLength)
                {
                    // Long-length VRs carry two reserved bytes and then a 4-byte length; the
                    // others carry a 2-byte length.
                    DcmStream.GetBytes(input, 2);
                    // The uint cast keeps the length in 0..0xFFFFFFFF, so the undefined-length
                    // marker compares equal to 0xFFFFFFFF below.
                    length = (uint)DcmStream.GetInteger(input, endian, 4);
                }
                else
                {
                    length = (ushort)DcmStream.GetInteger(input, endian, 2);
                }
            }
            else
            {
                // In implicit VR the length field is always 4 bytes and the VR comes from the
                // dictionary.
                length = (uint)DcmStream.GetInteger(input, endian, 4);
            }

            // The tag was already found above, so the parameterless constructor skips a second
            // lookup. An explicit VR read from the stream overrides the dictionary's.
            var ret = new DataElement();
            ret.Group = group;
            ret.Element = element;
            ret.SetTag(tag, vr);

            bool undefined = (length == 0xFFFFFFFF);
            // An SQ, or a UN with undefined length, is read as a sequence. In the UN case its
            // items are read in DcmTransferSyntax.Default, and the element is stored as SQ from
            // then on.
            if (ret.Vr == VR.SQ || (ret.Vr == VR.UN && undefined))
            {
                // UN of undefined length holds a sequence in Implicit VR Little Endian
                var itemSyntax = (ret.Vr == VR.UN) ? DcmTransferSyntax.Default : ts;
                ret.Vr = VR.SQ;
                ret.Size = undefined ? DcmDictionary.UndefinedLength : (int)length;
                // -1 tells ReadSequence to read until the sequence delimiter instead of counting
                // bytes.
                ret.Sequence = ReadSequence(input, dic, itemSyntax, undefined ? -1 : length);
            }
            else if (undefined)
            {
                // encapsulated pixel data
                ret.Size = DcmDictionary.UndefinedLength;
                // Any other undefined-length element is taken as encapsulated pixel data and read
                // as a list of fragments.
                ret.Sequence = ReadFragments(input, endian);
            }
            else
            {
                // The read length is capped at int.MaxValue. Size here is the byte count read,
                // without the rounding to even that SetValue applies.
                byte[] bytes = DcmStream.GetBytes(input, (int)Math.Min(length, int.MaxValue));
                // The bytes are swapped into this machine's order according to the VR's unit size.
                ret.values = ToLocalEndian(bytes, ret.Vr, endian);
                ret.Size = bytes.Length;
            }
            return ret;
        }

        private DataElement()
        {
        }

        private static List<SequenceItem> ReadSequence(Stream input, DcmDictionary dic, DcmTransferSyntax ts, long length)
        {
            var items = new List<SequenceItem>();
            // For undefined length the end is never reached, so only a sequence delimiter or an
            // exception ends the loop.
            long end = (length < 0) ? long.MaxValue : input.Position + length;
            while (input.Position < end)
            {
                if (input.Length - input.Position < 8)
                {
                    throw new DcmException(ErrorCode.InvalidData, "Unexpected end of sequence");
                }
                // The item is built from the stream at the current position. Its tag decides
                // whether it ends the sequence, opens an item, or is a format error.
                var item = new SequenceItem(input, ts.Endian, input.Position);
                if (SequenceItem.IsEndOfSeqElement(item.Group, item.Element))
                {
                    break;
                }
                if (item.Group != ItemGroup || item.Element != ItemElement)
                {
                    throw new DcmDataFormatException(ErrorCode.InvalidData,
                        string.Format("Invalid item tag ({0:X4},{1:X4}) at {2}", item.Group, item.Element, item.TagOffset));
                }
                // For an undefined-length item, the next tag is peeked before each element. The
                // item delimiter ends the item once its 4-byte length is skipped; any other tag
                // rewinds to pos and is read as a whole element, recursing into nested sequences.
                if (item.Size == DcmDictionary.UndefinedLength)
                {
                    while (true)
                    {
                        if (input.Length - input.Position < 8)
                        {
                            throw new DcmException(ErrorCode.InvalidData, "Unexpected end of item");
                        }
                        long pos = input.Position;
                        ushort g = DcmStream.GetUShort(input, ts.Endian);
                        ushort e = DcmStream.GetUShort(input, ts.Endian);
                        if (SequenceItem.IsEndOfSeqItem(g, e))
                        {
                            DcmStream.GetBytes(input, 4);
                            break;
                        }
                        input.Position = pos;
                        item.Add(GetElement(input, dic, ts));
                    }
                }
                else
                {
                    // For a defined-length item, elements are read until the item's byte count is
                    // used up. A null from GetElement means the stream ended inside the item.
                    long itemEnd = input.Position + (uint)item.Size;
                    while (input.Position < itemEnd)
                    {
                        var e = GetElement(input, dic, ts);
                        if (e == null)
                        {
                            throw new DcmException(ErrorCode.InvalidData, "Unexpected end of item");
                        }
                        item.Add(e);
                    }
                }
                items.Add(item);
            }
            return items;
        }

        /// <summary>
        /// Fragments are kept as raw bytes in each item's Values, with no byte swapping and no
        /// parsing. The list ends at the sequence delimiter, and a non-item tag or a negative size
        /// is a format error.
        /// </summary>
        private static List<SequenceItem> ReadFragments(Stream input, DcmStream.eEndian endian)
        {
            var items = new List<SequenceItem>();
            while (true)
            {
                if (input.Length - input.Position < 8)
                {
                    throw new DcmException(ErrorCode.InvalidData, "Unexpected end of pixel data");
                }
                var item = new SequenceItem(input, endian, input.Position);
                if (SequenceItem.IsEndOfSeqElement(item.Group, item.Element))
                {
                    break;
                }
                if (item.Group != ItemGroup || item.Element != ItemElement || item.Size < 0)
                {
                    throw new DcmDataFormatException(ErrorCode.InvalidData,
                        string.Format("Invalid fragment ({0:X4},{1:X4}) at {2}", item.Group, item.Element, item.TagOffset));
                }
                item.Values = DcmStream.GetBytes(input, item.Size);
                items.Add(item);
            }
            return items;
        }
        #endregion

        #region WRITE

        /// <summary>
        /// Write the element in the transfer syntax
        /// </summary>
        public void Write(Stream output, DcmTransferSyntax ts)
        {
            if (ts == null)
            {
                ts = DcmTransferSyntax.Default;
            }
            var endian = ts.Endian;
            // The value length is computed first so the header can carry it. An undefined-length
            // sequence writes -1 instead, which as a 4-byte field is FF FF FF FF in either byte
            // order.
            int length = GetValueLength(ts);
            // Undefined length applies only to sequences, including encapsulated pixel data, whose
            // Size holds the undefined marker.
            bool undefined = (Sequence != null && Size == DcmDictionary.UndefinedLength);

            // Group and element are written in the target byte order.
            var stream = new DcmStream(Group);
            output.Write(stream.GetBytes(endian), 0, stream.Length);
            stream = new DcmStream(Element);
            output.Write(stream.GetBytes(endian), 0, stream.Length);

            int lengthField = undefined ? -1 : length;
            if (ts.Syntax == DcmTransferSyntax.eSyntax.ExplicitVR)
            {
                // Explicit VR writes the two VR letters. Long-length VRs then add two zero
                // reserved bytes and a 4-byte length; the others add a 2-byte length.
                var code = Encoding.ASCII.GetBytes(Vr.ToString());
                output.Write(code, 0, 2);
                if (Vr.IsLongLength)
                {
                    output.WriteByte(0);
                    output.WriteByte(0);
                    stream = new DcmStream(lengthField);
                    output.Write(stream.GetBytes(endian), 0, stream.Length);
                }
                else
                {
                    stream = new DcmStream((ushort)lengthField);
                    output.Write(stream.GetBytes(endian), 0, stream.Length);
                }
            }
            else
            {
                // Implicit VR writes a 4-byte length and no VR.
                stream = new DcmStream(lengthField);
                output.Write(stream.GetBytes(endian), 0, stream.Length);
            }

            if (Sequence != null)
            {
                foreach (var item in Sequence)
                {
                    item.Write(output, ts);
                }
                // Items write themselves; a delimiter follows only when the length was left
                // undefined.
                if (undefined)
                {
                    SequenceItem.WriteEndOfSeqElement(output, ts, 0);
                }
            }
            else
            {
                // Values are swapped from this machine's order to the target order. An odd byte
                // count gets one VR padding byte, matching GetValueLength: 3 bytes are written as
                // a length of 4, then the 3 bytes and the pad.
                var bytes = FromLocalEndian(values, Vr, endian);
                output.Write(bytes, 0, bytes.Length);
                if (bytes.Length % 2 == 1)
                {
                    output.WriteByte(Vr.PaddingValue);
                }
            }
        }

        /// <summary>
        /// Write the element as a text line (depth &lt; 0: without the items of sequences)
        /// </summary>
        public void Write(StreamWriter sw, DcmTransferSyntax ts, int depth)
        {
            // One '>' per depth level marks nesting, so depth 2 prints ">>". A negative depth
            // prints no prefix and skips the items.
            string indent = new string('>', Math.Max(depth, 0));
            sw.WriteLine(string.Format("{0}{1:X4},{2:X4},{3},{4},{5},{6}",
                indent, Group, Element, Vr, Size, Description, GetValueAsString()));
            if (depth >= 0 && Sequence != null)
            {
                foreach (var item in Sequence)
                {
                    item.Write(sw, ts, depth + 1);
                }
            }
        }

        /// <summary>
        /// Encoded size of the whole element (header and value) in the transfer syntax
        /// </summary>
        public int GetElementLength(DcmTransferSyntax ts)
        {
            if (ts == null)
            {
                ts = DcmTransferSyntax.Default;
            }
            // The header is 8 bytes (tag plus 2-byte VR plus 2-byte length, or tag plus 4-byte
            // length in implicit VR), or 12 for long-length VRs in explicit VR. Example: an
            // explicit OB with 3 bytes gives 12 + 4 = 16.
            int header = 8;
            if (ts.Syntax == DcmTransferSyntax.eSyntax.ExplicitVR && Vr.IsLongLength)
            {
                header = 12;
            }
            int length = GetValueLength(ts);
            if (Sequence != null && Size == DcmDictionary.UndefinedLength)
            {
                // An undefined-length sequence also carries its delimiter, which GetValueLength
                // does not count.
                length += SequenceItem.GetDelimitationLength();
            }
            return header + length;
        }

        private int GetValueLength(DcmTransferSyntax ts)
        {
            if (Sequence != null)
            {
                int length = 0;
                foreach (var item in Sequence)
                {
                    // A sequence's value length is the sum of its items' encoded lengths; other
                    // values are rounded up to even, so 5 bytes count as 6.
                    length += item.GetElementLength(ts);
                }
                return length;
            }
            return values.Length + (values.Length % 2);
        }
        #endregion

        #region GET_VALUE

        /// <summary>
        /// Value as text (padding removed, multiple values joined with '\')
        /// </summary>
        public string GetString()
        {
            // Text and binary VRs decode their bytes as text. Encoded VRs use the element's
            // character set when one is set, and the default decoding otherwise. Trailing NUL and
            // space padding is trimmed.
            switch (Vr.ValueType)
            {
                case VR.eValueType.Text:
                case VR.eValueType.Binary:
                    string str;
                    if (Vr.TextEncoding == VR.TextEncode.Encoded && !string.IsNullOrEmpty(Charcterset))
                    {
                        str = DcmEncoding.GetString(Charcterset, values);
                    }
                    else
                    {
                        str = DcmEncoding.GetString(values);
                    }
                    return str.TrimEnd('\0', ' ');
                case VR.eValueType.Sequence:
                    return string.Empty;
                default:
                    // Numeric VRs give their numbers joined with '\', for example "1\2".
                    return string.Join("\\", GetNumberStrings());
            }
        }

        /// <summary>
        /// Printable value for any VR
        /// </summary>
        public string GetValueAsString()
        {
            if (Sequence != null)
            {
                // Sequences and fragment lists show their item count instead of a value.
                return string.Format("{0} item(s)", Sequence.Count);
            }
            switch (Vr.ValueType)
            {
                case VR.eValueType.Text:
                    return GetString();
                case VR.eValueType.Binary:
                    if (values.Length == 0)
                    {
                        return string.Empty;
                    }
                    // Binary values of up to 16 bytes print as hex bytes joined with '\', so bytes
                    // 01 and FF print as "01\FF". Longer ones print the placeholder.
                    if (values.Length <= 16)
                    {
                        return string.Join("\\", values.Select(b => b.ToString("X2")));
                    }
                    return BinaryText;
                default:
                    // Numeric values of more than 64 units print the placeholder; for a 2-byte VR
                    // that means more than 128 bytes.
                    if (values.Length > 64 * Vr.UnitSize)
                    {
                        return BinaryText;
                    }
                    return string.Join("\\", GetNumberStrings());
            }
        }

        public int GetInt()
        {
            // Binary values go through the cast and text values through the invariant-culture
            // parser. The first value is returned, and an empty value throws ValueNull.
            return (int)GetDouble(v => (int)v, s => int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture));
        }

        public uint GetUInt()
        {
            return (uint)GetDouble(v => (uint)v, s => uint.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture));
        }

        public ushort GetUShort()
        {
            return (ushort)GetDouble(v => (ushort)v, s => ushort.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture));
        }

        public ushort[] GetUShortArray()
        {
            return GetDoubleArray(v => (ushort)v, s => ushort.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture)).Select(v => (ushort)v).ToArray();
        }

        /// <summary>
        /// First value as double
        /// </summary>
        public double GetDouble()
        {
            return GetDouble(v => v, ParseDouble);
        }

        /// <summary>
        /// All values as double
        /// </summary>
        public double[] GetDoubleArray()
        {
            return GetDoubleArray(v => v, ParseDouble);
        }

        /// <summary>
        /// Value of DA, DT or TM
        /// </summary>
        public DateTime GetDateTime()
        {
            // The trimmed text must match one of the VR's exact formats, and DT also accepts the
            // date formats. Other VRs throw DcmVRException, and a text that matches no format is
            // rethrown as DcmDataFormatException.
            string str = GetString().Trim();
            string[] formats;
            if (Vr == VR.DA)
            {
                formats = DcmDictionary.DateFormats;
            }
            else if (Vr == VR.DT)
            {
                formats = DcmDictionary.DateTimeFormats.Concat(DcmDictionary.DateFormats).ToArray();
            }
            else if (Vr == VR.TM)
            {
                formats = DcmDictionary.TimeFormats;
            }
            else
            {
                throw new DcmVRException(Vr);
            }
            try
            {
                return DateTime.ParseExact(str, formats, CultureInfo.InvariantCulture, DateTimeStyles.None);
            }
            catch (Exception e)
            {
                throw new DcmDataFormatException(Vr, Vm, e);
            }
        }

        /// <summary>
        /// Set a UL value
        /// </summary>
        public void SetUInt(uint value)
        {
            // Stores four bytes in this machine's order; Size becomes 4.
            SetValue(BitConverter.GetBytes(value));
        }

        public override string ToString()
        {
            return string.Format("({0:X4},{1:X4}) {2} [{3}]", Group, Element, Vr, GetValueAsString());
        }
        #endregion

        #region PRIVATE

        private void SetTag(DcmDictionary.Tag tag, VR vr)
        {
            // The first VR the dictionary lists is used, except that a tag allowing both OB and OW
            // gets OW. With no entry or no VR the element becomes UN with VM One, described by
            // whether its group is private. A given vr then overrides either case.
            if (tag != null && tag.Vr != null && tag.Vr.Length != 0)
            {
                Vr = tag.Vr[0];
                if (tag.Vr.Contains(VR.OB) && tag.Vr.Contains(VR.OW))
                {
                    Vr = VR.OW;
                }
                Vm = tag.Vm;
                Description = tag.Description;
            }
            else
            {
                Vr = VR.UN;
                Vm = VM.One;
                Description = IsPrivateTag ? "Private Tag" : "Unknown Tag";
            }
            if (vr != null)
            {
                Vr = vr;
            }
        }

        private void SetValue(byte[] value)
        {
            values = value ?? new byte[0];
            // Size is the value length rounded up to even: 3 bytes give 4, and 4 give 4.
            Size = values.Length + (values.Length % 2);
        }

        private static string FormatDateTime(VR vr, DateTime value)
        {
            // DT and TM use fixed formats; every other VR takes the dictionary's first date
            // format.
            if (vr == VR.DT)
            {
                return value.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            }
            if (vr == VR.TM)
            {
                return value.ToString("HHmmss", CultureInfo.InvariantCulture);
            }
            return value.ToString(DcmDictionary.DateFormats[0], CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Encode a string for the VR (numbers of binary VRs separated with '\')
        /// </summary>
        private static byte[] Encode(VR vr, string value)
        {
            // A null or empty string gives no bytes.
            value = value ?? string.Empty;
            if (value.Length == 0)
            {
                return new byte[0];
            }
            // Numeric VRs take one number per '\'-separated part, each written in this machine's
            // order and concatenated, so US "1\2" gives 4 bytes. Other VRs encode the whole string
            // as text.
            var numbers = value.Split('\\');
            try
            {
                switch (vr.ValueType)
                {
                    case VR.eValueType.UShort:
                        return numbers.SelectMany(s => BitConverter.GetBytes(ushort.Parse(s, CultureInfo.InvariantCulture))).ToArray();
                    case VR.eValueType.Short:
                        return numbers.SelectMany(s => BitConverter.GetBytes(short.Parse(s, CultureInfo.InvariantCulture))).ToArray();
                    case VR.eValueType.UInt:
                        return numbers.SelectMany(s => BitConverter.GetBytes(uint.Parse(s, CultureInfo.InvariantCulture))).ToArray();
                    case VR.eValueType.Int:
                        return numbers.SelectMany(s => BitConverter.GetBytes(int.Parse(s, CultureInfo.InvariantCulture))).ToArray();
                    case VR.eValueType.Float:
                        return numbers.SelectMany(s => BitConverter.GetBytes(float.Parse(s, CultureInfo.InvariantCulture))).ToArray();
                    case VR.eValueType.Double:
                        return numbers.SelectMany(s => BitConverter.GetBytes(double.Parse(s, CultureInfo.InvariantCulture))).ToArray();
                    case VR.eValueType.ULong:
                        return numbers.SelectMany(s => BitConverter.GetBytes(ulong.Parse(s, CultureInfo.InvariantCulture))).ToArray();
                    case VR.eValueType.Long:
                        return numbers.SelectMany(s => BitConverter.GetBytes(long.Parse(s, CultureInfo.InvariantCulture))).ToArray();
                    default:
                        return DcmEncoding.DEFAULT.Encoding.GetBytes(value);
                }
            }
            catch (FormatException e)
            {
                // Parse errors are rethrown as DcmDataFormatException without a VM.
                throw new DcmDataFormatException(vr, null, e);
            }
            catch (OverflowException e)
            {
                throw new DcmDataFormatException(vr, null, e);
            }
        }

        private static byte[] ToLocalEndian(byte[] bytes, VR vr, DcmStream.eEndian endian)
        {
            // Swapping is its own inverse, so reading uses the same routine as writing.
            return FromLocalEndian(bytes, vr, endian);
        }

        /// <summary>
        /// Swap each binary value when the byte orders differ
        /// </summary>
        private static byte[] FromLocalEndian(byte[] bytes, VR vr, DcmStream.eEndian endian)
        {
            int unit = vr.UnitSize;
            // One-byte units and matching byte orders return the same array, not a copy.
            if (unit == 1 || endian == DcmStream.LocalMachineEndian())
            {
                return bytes;
            }
            var ret = (byte[])bytes.Clone();
            // Each full unit is reversed in a copy, so for a 4-byte unit 01 02 03 04 becomes 04 03
            // 02 01. A trailing partial unit stays as it was.
            for (int i = 0; i + unit <= ret.Length; i += unit)
            {
                Array.Reverse(ret, i, unit);
            }
            return ret;
        }

        private static double ParseDouble(string s)
        {
            return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private IEnumerable<string> GetNumberStrings()
        {
            // Tag values print as (gggg,eeee), with each 4 bytes read as group and then element.
            if (Vr.ValueType == VR.eValueType.Tag)
            {
                var tags = new List<string>();
                for (int i = 0; i + 4 <= values.Length; i += 4)
                {
                    tags.Add(string.Format("({0:X4},{1:X4})", BitConverter.ToUInt16(values, i), BitConverter.ToUInt16(values, i + 2)));
                }
                return tags;
            }
            // Other numbers print in invariant culture, so 1.5 shows with a dot.
            return GetNumbers().Select(v => v.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Values of a binary VR
        /// </summary>
        private double[] GetNumbers()
        {
            int unit = Vr.UnitSize;
            var ret = new List<double>();
            // One value is read per full unit; bytes left over at the end are ignored.
            for (int i = 0; i + unit <= values.Length; i += unit)
            {
                switch (Vr.ValueType)
                {
                    case VR.eValueType.UShort:
                    case VR.eValueType.Tag:
                        ret.Add(BitConverter.ToUInt16(values, i));
                        break;
                    case VR.eValueType.Short:
                        ret.Add(BitConverter.ToInt16(values, i));
                        break;
                    case VR.eValueType.UInt:
                        ret.Add(BitConverter.ToUInt32(values, i));
                        break;
                    case VR.eValueType.Int:
                        ret.Add(BitConverter.ToInt32(values, i));
                        break;
                    case VR.eValueType.Float:
                        ret.Add(BitConverter.ToSingle(values, i));
                        break;
                    case VR.eValueType.Double:
                        ret.Add(BitConverter.ToDouble(values, i));
                        break;
                    case VR.eValueType.ULong:
                        ret.Add(BitConverter.ToUInt64(values, i));
                        break;
                    case VR.eValueType.Long:
                        ret.Add(BitConverter.ToInt64(values, i));
                        break;
                    default:
                        ret.Add(values[i]);
                        break;
                }
            }
            return ret.ToArray();
        }

        private bool IsTextValue
        {
            get { return Vr.ValueType == VR.eValueType.Text; }
        }

        /// <summary>
        /// First value: binary VRs are converted with 'convert', text VRs parsed with 'parse'
        /// </summary>
        private double GetDouble(Func<double, double> convert, Func<string, double> parse)
        {
            var array = GetDoubleArray(convert, parse);
            if (array.Length == 0)
            {
                throw new DcmException(ErrorCode.ValueNull, string.Format("({0:X4},{1:X4}) has no value", Group, Element));
            }
            return array[0];
        }

        private double[] GetDoubleArray(Func<double, double> convert, Func<string, double> parse)
        {
            // A sequence has no numbers to read, so it throws DcmVRException.
            if (Sequence != null)
            {
                throw new DcmVRException(Vr);
            }
            try
            {
                if (IsTextValue)
                {
                    string str = GetString();
                    // Blank text gives no values. Otherwise each '\'-separated part is trimmed and
                    // parsed, so " 1.5\2 " gives 1.5 and 2.
                    if (str.Trim().Length == 0)
                    {
                        return new double[0];
                    }
                    return str.Split('\\').Select(s => parse(s.Trim())).ToArray();
                }
                // Binary values are converted one by one with convert.
                return GetNumbers().Select(convert).ToArray();
            }
            catch (FormatException e)
            {
                // Parse and overflow errors from either path are rethrown as
                // DcmDataFormatException with the VR and VM.
                throw new DcmDataFormatException(Vr, Vm, e);
            }
            catch (OverflowException e)
            {
                throw new DcmDataFormatException(Vr, Vm, e);
            }
        }
        #endregion
    }
}
