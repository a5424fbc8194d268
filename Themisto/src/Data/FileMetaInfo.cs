/*
 * Reads, holds and writes the file meta information block at the head of a DICOM file: a preamble,
 * the "DICM" prefix and the group 0x0002 elements, always encoded with explicit VR little endian.
 * Load checks the header with IsDicomFile, which also fills the preamble, then reads elements
 * until the group length is used up or another group begins. Write emits the preamble, the prefix
 * and the elements in order. The building constructors seed the group length and version elements,
 * and TransferSyntax reads or replaces the (0002,0010) element that tells how the rest of the file
 * is encoded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Themisto.Common;
using Themisto.IO;
using Themisto.Data.VRValues;
namespace Themisto.Data
{
    public class FileMetaInfo : System.Collections.IEnumerable
    {
        /// <summary>
        /// Created with the meta transfer syntax. The path and stream constructors replace it with
        /// a fresh set before loading, and the copy constructor replaces it with a set built from
        /// the source's elements.
        /// </summary>
        DcmDataset elements = new DcmDataset(MetaTransferSyntax);
        public static readonly int PreambleLen = 128;
        public static readonly byte[] DcmPrefix = { (byte)'D', (byte)'I', (byte)'C', (byte)'M' }; // Dicom prefix

        public DcmDataset Elements
        {
            get { return elements; }
        }

        /// <summary>
        /// Starts as 128 zero bytes. It may be set to null, in which case Write emits zeros in its
        /// place.
        /// </summary>
        byte[] _Preamble = new byte[FileMetaInfo.PreambleLen];
        public byte[] Preamble
        {
            get
            {
                return _Preamble;
            }
            set
            {
                // A non-null preamble must be exactly 128 bytes and is cloned, so later changes to
                // the caller's array do not reach this object.
                if (value != null)
                {
                    if (value.Length != FileMetaInfo.PreambleLen)
                        throw new DcmException(ErrorCode.InvalidData, "Invalid preamble length");
                    _Preamble = (byte[])value.Clone();
                }
                else
                {
                    _Preamble = null;
                }
            }
        }

        public DcmTransferSyntax TransferSyntax
        {
            get
            {
                // A missing element means the default transfer syntax. A UID that is present but
                // unknown to DcmTransferSyntax throws UnsupportedTransferSyntax rather than
                // falling back.
                DataElement elem = elements[0x02, 0x10];
                if (elem == null)
                    return DcmTransferSyntax.GetDefaultTransferSyntax();

                string uid = elem.GetString();

                DcmTransferSyntax ts = DcmTransferSyntax.GetInstance(uid);
                if(ts== null)
                    throw new DcmException(ErrorCode.UnsupportedTransferSyntax, uid);
                return ts;
            }
            set
            {
                // Stores the syntax's UID bytes as a new (0002,0010) element through Insert.
                Insert(new DataElement(Group, 0x10, value, value.UidValue));
            }

        }

        public static DcmTransferSyntax MetaTransferSyntax
        {
            get { return DcmTransferSyntax.GetInstance(DcmUID.ExplicitVRLittleEndian.UID); }
        }
        public static UInt16 Group
        {
            get { return 0x02; }
        }
        public FileMetaInfo()
        {            
            // The group length starts at 0 and the version element holds the bytes 00 01; the
            // remaining meta elements are left for the caller to add.
            Elements.AddNew(CreateGroupLengthElement(0));
            Elements.Insert(CreateMetaVersionElement());
        }
        public FileMetaInfo(string path)
        {
            this.elements = new DcmDataset(MetaTransferSyntax);

            using (System.IO.FileStream stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                Load(stream);
            }
        }

        public FileMetaInfo(System.IO.Stream input)
        {
            this.elements = new DcmDataset(MetaTransferSyntax);
            Load(input);
        }

        public FileMetaInfo(FileMetaInfo src)
        {
            // The Preamble setter clones the source array, or keeps null if the source has none.
            this.Preamble = src.Preamble;
            this.elements = new DcmDataset(src.Elements);
        }

        public FileMetaInfo(DcmTransferSyntax transferSyntax,
                             string strSOPClassUID,
                             string strSOPInstanceUID,
                             string strImplementationClassUID,
                             string strImplementationVersionName
                             )
        { 
          
            Elements.AddNew(CreateGroupLengthElement(0));
            Elements.Insert(CreateMetaVersionElement());
            // UID strings are stored as their ASCII bytes, with no padding added here.
            Elements.Insert(new DataElement(0x0002, 0x0010, MetaTransferSyntax, transferSyntax.UidValue));
            Elements.Insert(new DataElement(0x0002, 0x0002, MetaTransferSyntax, Encoding.ASCII.GetBytes(strSOPClassUID)));
            Elements.Insert(new DataElement(0x0002, 0x0003, MetaTransferSyntax, Encoding.ASCII.GetBytes(strSOPInstanceUID)));
            Elements.Insert(new DataElement(0x0002, 0x0012, MetaTransferSyntax, Encoding.ASCII.GetBytes(strImplementationClassUID)));
            Elements.Insert(new DataElement(0x0002, 0x0013, MetaTransferSyntax, Encoding.ASCII.GetBytes(strImplementationVersionName)));
        }

        public void Insert(DataElement element)
        {
            Elements.Insert(element);
        }

        public void Remove(DataElement element)
        {
            Elements.Remove(element);
        }

        static DataElement CreateMetaVersionElement()
        {
            return new DataElement(Group, 0x0001, VR.OB, new VM("1"), MetaTransferSyntax, GetFileMetaVersionValue());
        }

        static DataElement CreateGroupLengthElement(UInt32 len)
        {
            DcmDictionary dic = DcmDictionary.Instance();

            // Tag (0002,0000) is taken from the dictionary, typed UL, and uses the meta syntax's
            // byte order.
            DataElement grelem = new DataElement(dic[Group, 0x0000], VR.UL, MetaTransferSyntax.Endian);
            grelem.SetUInt(len);

            return grelem;
        }

        public static bool IsMetaInfoTag(DataElement element)
        {
            // Any element of group 0x0002 counts, including the group length.
            return (element.Group == Group);
        }

        public static byte[] GetFileMetaVersionValue()
        {
            // Yields the two bytes 00 01.
            byte[] data = new byte[2];
            data[1] = 0x01;
            return data;
        }

        public DataElement this[UInt16 group, UInt16 element]
        {
            get
            {
                // For a tag that is not present, returns whatever Find gives.
                return Elements.Find(group, element);
            }
        }

        public void Load(string path)
        {
            using (System.IO.FileStream stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                Load(stream);
            }
        }
        public void Load(System.IO.Stream input)
        {
            // A new 128-byte array is assigned first because IsDicomFile reads the preamble into
            // the array it is given. The setter clones it, and the getter then hands IsDicomFile
            // that clone to fill.
            Preamble = new byte[FileMetaInfo.PreambleLen];
            // The preamble and prefix are read from the stream's current position, so input should
            // be at its start. On success the stream sits just after "DICM", or at offset 0 when
            // the file was accepted by its first group number.
            if (!FileMetaInfo.IsDicomFile(input, Preamble))
            {
                throw new DcmException(Common.ErrorCode.InvalidFile, "Invalid Dicom file");
            }
            
            DcmDictionary dic = DcmDictionary.Instance();
            DcmTransferSyntax ts = FileMetaInfo.MetaTransferSyntax;
            long startpos = 0;
            long metaGroupLength = 0;

            // lastPos remembers where each element began, so the stream can be rewound to it when
            // the element belongs to the dataset after the meta block.
            for (long lastPos = input.Position; ; lastPos = input.Position)
            {
                DataElement objElem = DataElement.GetElement(input, dic, ts);
                // A null element ends loading with whatever was read so far.
                if (objElem == null)
                    return;
                // Files accepted without a prefix may start directly with group 0x0008. The stream
                // is rewound so that the dataset reader sees that first element.
                if (elements.ElementsCount == 0 && objElem.Group != 0x0002)
                {
                    input.Position = lastPos;
                    return;
                }
                if (objElem.Group != Group)
                {
                    input.Position = lastPos;
                    return;
                }
                // Byte counting starts right after the group length element. Until that element is
                // seen, startpos and metaGroupLength are both 0, and the length check does not end
                // the loop.
                if (objElem.Element == DcmDictionary.GroupLengthElement)
                {
                    metaGroupLength = objElem.GetUInt();
                    startpos = input.Position;
                }
                this.elements.AddNew(objElem);
                // Example: a group length of 196 read with the stream at offset 144 stops the loop
                // once an element ends at 340. If elements overshoot that offset, the loop goes on
                // until a non-meta group or a null element appears.
                if (input.Position - startpos == metaGroupLength)
                    break;
            }
        }

        public void Write(System.IO.Stream output)
        {
            DcmTransferSyntax ts = FileMetaInfo.MetaTransferSyntax;
            // A null preamble is written as 128 zero bytes, so the prefix still lands at offset
            // 128.
            if (this.Preamble == null)
            {
                for (int i = 0; i < FileMetaInfo.PreambleLen; i++)
                    output.WriteByte(0);
            }
            else
                output.Write(Preamble, 0, FileMetaInfo.PreambleLen);

            output.Write(FileMetaInfo.DcmPrefix, 0, FileMetaInfo.DcmPrefix.Length);

            // Elements go out in the dataset's enumeration order, and the group length element is
            // written with the value it holds.
            foreach (DataElement elem in Elements)
            {
                elem.Write(output, ts);
            }
        }

        public void Export(string path, bool bDepth)
        { 
            // bDepth true passes depth 0 to each element's Write; false passes -1.
            var depth = bDepth ? 0 : -1;
            using (StreamWriter sw = new StreamWriter(path))
            {
                this.Export(sw, depth);
            }
        }

        public void Export(StreamWriter sw, int depth)
        {
            // Enumerates Elements through GetEnumerator below and writes each one as text with the
            // meta transfer syntax.
            foreach (DataElement obj in this)
            {
                obj.Write(sw, FileMetaInfo.MetaTransferSyntax, depth);
            }
        }

        public static bool IsDicomFile(Stream input)
        {
            return IsDicomFile(input, null);
        }

        public System.Collections.IEnumerator GetEnumerator()
        {
            return Elements.GetEnumerator();
        }

        public static bool IsDicomFile(Stream input, byte[] preamble)
        {
            // Streams of 132 bytes or fewer are rejected outright. The use of Length, Seek and
            // Position means the stream must be seekable.
            if (input.Length > FileMetaInfo.PreambleLen + FileMetaInfo.DcmPrefix.Length)
            {
                // Without a buffer the preamble is skipped by seeking from the start; with a
                // buffer it is read from the current position.
                if (preamble == null)
                    input.Seek(FileMetaInfo.PreambleLen, System.IO.SeekOrigin.Begin);
                else
                    input.Read(preamble, 0, FileMetaInfo.PreambleLen);

                byte[] magic = new byte[FileMetaInfo.DcmPrefix.Length];
                input.Read(magic, 0, FileMetaInfo.DcmPrefix.Length);
                if (FileMetaInfo.DcmPrefix.SequenceEqual(magic))
                    return true;

                // With no prefix, the code rewinds and reads the first tag's group and element
                // numbers in the default syntax's byte order, then rewinds again so the caller
                // reads from offset 0.
                input.Position = 0;
                UInt16 grp = DcmStream.GetUShort(input, DcmTransferSyntax.Default.Endian);
                DcmStream.GetUShort(input, DcmTransferSyntax.Default.Endian);
                input.Position = 0;

                // Files that lack both preamble and prefix are still accepted when they open with
                // group 0x0002 or 0x0008.
                if (grp == 0x0002 || grp == 0x0008)
                    return true;
                else
                    return false;
            }
            return false;

        }
    }
}
