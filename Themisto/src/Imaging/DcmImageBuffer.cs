using System;
using Themisto.Common;
using Themisto.Imaging.Pipeline;

namespace Themisto.Imaging
{
    /// <summary>
    /// Samples of one frame, one int per pixel: the stored value for grayscale,
    /// a packed ColorSpace.RGB value for colour (RGB, YBR and PALETTE COLOR).
    /// </summary>
    /// <remarks>
    /// This is the one place where colour is converted to RGB: codecs hand on the components as
    /// coded, so YBR_FULL, YBR_FULL_422 and YBR_PARTIAL_422 are converted here, while YBR_RCT and
    /// YBR_ICT are taken as RGB because the JPEG 2000 decoder undoes its own component transform.
    /// </remarks>
    public class DcmImageBuffer : IDcmImageBuffer
    {
        private int[] pixels;
        private bool isColor;
        private int min;
        private int max;

        public int Row { get; private set; }

        public int Column { get; private set; }

        public int Length
        {
            get { return pixels == null ? 0 : pixels.Length; }
        }

        /// <summary>
        /// Gets samples, row by row.
        /// </summary>
        public int[] Pixels
        {
            get { return pixels; }
        }

        public bool IsColor
        {
            get { return isColor; }
        }

        public DcmImageBuffer()
        {
        }

        /// <summary>
        /// Constructor for a plane made of other buffers' samples.
        /// </summary>
        public DcmImageBuffer(int row, int column, int[] pixels, bool isColor)
        {
            this.Row = row;
            this.Column = column;
            this.pixels = pixels;
            this.isColor = isColor;
            SetRange();
        }

        public void Load(DcmImageInfo info, byte[] decodedBytes)
        {
            Row = info.Height;
            Column = info.Width;
            int count = Row * Column;
            pixels = new int[count];
            isColor = !info.IsGrayscale;
            var pi = info.PhotometricInterpretation;
            int bytes = info.BytesAllocated;

            if (info.IsGrayscale || pi.IsPalette)
            {
                if (decodedBytes.Length < count * bytes)
                    throw new DcmImageException(ErrorCode.InvalidImageData, "Pixel data is shorter than a frame");

                int shift = info.HighBits + 1 - info.BitsStored;
                long mask = (1L << info.BitsStored) - 1;
                long sign = 1L << (info.BitsStored - 1);
                for (int i = 0; i < count; i++)
                {
                    long value = (long)(uint)GetSample(decodedBytes, i, bytes);
                    value = (value >> shift) & mask;
                    if (info.IsSigned && (value & sign) != 0)
                        value -= (mask + 1);
                    pixels[i] = (int)value;
                }
                if (pi.IsPalette)
                {
                    var palette = info.DcmPalette;
                    for (int i = 0; i < count; i++)
                    {
                        byte index = (byte)pixels[i];
                        pixels[i] = ColorSpace.RGB(palette.GetRValue(index), palette.GetGValue(index), palette.GetBValue(index));
                    }
                }
            }
            else
            {
                byte[] src = decodedBytes;
                int samples = count * 3;
                if (pi == DcmPhotometricInterpretation.YBR_FULL_422 && !info.IsCompressed)
                {
                    src = Expand422(decodedBytes, count, bytes);
                }
                else if (info.PlanarConfiguration == DcmImageInfo.ePlanarConfiguration.RRGGBB && !info.IsCompressed)
                {
                    // codecs give pixel-interleaved samples; native data may be one plane per colour
                    src = bytes == 1 ? ColorSpace.RRGGBB2RGB(Column, Row, decodedBytes) : RRGGBB2RGB(decodedBytes, count, bytes);
                }
                if (src.Length < samples * bytes)
                    throw new DcmImageException(ErrorCode.InvalidImageData, "Pixel data is shorter than a frame");

                int shift = Math.Max(0, info.BitsStored - 8);
                bool full = pi == DcmPhotometricInterpretation.YBR_FULL || pi == DcmPhotometricInterpretation.YBR_FULL_422
                            || pi == DcmPhotometricInterpretation.YBR_PARTIAL_422;
                for (int i = 0; i < count; i++)
                {
                    int c0 = GetSample(src, i * 3, bytes) >> shift;
                    int c1 = GetSample(src, i * 3 + 1, bytes) >> shift;
                    int c2 = GetSample(src, i * 3 + 2, bytes) >> shift;
                    pixels[i] = full ? ColorSpace.YbrFullToRgb(c0, c1, c2) : ColorSpace.RGB(c0, c1, c2);
                }
            }
            SetRange();
        }

        /// <summary>
        /// Gets display bytes of the frame (not padded): one byte per pixel for grayscale, B,G,R for colour.
        /// </summary>
        public byte[] GetPixels(IPipeline pipeline)
        {
            int count = Length;
            byte[] dst;
            if (!isColor)
            {
                byte[] lut = new byte[max - min + 1];
                for (int i = 0; i < lut.Length; i++)
                {
                    lut[i] = pipeline.Convert(min + i);
                }
                dst = new byte[count];
                for (int i = 0; i < count; i++)
                {
                    dst[i] = lut[pixels[i] - min];
                }
            }
            else
            {
                byte[] lut = new byte[256];
                for (int i = 0; i < 256; i++)
                {
                    lut[i] = pipeline.Convert((byte)i);
                }
                dst = new byte[count * 3];
                for (int i = 0; i < count; i++)
                {
                    int value = pixels[i];
                    dst[i * 3] = lut[value & 0xFF];
                    dst[i * 3 + 1] = lut[(value >> 8) & 0xFF];
                    dst[i * 3 + 2] = lut[(value >> 16) & 0xFF];
                }
            }
            return dst;
        }

        private void SetRange()
        {
            min = 0;
            max = 0;
            if (isColor || pixels == null || pixels.Length == 0)
                return;
            min = int.MaxValue;
            max = int.MinValue;
            foreach (int value in pixels)
            {
                if (value < min)
                    min = value;
                if (value > max)
                    max = value;
            }
        }

        /// <summary>
        /// Gets a sample in the byte order of this machine: DataElement.Values holds it, and the codecs write little-endian.
        /// </summary>
        private static int GetSample(byte[] src, int index, int bytes)
        {
            if (bytes == 1)
                return src[index];
            if (bytes == 2)
                return BitConverter.ToUInt16(src, index * 2);
            return BitConverter.ToInt32(src, index * 4);
        }

        private static byte[] RRGGBB2RGB(byte[] src, int count, int bytes)
        {
            byte[] dst = new byte[count * 3 * bytes];
            for (int i = 0; i < count; i++)
            {
                for (int c = 0; c < 3; c++)
                {
                    Array.Copy(src, (c * count + i) * bytes, dst, (i * 3 + c) * bytes, bytes);
                }
            }
            return dst;
        }

        /// <summary>
        /// Native YBR_FULL_422: Y1 Y2 Cb Cr for each pair of pixels.
        /// </summary>
        private static byte[] Expand422(byte[] src, int count, int bytes)
        {
            byte[] dst = new byte[count * 3 * bytes];
            for (int i = 0; i < count; i++)
            {
                int pair = (i / 2) * 4;
                Array.Copy(src, (pair + (i % 2)) * bytes, dst, (i * 3) * bytes, bytes);
                Array.Copy(src, (pair + 2) * bytes, dst, (i * 3 + 1) * bytes, bytes);
                Array.Copy(src, (pair + 3) * bytes, dst, (i * 3 + 2) * bytes, bytes);
            }
            return dst;
        }
    }
}
