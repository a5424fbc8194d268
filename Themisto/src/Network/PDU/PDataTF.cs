/*
 * Builds and reads P-DATA-TF protocol data units. A PdvFragment is one message control header byte
 * plus a payload, and a PdvItem prefixes a fragment with a length and a presentation context ID.
 * PDataTF groups items by that ID and wraps their concatenated bytes in a PduItem of type 0x04.
 * For receiving, each constructor reads its own part from the stream in the same layout, and
 * PdvItem looks up the transfer syntax for its context ID in the association result.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using Themisto.IO;
using Themisto.Data;
using Themisto.Common;

namespace Themisto.Network.PDU
{
    public class PdvFragment
    {
        /// <summary>
        /// Bit 1 of the header is set on the last fragment of a message.
        /// </summary>
        public enum HeaderControlSeq : byte
        {
            NotLast = 0x00,
            Last = 0x02
        }

        /// <summary>
        /// Bit 0 of the header is set for a command and clear for data; header 0x03 is a last
        /// command fragment, and 0x00 is a data fragment with more to follow.
        /// </summary>
        public enum HeaderControlTyte : byte
        {
            Data = 0x00,
            Cmd = 0x01
        }

        public bool IsCommnad
        {
            get
            {
                return ((Header & 0x01) == 0x01);
            }
        }

        public bool IsLast
        {
            get
            {
                return ((Header & 0x02) == 0x02);
            }
        }

        public int ValueLength
        {
            get
            {
                if (Values == null)
                {
                    return 0;
                }
                return Values.Length;
            }
        }

        public byte Header
        {
            get;
            private set;
        }

        public byte[] Values
        {
            get;
            private set;
        }

        /// <summary>
        /// byte rep
        /// </summary>
        public byte[] Bytes
        {
            get
            {
                // The header byte is followed by the payload, so the result is one byte longer
                // than Values.
                var bytes = new byte[Values.Length + 0x01];
                bytes[0x00] = Header;
                Buffer.BlockCopy(Values, 0x00, bytes, 0x01, Values.Length);
                return bytes;
            }
        }

        public PdvFragment(byte header, byte[] payload)
        {
            Header = header;

            // The payload is copied, so later changes to the caller's array do not alter this
            // fragment.
            Values = new byte[payload.Length];
            Buffer.BlockCopy(payload, 0x00, Values, 0x00, payload.Length);
        }

        public PdvFragment(Stream input, uint len)
        {
            // len counts the header byte too, so 0 is rejected; for seekable streams, a length
            // beyond the remaining bytes is rejected before anything is read.
            if (len < 0x01 || (input.CanSeek && len > input.Length - input.Position))
            {
                throw new DcmDataFormatException(ErrorCode.InvalidData, "invalid PDV fragment length");
            }
            Header = (byte)input.ReadByte();
                    
            // The remaining len - 1 bytes are the payload.
            Values = new byte[len - 0x01];
            input.Read(Values, 0, Values.Length);
        }


        public string Dump()
        {
            var sb = new StringBuilder();
            sb.AppendLine(string.Format("\t\tIsCommnad:{0} ", IsCommnad));
            sb.AppendLine(string.Format("\t\tIsLast:{0} ", IsLast));
            // The reported length includes the header byte.
            sb.AppendLine(string.Format("\t\tLength:{0}", this.Bytes.Length));
            return sb.ToString();
        }
    }

    /// <summary>
    /// Shold be use as a component of PDataTF
    /// </summary>
    public class PdvItem
    {
        /// <summary>
        /// Null only when a null fragment is passed in; Bytes then returns null and Dump skips it.
        /// </summary>
        private PdvFragment fragment;
        public DcmTransferSyntax TransferSyntax
        {
            get;
            private set;
        }

        public byte PreConID
        {
            get;
            private set;
        }


        public byte[] Bytes
        {
            get
            {
                if (fragment == null)
                {
                    return null;
                }

                var fb = fragment.Bytes;
                var raw = new DcmStream(PduItem.PDU_ENDIAN);
                // The length field counts the context ID byte plus the fragment, so a 10-byte
                // payload gives 11 fragment bytes and a length of 12.
                uint len = (uint)(fb.Length + 0x01);
                // Written in PDU byte order: length, then context ID, then header and payload.
                raw.Add(len);
                raw.Add(new byte[] { PreConID });
                raw.Add(fb);

                return raw.Bytes;
            }
        }

        public PdvFragment Fragment
        {
            get
            {
                return this.fragment;
            }
        }

        /// <summary>
        /// Constructor When you want to generate a new PdvItem
        /// </summary>
        /// <param name="transferSyntax"></param>
        /// <param name="id">Context ID</param>
        /// <param name="fragment">payload(dicom object)</param>
        public PdvItem(DcmTransferSyntax transferSyntax, byte id, PdvFragment fragment)
        {
            TransferSyntax = transferSyntax;
            PreConID = id;

            this.fragment = fragment;
        }

        public PdvItem(Stream input, DcmAssociateResult context)
        {
            uint len = DcmStream.GetUint(input, PduItem.PDU_ENDIAN);
            // At least 2 bytes are needed, one for the context ID and one for the fragment header.
            if (len < 0x02 || (input.CanSeek && len > input.Length - input.Position))
            {
                throw new DcmDataFormatException(ErrorCode.InvalidData, "invalid PDV item length");
            }
            PreConID = (byte)input.ReadByte();
            // The ID byte has been consumed, so the rest of len is exactly the fragment size
            // passed to PdvFragment.
            len--;

            // The transfer syntax is the one the association result reports for this presentation
            // context ID.
            TransferSyntax = context.GeTransferSyntax(PreConID);
            this.fragment = new PdvFragment(input, len);
        }

        public string Dump()
        {
            var sb = new StringBuilder();
            sb.AppendLine(string.Format("\tPDV ID:{0}", PreConID));
            sb.AppendLine("\t\tTransfer Syntax:");
            sb.AppendLine(string.Format("\t\t\t= {0}[{1}]", TransferSyntax.Description, TransferSyntax.Uid));
            if (fragment != null)
            {
                sb.AppendLine(fragment.Dump());
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// P-Data-TF Protocol Data Unit
    /// </summary>
    public class PDataTF : IPDU
    {
        /// <summary>
        /// Items grouped by presentation context ID; each list keeps the order in which items were
        /// added.
        /// </summary>
        private Dictionary<byte, List<PdvItem>> pdvs = new Dictionary<byte, List<PdvItem>>();

        public byte ID
        {
            get
            {
                return TypeID;
            }
        }

        public static byte TypeID
        {
            get
            {
                return 0x04;
            }
        }

        public byte[] Bytes
        {
            get
            {
                if (pdvs == null)
                {
                    return null;
                }

                var itemBytes = new List<byte[]>();
                // All items of one context are written together, so the output order across
                // contexts follows the dictionary's enumeration, not the order in which items were
                // added.
                foreach (var pair in pdvs)
                {
                    foreach (var item in pair.Value)
                    {
                        itemBytes.Add(item.Bytes);
                    }
                }
                // The concatenated items become the body wrapped by PduItem with type 0x04.
                var pduItem = new PduItem(TypeID, DcmStream.Merge(itemBytes));
                return pduItem.Bytes;
            }
        }

        public Dictionary<byte, List<PdvItem>> PdvItems
        {
            get
            {
                return pdvs;
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public PDataTF(IEnumerable<PdvItem> pdvs)
        {
            foreach (var item in pdvs)
            {
                Add(item);
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public PDataTF(PdvItem item)
        {
            var lst = new List<PdvItem>();
            lst.Add(item);
            // Same effect as Add for a single item, since the table starts empty.
            pdvs.Add(item.PreConID, lst);
        }


        /// <summary>
        /// Constructor : Use for receiving
        /// </summary>
        /// <param name="input">Network or etc..</param>
        public PDataTF(Stream input, DcmAssociateResult context)
        {
            // Reads items until the stream ends, so input must expose Position and Length and hold
            // only this PDU's items from its current position on.
            while (input.Position != input.Length)
            {
                Add(new PdvItem(input, context));
            }
        }

        /// <summary>
        /// Creates the list for a new context ID on first use, then appends the item.
        /// </summary>
        private void Add(PdvItem item)
        {
            if (!pdvs.ContainsKey(item.PreConID))
            {
                pdvs.Add(item.PreConID, new List<PdvItem>());
            }
            var items = pdvs[item.PreConID];
            items.Add(item);
        }

        public void WriteLog(PduType type)
        {
        }
    }
}
