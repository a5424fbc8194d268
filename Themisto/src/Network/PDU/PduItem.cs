/*
 * Holds two framing helpers for the DICOM upper layer. PduItem wraps a payload in the six-byte PDU
 * header with a four-byte length. PduFragmentItem reads and writes the items inside a PDU, whose
 * header has a two-byte length. Lengths are written in the given endian, which is big-endian for
 * PDUs. The static GetItemBytes overloads build an item from bytes, a uint or an ASCII string
 * without creating an instance.
 */
using System.IO;
using System.Text;
using Themisto.IO;

namespace Themisto.Network.PDU
{
    /// <summary>
    /// PDU frame : type(1) reserved(1) length(4) payload
    /// </summary>
    public class PduItem
    {
        /// <summary>
        /// Upper-layer PDUs use network byte order.
        /// </summary>
        public static readonly DcmStream.eEndian PDU_ENDIAN = DcmStream.eEndian.Big;
        public static readonly int BUFFER_LENGTH_SIZE = 4;
        public static readonly byte APPLICATION_ID = 0x10;

        private byte type;
        private byte[] payload;

        public byte[] Bytes
        {
            get
            {
                DcmStream stream = new DcmStream(PDU_ENDIAN);
                stream.Add(type);
                stream.Add((byte)0x00);
                // The length counts only the payload, not the six header bytes.
                stream.Add((uint)payload.Length);
                stream.Add(payload);
                return stream.Bytes;
            }
        }

        public PduItem(byte type, byte[] payload)
        {
            this.type = type;
            this.payload = payload;
        }

        public static bool IsPduItem(byte pduType)
        {
            // Accepts the PDU type codes 1 through 7, for example 0x02 for A-ASSOCIATE-AC.
            return pduType >= 0x01 && pduType <= 0x07;
        }
    }

    /// <summary>
    /// Item / Sub-Item : type(1) reserved(1) length(2) value
    /// </summary>
    public class PduFragmentItem
    {
        private DcmStream.eEndian endian;

        public byte Id { get; private set; }
        public byte[] Buffer { get; private set; }

        public string StringValue
        {
            // Trailing NUL and space padding is removed while leading characters are kept, so "ABC
            // \0" becomes "ABC".
            get { return Encoding.ASCII.GetString(Buffer).TrimEnd('\0', ' '); }
        }

        public byte[] Bytes
        {
            get { return GetItemBytes(endian, Id, Buffer); }
        }

        public PduFragmentItem(DcmStream.eEndian endian, Stream input)
        {
            this.endian = endian;
            Id = (byte)input.ReadByte();
            Common.SkipBytes(input, 1);
            // The mask keeps the two-byte length in 0..65535; for example, bytes FF FE give 65534.
            int len = DcmStream.GetInteger(input, endian, 2) & 0xFFFF;
            Buffer = DcmStream.GetBytes(input, len);
        }

        public PduFragmentItem(DcmStream.eEndian endian, byte id, string value)
        {
            this.endian = endian;
            Id = id;
            Buffer = Encoding.ASCII.GetBytes(value);
        }

        public static byte[] GetItemBytes(DcmStream.eEndian endian, byte id, byte[] value)
        {
            DcmStream stream = new DcmStream(endian);
            stream.Add(id);
            stream.Add((byte)0x00);
            // The length field is two bytes, so value must be at most 65535 bytes long.
            stream.Add((ushort)value.Length);
            stream.Add(value);
            return stream.Bytes;
        }

        public static byte[] GetItemBytes(DcmStream.eEndian endian, byte id, uint value)
        {
            DcmStream stream = new DcmStream(endian);
            // The uint is first encoded in the same endian, so the item value is its four bytes.
            stream.Add(value);
            return GetItemBytes(endian, id, stream.Bytes);
        }

        public static byte[] GetItemBytes(DcmStream.eEndian endian, byte id, string value)
        {
            return GetItemBytes(endian, id, Encoding.ASCII.GetBytes(value));
        }
    }
}
