using Themisto.Common;
using Themisto.IO;
using System.IO;

namespace Themisto.Data
{
    /// <summary>
    /// This class stands for item.
    /// </summary>
    public class SequenceItem
    {
        public DcmDataset Elements { get; private set; }

        DcmStream stream;

        /// <summary>
        /// Get or set values of item.
        /// </summary>
        public byte[] Values
        {
            get
            {
                if (stream == null)
                {
                    return null;
                }
                else
                {
                    return stream.Bytes;
                }
            }
            set
            {
                stream = new DcmStream(value, Endian, VR.SQ.PaddingValue);
                Size = stream.Length;
            }
        }

        /// <summary>
        /// Gets byte order.
        /// </summary>
        public DcmStream.eEndian Endian { get; private set; }

        /// <summary>
        /// Gets size of item.
        /// </summary>
        public int Size { get; private set; }

        /// <summary>
        /// Gets group number.
        /// </summary>
        public ushort Group { get; private set; }

        /// <summary>
        /// Gets element number.
        /// </summary>
        public ushort Element { get; private set; }

        /// <summary>
        /// Gets tag offset.
        /// </summary>
        public long TagOffset { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public SequenceItem(Stream input, DcmStream.eEndian endian, long tagOffset)
        {

            this.Elements = new DcmDataset();

            Group = DcmStream.GetUShort(input, endian);
            Element = DcmStream.GetUShort(input, endian);
            Size = DcmStream.GetInteger(input, endian);
            TagOffset = tagOffset;
            Endian = endian;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public SequenceItem(SequenceItem src)
        {
            Elements = new DcmDataset(src.Elements);
            Group = src.Group;
            Element = src.Element;
            Size = src.Size;
            TagOffset = src.TagOffset;
            Endian = src.Endian;
            if (src.Values != null)
            {
                this.Values = src.Values;
            }
        }

        /// <summary>
        /// Adds a data element to the item.
        /// </summary>
        /// <param name="element">data element</param>
        public void Add(DataElement element)
        {
            Elements.AddNew(element);
        }

        /// <summary>
        /// Gets data element from group and element number.
        /// </summary>
        /// <param name="group">group number</param>
        /// <param name="element">element number</param>
        /// <returns>data element</returns>
        public DataElement this[ushort group, ushort element]
        {
            get
            {
                return Elements[group, element];
            }
        }

        /// <summary>
        /// Is end of Element
        /// </summary>
        public static bool IsEndOfSeqElement(SequenceItem seq)
        {
            return SequenceItem.IsEndOfSeqElement(seq.Group, seq.Element);
        }

        /// <summary>
        /// Is end of Element
        /// </summary>
        public static bool IsEndOfSeqElement(ushort group, ushort element)
        {
            if (group != 0xFFFE)
            {
                return false;
            }

            if (element != 0xE0DD)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Write end of Element
        /// </summary>
        public static void WriteEndOfSeqElement(Stream output, DcmTransferSyntax transferSyntax, int value)
        {
            WriteSequenceDelimitation(0xfffe, 0xe0dd, output, transferSyntax, value);
        }

        /// <summary>
        /// Is end of item
        /// </summary>
        public static bool IsEndOfSeqItem(ushort group, ushort element)
        {
            if (group != 0xFFFE)
            {
                return false;
            }

            if (element != 0xE00D)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Write end of item
        /// </summary>
        public static void WriteEndOfSeqItem(Stream output, DcmTransferSyntax transferSyntax, int value)
        {
            WriteSequenceDelimitation(0xfffe, 0xe00d, output, transferSyntax, value);
        }

        /// <summary>
        /// Check end of seq item or end of seq item
        /// </summary>
        public static bool IsSeqDelimitation(ushort group, ushort element)
        {
            return SequenceItem.IsEndOfSeqElement(group, element) || SequenceItem.IsEndOfSeqItem(group, element);
        }

        /// <summary>
        /// Writes content of Dcm.
        /// </summary>
        public void Write(StreamWriter sw, DcmTransferSyntax transferSyntax, int depth)
        {
            if (stream == null)
            {
                foreach (DataElement de in Elements)
                {
                    de.Write(sw, transferSyntax, depth);
                }
            }
            else
            {

                string tag = string.Format("{0},{1}",
                     Group.ToString("X4"),
                     Element.ToString("X4"));

                string value = string.Empty;

                if (Size != 0)
                {
                    value = "#### Binary ####";
                }

                sw.WriteLine(string.Format("{0},{1},{2}", tag, Size, value));
            }
        }

        /// <summary>
        /// Write output
        /// </summary>
        public void Write(Stream output, DcmTransferSyntax transferSyntax)
        {
            DcmStream stream = new DcmStream(this.Group);
            output.Write(stream.GetBytes(transferSyntax.Endian), 0, stream.Length);
            stream = new DcmStream(this.Element);
            output.Write(stream.GetBytes(transferSyntax.Endian), 0, stream.Length);
            stream = new DcmStream(this.Size);
            output.Write(stream.GetBytes(transferSyntax.Endian), 0, stream.Length);
            if (this.stream != null)
            {
                //Value of item.
                output.Write(this.stream.Bytes, 0, this.stream.Length);
                return;
            }
            else
            {
                foreach (DataElement de in Elements)
                {
                    de.Write(output, transferSyntax);
                }
            }
            if (Size == DcmDictionary.UndefinedLength)
            {
                //Write sentence of item's end
                SequenceItem.WriteEndOfSeqItem(output, transferSyntax, 0);
            }
        }

        /// <summary>
        /// Gets content of element length
        /// </summary>
        public int GetElementLength(DcmTransferSyntax syntax)
        {
            int length = 0;
            length += sizeof(ushort);
            length += sizeof(ushort);

            length += sizeof(int);

            if (Size != DcmDictionary.UndefinedLength)
            {
                length += Size;
            }
            else
            {
                length += Elements.GetLength(syntax);
                length += GetDelimitationLength();
            }

            return length;
        }

        /// <summary>
        /// Gets length of delimitation
        /// </summary>
        public static int GetDelimitationLength()
        {
            int length = 0;
            length += sizeof(ushort);
            length += sizeof(ushort);

            length += sizeof(int);

            return length;
        }

        private static void WriteSequenceDelimitation(ushort group, ushort element, Stream output, DcmTransferSyntax transferSyntax, int value)
        {
            DcmStream stream = new DcmStream(group);
            output.Write(stream.GetBytes(transferSyntax.Endian), 0, stream.Length);
            stream = new DcmStream(element);
            output.Write(stream.GetBytes(transferSyntax.Endian), 0, stream.Length);
            stream = new DcmStream(value);
            output.Write(stream.GetBytes(transferSyntax.Endian), 0, stream.Length);
        }

        /// <summary>
        /// Value of sequence delimitaiton
        /// </summary>
        public static readonly int SeqDelimitationLen = 4;
    }
}
