/*
 * Reassembles a value split across PDV fragments: each presentation context ID gets a buffer that
 * grows as fragments arrive, until a fragment marked last completes it.
 */
using System;
using System.Collections.Generic;
using Themisto.Network.PDU;

namespace Themisto.Network
{
    class RcvBuffer
    {
        public byte[] Bytes { get; private set; }
        public bool IsLast { get; private set; }

        public RcvBuffer()
        {
            IsLast = false;
            Bytes = new byte[0];
        }

        public RcvBuffer(PdvFragment fragment)
        {
            Bytes = new byte[fragment.ValueLength];
            Buffer.BlockCopy(fragment.Values, 0, Bytes, 0, fragment.ValueLength);
            IsLast = fragment.IsLast;
        }

        public bool Add(PdvFragment fragment)
        {
            // Each call allocates a new array and copies both parts into it; for example, 100
            // buffered bytes plus a 50-byte fragment give 150 bytes.
            byte[] copy = new byte[Bytes.Length + fragment.ValueLength];
            Buffer.BlockCopy(Bytes, 0, copy, 0, Bytes.Length);
            Buffer.BlockCopy(fragment.Values, 0, copy, Bytes.Length, fragment.ValueLength);
            Bytes = copy;
            IsLast = fragment.IsLast;

            return IsLast;
        }

        public static RcvBuffer SetPdvFragment(Dictionary<byte, RcvBuffer> buffers, PdvItem pdv)
        {
            if (buffers.ContainsKey(pdv.PreConID) == false)
            {
                buffers.Add(pdv.PreConID, new RcvBuffer());
            }

            RcvBuffer buffer = buffers[pdv.PreConID];
            buffer.Add(pdv.Fragment);
            
            // Once complete, the buffer leaves the dictionary, so the next fragment for that ID
            // starts a new value; the caller checks IsLast on the returned buffer.
            if (buffer.IsLast)
            {
                // バッファを解放されるようにコレクションから削除
                buffers.Remove(pdv.PreConID);
            }

            return buffer;
        }
    }
}
