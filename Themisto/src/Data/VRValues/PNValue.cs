/*
 * Turns a person-name value into bytes. Each PNComponent splits its text on '^', encodes each
 * piece with its DcmEncoding and joins the pieces with single '^' bytes. PNValue then joins its
 * components' bytes with single '=' bytes, in the order they were added. A component's text is
 * checked when it is constructed: more than five '^' parts or more than 64 characters throws
 * DcmException. Null text becomes empty, and Add ignores null components.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Themisto.Common;

namespace Themisto.Data.VRValues
{
    public class PNValue
    {
        public class PNComponent
        {
            public string Value{get;set;}
            public DcmEncoding Encording{get;set;}
            /// <summary>
            /// Each piece is encoded on its own, and the separators are added as raw 0x5E bytes, so
            /// every separator is one byte whatever the encoding writes. For example, "Doe^John"
            /// gives 3 bytes, then '^', then 4 bytes, 8 in all.
            /// </summary>
            public byte[] Bytes 
            {
                get
                {
                    List<byte[]> cmbytes = new List<byte[]>();
                    string[] cmstring = Value.Split('^');
                    foreach (var cmstr in cmstring)
                    {
                        var cmby = Encording.Encoding.GetBytes(cmstr);
                        cmbytes.Add(cmby);
                    }

                    return PNValue.Merge(cmbytes,  (byte)'^');
                }
            }

            public PNComponent(string value, DcmEncoding encording)
            {
                // Null text is stored as empty, so the checks and Bytes never see null.
                Value = (value == null) ? string.Empty : value;
                CheckValueFormat(Value);
                Encording = encording;
            }

            public PNComponent(string value)
            {
                Value = (value == null) ? string.Empty : value;
                CheckValueFormat(Value);
                // Without an encoding argument, the component uses DcmEncoding.DEFAULT.
                Encording = DcmEncoding.DEFAULT;
            }

            /// <summary>
            /// Never returns false: it either throws or returns true. For example, "A^B^C^D^E^F"
            /// splits into 6 parts and throws. The 64 limit counts characters, not encoded bytes.
            /// </summary>
            public static bool CheckValueFormat(string value)
            {
                if (value.Split('^').Length > 5)
                {
                    throw new DcmException(ErrorCode.InvalidData, "component too long. 5 component maximum");
                }

                if (value.Length > 64)
                {
                    throw new DcmException(ErrorCode.InvalidData, "too long. 64 chars maximum");
                }

                return true;
            }
        }

        /// <summary>
        /// An empty group gives an empty array, because Merge of an empty list allocates zero
        /// bytes.
        /// </summary>
        public byte[] Bytes
        {
            get
            {
                List<byte[]> bytes = new List<byte[]>();
                foreach (var cp in group)
                {
                    bytes.Add(cp.Bytes);
                }
                return Merge(bytes,(byte)'='); 
            }
        }

        private List<PNComponent> group = new List<PNComponent>();

        public PNValue()
        {
            
        }

        public PNValue(string name)
        {
            if (name != null)
            {
                // A null name leaves the group empty instead of adding an empty component.
                Add(new PNComponent(name));
            }
        }
        
        public PNValue(PNComponent componet)
        {
            Add(componet);
        }

        public PNValue(PNComponent[] components)
        {
            if(components != null)
            {
                foreach(var cm in components)
                {
                    Add(cm);
                }
            }
        }

        public void Add(PNComponent componet)
        {
            if (componet != null)
            {
                group.Add(componet);
            }
        }

        /// <summary>
        /// Puts the delimiter between arrays only, never after the last one. For lengths 2 and 3
        /// the buffer is 2+3+1=6. After the first copy, offset 2 is not 6, so the delimiter goes at
        /// index 2. After the second copy, offset is 6 and nothing more is written. With a null
        /// delimiter the arrays are simply concatenated.
        /// </summary>
        private static byte[] Merge(List<byte[]> bytes, byte? delimiter)
        {
            int delimiter_length = delimiter == null ? 0 : Math.Max(0, bytes.Count -1);
            byte[] buffer = new byte[bytes.Sum(arr => arr.Length) + delimiter_length];

            int offset = 0;
            foreach (var array in bytes)
            {
                Buffer.BlockCopy(array, 0, buffer, offset, array.Length);
                offset += array.Length;
                if(offset != buffer.Length && delimiter != null)
                {
                    buffer[offset++]= (byte)delimiter;
                }
            }

            return buffer;
        }
    }
}
