/*
 * Splits a DIMSE message's command and dataset bytes into PDV fragments sized to a given maximum
 * PDU length. Enumerating yields all command fragments first, then all dataset fragments, each
 * flagged as command or data and as last or not last. Every enumeration starts again from the
 * beginning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Themisto.Common;
using Themisto.Data;
using Themisto.Network.PDU;

namespace Themisto.Network
{
    public class DcmDimse : System.Collections.IEnumerable
    {
        public Boolean HasDataset
        {
            get
            {
                return DstBuffer != null;
            }
        } 

        public DcmTransferSyntax TransferSyntax { get; private set; }
        public byte PrecID { get; private set; }

        byte[] CmdBuffer;
        byte[] DstBuffer;

        readonly uint maxPayload;

        /// <summary>
        /// Both buffers are copied, so the caller may reuse its arrays afterwards.
        /// </summary>
        public DcmDimse(DcmTransferSyntax transferSyntax, uint maxPduLength, byte precID, byte[] cmd, byte[] ds)
        {
            TransferSyntax = transferSyntax;
            this.CmdBuffer = CopyBuffer(cmd);
            this.DstBuffer = CopyBuffer(ds);
            maxPayload = maxPduLength;                
            PrecID = precID;
        }

        /// <summary>
        /// Each fragment carries at most the maximum PDU length minus 8 bytes. With 16384, a
        /// 40000-byte dataset becomes fragments of 16376, 16376 and 7248 bytes, and only the last
        /// is flagged Last. A nonzero length of 8 or less yields no fragments.
        /// </summary>
        public System.Collections.IEnumerator GetEnumerator()
        {
            // a maximum length of 0 means unlimited
            int max = maxPayload == 0 ? int.MaxValue : (int)maxPayload - 8;
            int nSnd = 0;

            nSnd = 0;
            while (true)
            {
                var pdv = GetPdvFragment(CmdBuffer, max, nSnd, PdvFragment.HeaderControlTyte.Cmd);
                if (pdv == null)
                    break;
                // The offset advances by the bytes just sent, so the next call picks up where this
                // fragment ended.
                nSnd += pdv.ValueLength;
                yield return pdv;
            }

            nSnd = 0;
            while (true)
            {
                var pdv = GetPdvFragment(DstBuffer, max, nSnd, PdvFragment.HeaderControlTyte.Data);
                if (pdv == null)
                    break;
                nSnd += pdv.ValueLength;
                yield return pdv;
            }
        }

        private PdvFragment GetPdvFragment(byte[] buffer,
                                            int payLoadSize,
                                            int nSnd,
                                            PdvFragment.HeaderControlTyte type)
        {
            // A null buffer and an empty buffer both yield no fragments.
            if (buffer == null)
                return null;
            var data = buffer.Skip(nSnd).Take(payLoadSize).ToArray();
            if (data.Length == 0)
                return null;
            byte headerCtroll = (byte)type;
            // Last is set when this fragment reaches the end of the buffer.
            byte addedHeaderCtrol = (nSnd + data.Length == buffer.Length ) ? (byte)PdvFragment.HeaderControlSeq.Last : (byte)PdvFragment.HeaderControlSeq.NotLast;
            headerCtroll |= addedHeaderCtrol;
            return new PdvFragment(headerCtroll, data);
        }

        private byte[] CopyBuffer(byte[] src)
        {
            if (src == null)
                return null;

            byte[] clone = new byte[src.Length];
            Buffer.BlockCopy(src, 0, clone, 0, src.Length);
            return clone;
        }
      
    }
}
