/*
 * Holds a byte buffer with a declared byte order and converts it to and from numbers and strings.
 * BitConverter always works in machine order, so reads copy the buffer and reverse each fixed-size
 * unit when the declared order differs from the machine's. Add methods first put ushort and uint
 * values into the declared order, then replace the buffer with a new, longer array. Static helpers
 * read exact byte counts from a Stream and apply the same swap rule. They rethrow DcmException and
 * wrap any other failure in a DcmException with GeneralException.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Linq;

using Themisto.Common;
using System.Collections;

namespace Themisto.IO
{
    public class DcmStream
    {
        public enum eEndian
        {
            Little = 0x00
            , Big = 0x01
        };

        public eEndian Endian
        {
            get;
            private set;
        }

        /// <summary>
        /// Add replaces this array rather than writing into it.
        /// </summary>
        public byte[] Bytes { get; private set; }

        public int Length
        {
            get
            {
                return Bytes.Length;
            }
        }

        /// <summary>
        /// Set once, from Endian, in the constructors. It is true when the declared order differs
        /// from LocalMachineEndian.
        /// </summary>
        private bool bNeedSwap;

        public DcmStream(eEndian endian)
        {
            Endian = endian;
            Bytes = new byte[] { };

            bNeedSwap = NeedSwap(Endian);
        }

        /// <summary>
        /// Pads odd-length input to an even length. With 5 input bytes, a 6-byte buffer is made,
        /// byte 5 is set to padding and bytes 0 to 4 are copied in. Even-length input is copied
        /// unchanged.
        /// </summary>
        public DcmStream(byte[] bytes, eEndian endian, byte padding)
        {
            Endian = endian;
            bNeedSwap = NeedSwap(Endian);

            int len = bytes.Count();
            if ((len % 2) == 1)
            {
                len += 1;
            }

            byte[] buffer = new byte[len];
            if (len != bytes.Count())
            {
                buffer[len - 1] = padding;
            }

            // The copy covers only the first len-1 bytes in the padded case, so the padding byte
            // written before it survives.
            bytes.CopyTo(buffer, 0);
            Bytes = buffer;
        }

        public DcmStream(byte[] bytes, eEndian endian)
        {
            Endian = endian;
            bNeedSwap = NeedSwap(Endian);

            int len = bytes.Count();
            // The input is copied, so later changes to the caller's array do not reach this
            // stream.
            Bytes = new byte[len];

            bytes.CopyTo(Bytes, 0);
        }

        public DcmStream(DcmStream src)
        {
            Bytes = new byte[src.Length];
            src.Bytes.CopyTo(Bytes, 0);

            Endian = src.Endian;
            bNeedSwap = NeedSwap(Endian);
        }

        /// <summary>
        /// The bytes are in machine order and Endian is set to the machine's order, so bNeedSwap is
        /// false.
        /// </summary>
        public DcmStream(ushort value)
        {
            Bytes = BitConverter.GetBytes(value);

            Endian = BitConverter.IsLittleEndian == true ? eEndian.Little : eEndian.Big;
            bNeedSwap = NeedSwap(Endian);
        }

        public DcmStream(int value)
        {
            Bytes = BitConverter.GetBytes(value);

            Endian = BitConverter.IsLittleEndian == true ? eEndian.Little : eEndian.Big;
            bNeedSwap = NeedSwap(Endian);
        }

        /// <summary>
        /// Encodes as ASCII and pads to even length, so "ABC" becomes 4 bytes ending in padding.
        /// This constructor does not assign Endian or bNeedSwap, so they keep their defaults,
        /// Little and false.
        /// </summary>
        public DcmStream(string value, byte padding)
        {
            byte[] src = Encoding.ASCII.GetBytes(value);

            int len = src.Count();

            if ((len % 2) == 1)
            {
                len += 1;
            }

            byte[] buffer = new byte[len];

            if (len != src.Count())
            {
                buffer[len - 1] = padding;
            }

            src.CopyTo(buffer, 0);
            Bytes = buffer;
        }

        public void Add(byte value)
        {
            byte[] buffer = new byte[] { value };
            Add(buffer);
        }

        /// <summary>
        /// Each call allocates a new array of the combined length and copies both parts.
        /// </summary>
        public void Add(byte[] value)
        {
            byte[] buffer = new byte[Bytes.Length + value.Length];

            System.Buffer.BlockCopy(Bytes, 0, buffer, 0, Bytes.Length);
            System.Buffer.BlockCopy(value, 0, buffer, Bytes.Length, value.Length);

            Bytes = buffer;
        }

        /// <summary>
        /// Bytes are reversed when the declared order is not the machine's. For example, with Big
        /// declared on a little-endian machine, 0x0102 comes from GetBytes as 02 01 and is appended
        /// as 01 02.
        /// </summary>
        public void Add(ushort value)
        {
            byte[] buffer = BitConverter.GetBytes(value);
            if (bNeedSwap)
            {
                Array.Reverse(buffer);
            }
            Add(buffer);
        }

        public void Add(uint value)
        {
            byte[] buffer = BitConverter.GetBytes(value);
            if (bNeedSwap)
            {
                Array.Reverse(buffer);
            }
            Add(buffer);
        }

        public int ToIntValue()
        {
            // Only the first 4 bytes of the swapped copy are read. A buffer shorter than 4 bytes
            // makes BitConverter throw.
            return ToIntValue(ReadByte(bNeedSwap, 4));
        }

        public int[] ToIntValues()
        {
            // The count is Length / 4, so for a 10-byte buffer two ints are returned and the last
            // 2 bytes are ignored.
            return ToIntValues(ReadByte(bNeedSwap, 4));
        }


        public uint ToUintValue()
        {
            return ToUIntValue(ReadByte(bNeedSwap, 4));
        }

        public uint[] ToUintValues()
        {
            return ToUIntValues(ReadByte(bNeedSwap, 4));
        }

        public short ToShortValue()
        {
            return ToShortValue(ReadByte(bNeedSwap, 2));
        }

        public short[] ToShortValues()
        {
            return ToShortValues(ReadByte(bNeedSwap, 2));
        }

        public ushort ToUShortValue()
        {
            return ToUShortValue(ReadByte(bNeedSwap, 2));
        }

        public ushort[] ToUShortValues()
        {
            return ToUShortValues(ReadByte(bNeedSwap, 2));
        }

        public float ToFloatValue()
        {
            return ToFloatValue(ReadByte(bNeedSwap, 4));
        }

        public float[] ToFloatValues()
        {
            return ToFloatValues(ReadByte(bNeedSwap, 4));
        }

        public double ToDoubleValue()
        {
            return ToDoubleValue(ReadByte(bNeedSwap, 8));
        }

        public double[] ToDoubleValues()
        {
            return ToDoubleValues(ReadByte(bNeedSwap, 8));
        }

        public string ToStringValue()
        {
            // Decodes the whole buffer as ASCII, including any padding byte.
            return Encoding.ASCII.GetString(Bytes);
        }

        /// <summary>
        /// Exceptions from the given encoder are wrapped as DcmException with InvalidData.
        /// </summary>
        public string ToStringValue(Encoding encoder)
        {
            try
            {
                return encoder.GetString(Bytes);
            }
            catch (Exception e)
            {
                throw new DcmException(ErrorCode.InvalidData, e);
            }
        }

        /// <summary>
        /// Reverses the whole buffer as one unit, not per value, so 01 02 03 04 becomes 04 03 02
        /// 01. This matches buffers that hold a single value, such as those built from one ushort
        /// or int.
        /// </summary>
        public byte[] GetBytes(eEndian endian)
        {
            var bytes = new byte[Bytes.Length];
            Array.Copy(Bytes, bytes, Bytes.Length);

            if (NeedSwap(endian))
            {
                Array.Reverse(bytes);
            }
            return bytes;
        }

        public byte[] GetBytes(int len)
        {
            // A negative len means the whole buffer. A len greater than Length makes the index
            // throw.
            len = (len < 0) ? Bytes.Length : len;

            List<byte> res_bytes = new List<byte>(len);
            for (int nIdx = 0; nIdx < len; nIdx++)
            {
                res_bytes.Add(Bytes[nIdx]);
            }

            return res_bytes.ToArray();
        }

        public static eEndian LocalMachineEndian()
        {
            return BitConverter.IsLittleEndian == false ? eEndian.Big : eEndian.Little;
        }

        private static bool NeedSwap(eEndian Endian)
        {
            return (LocalMachineEndian() != Endian);
        }

        private static int ToIntValue(byte[] buffer)
        {
            return BitConverter.ToInt32(buffer, 0);
        }

        private static int[] ToIntValues(byte[] buffer)
        {
            int count = buffer.Length / 4;
            int[] retVal = new int[count];

            for (int i = 0; i < count; i++)
            {
                retVal[i] = BitConverter.ToInt32(buffer, i * 4);
            }

            return retVal;
        }

        private static uint ToUIntValue(byte[] buffer)
        {
            return BitConverter.ToUInt32(buffer, 0);
        }

        private static uint[] ToUIntValues(byte[] buffer)
        {
            int count = buffer.Length / 4;
            uint[] retVal = new uint[count];

            for (int i = 0; i < count; i++)
            {
                retVal[i] = BitConverter.ToUInt32(buffer, i * 4);
            }

            return retVal;
        }

        private static short ToShortValue(byte[] buffer)
        {
            return BitConverter.ToInt16(buffer, 0);
        }

        private static short[] ToShortValues(byte[] buffer)
        {
            int count = buffer.Length / 2;
            short[] retVal = new short[count];

            for (int i = 0; i < count; i++)
            {
                retVal[i] = BitConverter.ToInt16(buffer, i * 2);
            }

            return retVal;
        }

        private static ushort ToUShortValue(byte[] buffer)
        {
            return BitConverter.ToUInt16(buffer, 0);
        }

        private static ushort[] ToUShortValues(byte[] buffer)
        {
            int count = buffer.Length / 2;
            ushort[] retVal = new ushort[count];

            for (int i = 0; i < count; i++)
            {
                retVal[i] = BitConverter.ToUInt16(buffer, i * 2);
            }

            return retVal;
        }

        private static float ToFloatValue(byte[] buffer)
        {
            return BitConverter.ToSingle(buffer, 0);
        }

        private static float[] ToFloatValues(byte[] buffer)
        {
            int count = buffer.Length / 4;
            float[] retVal = new float[count];

            for (int i = 0; i < count; i++)
            {
                retVal[i] = BitConverter.ToSingle(buffer, i * 4);
            }

            return retVal;
        }

        private static double ToDoubleValue(byte[] buffer)
        {
            return BitConverter.ToDouble(buffer, 0);
        }

        private static double[] ToDoubleValues(byte[] buffer)
        {
            int count = buffer.Length / 8;
            double[] retVal = new double[count];

            for (int i = 0; i < count; i++)
            {
                retVal[i] = BitConverter.ToDouble(buffer, i * 8);
            }

            return retVal;
        }

        private byte[] ReadByte(bool bSwap, int unit)
        {
            byte[] retVal = new byte[Bytes.Length];
            Bytes.CopyTo(retVal, 0);

            if (bSwap == true)
            {
                // Reverses each full unit in place. A trailing partial unit is left as is: with 6
                // bytes and unit 4, only bytes 0 to 3 are reversed, because 4+4 exceeds 6.
                for (int i = 0; i + unit <= retVal.Length; i += unit)
                {
                    Array.Reverse(retVal, i, unit);
                }
            }
            return retVal;
        }

        private static byte[] ReadExact(Stream input, int length)
        {
            // Rejects a negative length, and on seekable streams a length beyond the bytes
            // remaining, before allocating.
            if (length < 0 || (input.CanSeek && length > input.Length - input.Position))
            {
                throw new DcmException(ErrorCode.InvalidData, string.Format("Invalid data len:[{0}]", length));
            }

            byte[] dst = new byte[length];
            int offset = 0;
            // Loops because Stream.Read may return fewer bytes than asked for. A return of 0 means
            // end of stream and throws.
            while (offset < length)
            {
                int read = input.Read(dst, offset, length - offset);
                if (read <= 0)
                {
                    throw new DcmException(ErrorCode.InvalidData, string.Format("Unexpected end of stream. len:[{0}]", length));
                }
                offset += read;
            }

            return dst;
        }

        public static byte[] GetBytes(Stream input, int length)
        {
            try
            {
                return ReadExact(input, length);
            }
            catch (DcmException e)
            {
                throw e;
            }
            catch (Exception e)
            {
                throw new DcmException(ErrorCode.GeneralException, e);
            }
        }

        public static ushort GetUShort(Stream input, eEndian endian)
        {
            try
            {
                byte[] dst = ReadExact(input, 2);

                if (NeedSwap(endian))
                {
                    Array.Reverse(dst);
                }

                return ToUShortValue(dst);
            }
            catch (DcmException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new DcmException(ErrorCode.GeneralException, e);
            }
        }

        public static int GetInteger(Stream input, eEndian endian)
        {
            try
            {
                byte[] dst = ReadExact(input, 4);

                if (NeedSwap(endian))
                {
                    Array.Reverse(dst);
                }
                return ToIntValue(dst);
            }
            catch (DcmException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new DcmException(ErrorCode.GeneralException, e);
            }
        }

        /// <summary>
        /// Wraps the array in a MemoryStream so it can use the Stream overload.
        /// </summary>
        public static int GetInteger(byte[] input, eEndian endian, int len)
        {
            using (MemoryStream input_stream = new MemoryStream(input))
            {
                return GetInteger(input_stream, endian, len);
            }
        }

        public static int GetInteger(Stream input, eEndian endian, int len)
        {
            try
            {
                // All len bytes are read before the size check, so an unsupported len still
                // advances the stream.
                byte[] dst = ReadExact(input, len);

                if (NeedSwap(endian))
                {
                    Array.Reverse(dst);
                }

                // A len of 4 reads an Int32. A len of 2 reads an Int16, sign-extended to int, so
                // FF FF gives -1. Any other len throws InvalidData.
                if (len * 8 == 32)
                {
                    return BitConverter.ToInt32(dst, 0);
                }
                else if (len * 8 == 16)
                {
                    return BitConverter.ToInt16(dst, 0);
                }
                else
                {
                    throw new DcmException(ErrorCode.InvalidData, string.Format("Invalid data len:[{0}]", len));
                }
            }
            catch (DcmException e)
            {
                throw e;
            }
            catch (Exception e)
            {
                throw new DcmException(ErrorCode.GeneralException, e);
            }
        }

        public static uint GetUint(Stream input, eEndian endian)
        {
            try
            {
                byte[] dst = ReadExact(input, 4);

                if (NeedSwap(endian))
                {
                    Array.Reverse(dst);
                }

                return ToUIntValue(dst);
            }
            catch (DcmException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new DcmException(ErrorCode.GeneralException, e);
            }
        }

        public static string GetString(Stream input, int len)
        {
            try
            {
                byte[] dst = ReadExact(input, len);

                // Exactly len bytes are decoded as ASCII, with no trimming of padding.
                return Encoding.ASCII.GetString(dst);
            }
            catch (DcmException e)
            {
                throw e;
            }
            catch (Exception e)
            {
                throw new DcmException(ErrorCode.GeneralException, e);
            }
        }

        /// <summary>
        /// Plain concatenation in enumeration order, with no delimiter. The sequence is enumerated
        /// twice, once to size the buffer and once to copy.
        /// </summary>
        public static byte[] Merge(IEnumerable<byte[]> bytes)
        {
            byte[] buffer = new byte[bytes.Sum(arr => arr.Length)];

            int offset = 0;
            foreach (var array in bytes)
            {
                Buffer.BlockCopy(array, 0, buffer, offset, array.Length);
                offset += array.Length;
            }

            return buffer;
        }
    }
}
