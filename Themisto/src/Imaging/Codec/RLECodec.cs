/*
 * Decodes one RLE-compressed frame. The header gives a segment count and up to fifteen segment
 * offsets, and each segment is cut out of the source and expanded to one byte per pixel. The
 * segments are then merged into the output layout. For 8-bit data they are concatenated, then
 * interleaved for RGB or YBR_FULL; for 16-bit data segment 0 supplies the high bytes and segment 1
 * the low bytes. Failures that are not DcmException are reported as CodecError, and Encode always
 * throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Themisto.Common;
using Themisto.IO;

namespace Themisto.Imaging.Codec
{
    public class RLECodec:IDcmCodec
    {
        public byte[] Decode(DcmImageInfo info, byte[] src)
        {
            try
            {
                int targetPerframeSize = info.DecodedFrameSize;
                // This is the number of bytes each segment expands to, one per pixel: a 512 by 512
                // frame with 2 bytes and 1 sample has a decoded size of 524288, giving 262144.
                int targetlength = targetPerframeSize / info.BytesAllocated / info.SamplesPerPixel;
                RLEHeader header = new RLEHeader(src);
                byte[] ret = null;
                List<byte[]> array = new List<byte[]>();


                for (int i = 0; i < header.SegmentCount; i++)
                {
                    byte[] segment = GetSegment(header, i, src);
                    array.Add(DecodeSegment(segment, targetlength));
                }

                // For 8-bit RGB the concatenated segments form R, G and B planes, which RRGGBB2RGB
                // interleaves. YBR_FULL is interleaved here directly from the three segments, and
                // any other photometric interpretation keeps the plain concatenation.
                if (info.BytesAllocated == 1)
                {
                    ret = DcmStream.Merge(array);
                    if (info.PhotometricInterpretation == DcmPhotometricInterpretation.RGB)
                    {
                        ret = RRGGBB2RGB(info, ret);
                    }
                    else if (info.PhotometricInterpretation == DcmPhotometricInterpretation.YBR_FULL)
                    {
                        ret = new byte[targetPerframeSize];
                        for (int i = 0; i < targetlength; i++)
                        {
                            ret[i * 3] = array[0][i];
                            ret[i * 3 + 1] = array[1][i];
                            ret[i * 3 + 2] = array[2][i];
                        }
                    }
                }
                else
                {
                    if (info.PhotometricInterpretation == DcmPhotometricInterpretation.RGB)
                    {
                        throw new DcmException(ErrorCode.CodecError, "RLE codec not support PhotometricInterpretation->RGB, BitAllocate->16");
                    }
                    ret = new byte[targetPerframeSize];
                    // Segment 0 holds the most significant bytes, so it supplies the second byte
                    // of each little-endian sample.
                    byte[] low = array[1];
                    byte[] high = array[0];
                  

                    for (int i = 0; i < targetlength; i++)
                    {
                        ret[i * 2] = low[i];
                        ret[i * 2 + 1] = high[i];
                    }
                }
                return ret;
            }
            catch (DcmException dex)
            {
                throw dex;
            }
            catch (Exception ex)
            {
                throw new DcmException(ErrorCode.CodecError, ex);
            }
        }

        public byte[] Encode(IDcmEncodeParameter parameter, byte[] src)
        {
            throw new NotImplementedException("RLE encode");
        }

        /// <summary>
        /// Expands PackBits-style runs. A header byte n from 0 to 127 copies the next n+1 bytes, n
        /// from -1 to -127 repeats the next byte -n+1 times, and -128 is skipped. Output stops at
        /// targetSize, and a segment that expands to less leaves the rest of the result zero. For
        /// 02 A B C FE X the output is A B C X X X.
        /// </summary>
        private byte[] DecodeSegment(byte[] segment, int targetSize)
        {
            byte[] ret = new byte[targetSize];

           
            using (MemoryStream ms = new MemoryStream())
            using (MemoryStream ins = new MemoryStream(segment))
            {
                while (ins.Position != ins.Length)
                {
                    sbyte header = (sbyte)ins.ReadByte();

                    if (header >= 0)
                    {
                        byte[] data = new byte[header+1];
                        ins.Read(data, 0, header + 1);
                        // Literal bytes are written only up to the space left, so a long run
                        // cannot push the output past targetSize.
                        ms.Write(data, 0, (int)Math.Min(data.Length, targetSize - ms.Length));
                    }
                    else if (header >= -127)
                    {
                        header = (sbyte)Math.Abs(header);
                        byte repeatData = (byte)ins.ReadByte();
                        for (int i = 0; i < header + 1 && ms.Length < targetSize; i++)
                        {
                            ms.WriteByte(repeatData);
                        }
                    }

                    if (ms.Length >= targetSize)
                    {
                        break;
                    }
                }
                Array.Copy(ms.ToArray(), ret, ms.Length);
            }

            return ret;
        }

        /// <summary>
        /// Copies segment pos out of the whole frame buffer. With a 1000-byte source and offsets 64
        /// and 500, segment 0 is 436 bytes, and the last segment runs to the end of the buffer,
        /// giving 500 bytes. Empty or negative sizes, and offsets that would read past the source,
        /// throw.
        /// </summary>
        private byte[] GetSegment(RLEHeader header, int pos, byte[] src)
        {
            int size = header.SegmentLength(pos, src.Length);
            if (size <= 0)
            {
                throw new DcmImageException(ErrorCode.CodecError, "RLE codec: invalid segment size");
            }

            int offset = header.SegmentOffset(pos);
            if (offset < 0 || offset > src.Length - size)
            {
                throw new DcmImageException(ErrorCode.CodecError, "RLE codec: invalid segment offset");
            }

            byte[] segment = new byte[size];

            Array.Copy(src, offset, segment, 0, size);

            return segment;
        }

        /// <summary>
        /// Converts planar data, which is all R, then all G, then all B, each Width*Height bytes
        /// long, into interleaved RGB: byte k of plane p goes to index 3k+p. With two pixels, R0 R1
        /// G0 G1 B0 B1 becomes R0 G0 B0 R1 G1 B1.
        /// </summary>
        public static byte[] RRGGBB2RGB(DcmImageInfo info, byte[] src)
        {
            byte[] ret = new byte[src.Length];
            int count = 0;
            int pos = 0;
            int plane = 0;

            foreach (byte value in src)
            {
                ret[pos] = value;
                pos += 3;
                // When a whole plane has been written the counter wraps to 0, and writing restarts
                // at the next channel's offset.
                count = (count + 1) % (info.Width * info.Height);
                if (count == 0)
                {
                    plane++;
                    pos = plane;
                }
            }

            return ret;
        }

        /// <summary>
        /// Reads the fixed RLE header: a little-endian segment count followed by fifteen
        /// little-endian offsets, all of which are read whatever the count is.
        /// </summary>
        private class RLEHeader
        {
            public int SegmentCount { get; private set; }
            public int[] Offset { get; private set; }
            private static readonly int MAX_SEGMENT = 15;
            
            public RLEHeader(Stream stream)
            {
                LoadHeader(stream);
            }

            public RLEHeader(byte[] src)
            {
                using (MemoryStream ms = new MemoryStream(src))
                {
                    LoadHeader(ms);
                }
            }

            private void LoadHeader(Stream stream)
            {
                SegmentCount = DcmStream.GetInteger(stream, DcmStream.eEndian.Little);
                // Counts from 0 to 15 are accepted; anything else is rejected before the offsets
                // are read.
                if (SegmentCount < 0 || SegmentCount > MAX_SEGMENT)
                {
                    throw new DcmImageException(ErrorCode.CodecError, "RLE codec: invalid segment count");
                }
                Offset = new int[MAX_SEGMENT];
                for (int i = 0; i < MAX_SEGMENT; i++)
                {
                    Offset[i] = DcmStream.GetInteger(stream, DcmStream.eEndian.Little);
                }
            }

            public int SegmentOffset(int pos)
            {
                return Offset[pos];
            }

            /// <summary>
            /// The last segment's length is measured to the end of the frame buffer, and every
            /// other segment's length to the next offset.
            /// </summary>
            public int SegmentLength(int pos, int totalLength)
            {
                if (pos == SegmentCount - 1)
                {
                    return totalLength - Offset[pos];
                }
                return Offset[pos+1] - Offset[pos];
            }
        }
    }
}
