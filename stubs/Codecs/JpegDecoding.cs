// Stand-in for the libjpeg wrappers libJpeg8NET, libJpeg12NET and libJpeg16NET (JpegCodec) that
// Themisto's JpegCode calls. Each hands the codestream on to the NuGet package JpegLibrary, which
// decodes 8/12-bit DCT (baseline, extended) and 2..16-bit lossless (process 14) JPEG.
using System;
using CodecCommon;
using JpegLibrary;

namespace CodecCommon
{
    internal static class JpegLibraryDecoder
    {
        /// <summary>
        /// Decodes a JPEG codestream whose precision is at most maxPrecision bits.
        /// </summary>
        public static void Decode(byte[] src, byte[] dst, int maxPrecision)
        {
            if (src == null || dst == null)
            {
                throw new CodecException("No buffer");
            }
            try
            {
                var decoder = new JpegDecoder();
                decoder.SetInput(src);
                decoder.Identify();
                if (decoder.Precision > maxPrecision)
                {
                    throw new CodecException(string.Format("JPEG precision {0} exceeds {1} bits", decoder.Precision, maxPrecision));
                }
                int width = decoder.Width;
                int height = decoder.Height;
                int components = decoder.NumberOfComponents;
                int bytes = SampleWriter.BytesPerSample(dst, width, height, components);
                bool lossless = decoder.StartOfFrame == JpegMarker.StartOfFrame3;
                int max = (1 << decoder.Precision) - 1;
                int predictor = lossless ? PatchPredictor(ref src) : 1;
                if (predictor != 1)
                {
                    decoder = new JpegDecoder();
                    decoder.SetInput(src);
                    decoder.Identify();
                }
                decoder.SetOutputWriter(new Writer(dst, width, height, components, bytes, lossless ? -1 : max));
                decoder.Decode();
                if (predictor != 1)
                {
                    Repredict(dst, width, height, components, bytes, predictor, max);
                }
            }
            catch (CodecException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new CodecException("JPEG decode failed: " + e.Message, e);
            }
        }

        /// <summary>
        /// JpegLibrary 0.4.32 predicts the first row of a lossless scan with the scan's predictor
        /// instead of the left neighbour, so only predictor 1 decodes right. A scan with another
        /// predictor is decoded as predictor 1 (the codestream is copied with its selection value
        /// set to 1) and predicted again by Repredict. Returns the scan's predictor.
        /// </summary>
        private static int PatchPredictor(ref byte[] src)
        {
            int predictor = 1;
            byte[] patched = null;
            for (int i = 0; i + 3 < src.Length; i++)
            {
                if (src[i] != 0xFF)
                    continue;
                byte marker = src[i + 1];
                if (marker == 0xDD)
                {
                    // restart intervals reset the prediction: leave those to JpegLibrary
                    return 1;
                }
                if (marker == 0xDA)
                {
                    int ns = src[i + 4];
                    int ss = i + 5 + ns * 2;
                    if (ss + 2 >= src.Length || (src[ss + 2] & 0x0F) != 0 || src[ss] < 2 || src[ss] > 7)
                        return 1;
                    predictor = src[ss];
                    patched = (byte[])src.Clone();
                    patched[ss] = 1;
                    break;
                }
                if (marker >= 0xC0 && marker != 0xD8 && marker != 0x01 && (marker < 0xD0 || marker > 0xD7))
                {
                    // skip the marker segment
                    i += 1 + ((src[i + 2] << 8) | src[i + 3]);
                }
            }
            if (patched != null)
                src = patched;
            return predictor;
        }

        /// <summary>
        /// Turns samples decoded with predictor 1 into samples of the given predictor:
        /// the differences are recovered and added to the right prediction (ITU T.81 H.1.2.1).
        /// </summary>
        private static void Repredict(byte[] dst, int width, int height, int components, int bytes, int predictor, int max)
        {
            int modulo = bytes == 1 ? 0xFF : 0xFFFF;
            int[] decoded = new int[width * height];
            int[] result = new int[width * height];
            for (int c = 0; c < components; c++)
            {
                for (int i = 0; i < decoded.Length; i++)
                {
                    int index = i * components + c;
                    decoded[i] = bytes == 1 ? dst[index] : dst[index * 2] | (dst[index * 2 + 1] << 8);
                }
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        int i = y * width + x;
                        if (y == 0 || x == 0)
                        {
                            // first row and column: the same prediction as predictor 1
                            result[i] = decoded[i];
                            continue;
                        }
                        int diff = decoded[i] - decoded[i - 1];
                        int ra = result[i - 1];
                        int rb = result[i - width];
                        int rc = result[i - width - 1];
                        int px;
                        switch (predictor)
                        {
                            case 2: px = rb; break;
                            case 3: px = rc; break;
                            case 4: px = ra + rb - rc; break;
                            case 5: px = ra + ((rb - rc) >> 1); break;
                            case 6: px = rb + ((ra - rc) >> 1); break;
                            default: px = (ra + rb) >> 1; break;
                        }
                        result[i] = (px + diff) & modulo & max;
                    }
                }
                for (int i = 0; i < result.Length; i++)
                {
                    SampleWriter.Put(dst, i * components + c, bytes, result[i]);
                }
            }
        }

        private class Writer : JpegBlockOutputWriter
        {
            private readonly byte[] dst;
            private readonly int width;
            private readonly int height;
            private readonly int components;
            private readonly int bytes;
            private readonly int max;

            /// <param name="max">largest sample of a DCT process (values are clamped to it), -1 for lossless</param>
            public Writer(byte[] dst, int width, int height, int components, int bytes, int max)
            {
                this.dst = dst;
                this.width = width;
                this.height = height;
                this.components = components;
                this.bytes = bytes;
                this.max = max;
            }

            public override void WriteBlock(ref short blockRef, int componentIndex, int x, int y)
            {
                for (int row = 0; row < 8 && y + row < height; row++)
                {
                    for (int col = 0; col < 8 && x + col < width; col++)
                    {
                        int value = System.Runtime.CompilerServices.Unsafe.Add(ref blockRef, row * 8 + col);
                        if (max < 0)
                        {
                            value = (ushort)value;
                        }
                        else
                        {
                            value = Math.Max(0, Math.Min(max, value));
                        }
                        SampleWriter.Put(dst, ((y + row) * width + x + col) * components + componentIndex, bytes, value);
                    }
                }
            }
        }
    }
}

namespace libJpeg8NET
{
    /// <summary>
    /// 8-bit JPEG (baseline, extended, lossless).
    /// </summary>
    public class JpegCodec : ICodec
    {
        public void Decode(byte[] src, byte[] dst)
        {
            JpegLibraryDecoder.Decode(src, dst, 8);
        }
    }
}

namespace libJpeg12NET
{
    /// <summary>
    /// 12-bit JPEG (extended).
    /// </summary>
    public class JpegCodec : ICodec
    {
        public void Decode(byte[] src, byte[] dst)
        {
            JpegLibraryDecoder.Decode(src, dst, 12);
        }
    }
}

namespace libJpeg16NET
{
    /// <summary>
    /// JPEG up to 16 bits (lossless).
    /// </summary>
    public class JpegCodec : ICodec
    {
        public void Decode(byte[] src, byte[] dst)
        {
            JpegLibraryDecoder.Decode(src, dst, 16);
        }
    }
}
