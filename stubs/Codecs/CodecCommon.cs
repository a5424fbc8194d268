// Stand-in for the codec wrapper library's common part (namespace CodecCommon) that
// Themisto's JpegCode calls: ICodec and CodecException. The original wrappers are not served;
// this project holds only the members JpegCode uses.
using System;

namespace CodecCommon
{
    /// <summary>
    /// A decoder of one compressed frame. The codec reads the geometry from the codestream itself and
    /// fills a caller-sized buffer: samples interleaved by pixel, samples of more than 8 bits as two
    /// bytes little-endian. Colour components are written as coded (no colour conversion here).
    /// </summary>
    public interface ICodec
    {
        void Decode(byte[] src, byte[] dst);
    }

    public class CodecException : Exception
    {
        public CodecException(string message)
            : base(message)
        {
        }

        public CodecException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

    /// <summary>
    /// Writes decoded samples into a caller-sized buffer.
    /// </summary>
    internal static class SampleWriter
    {
        /// <summary>
        /// Gets the bytes per sample that the destination buffer has room for.
        /// </summary>
        public static int BytesPerSample(byte[] dst, int width, int height, int components)
        {
            long samples = (long)width * height * components;
            if (samples <= 0)
            {
                throw new CodecException("Invalid image size in codestream");
            }
            if (dst.Length < samples)
            {
                throw new CodecException(string.Format("Decoded image ({0}x{1}x{2}) does not fit the frame buffer", width, height, components));
            }
            return dst.Length >= samples * 2 ? 2 : 1;
        }

        public static void Put(byte[] dst, int index, int bytesPerSample, int value)
        {
            if (bytesPerSample == 1)
            {
                dst[index] = (byte)value;
            }
            else
            {
                dst[index * 2] = (byte)value;
                dst[index * 2 + 1] = (byte)(value >> 8);
            }
        }
    }
}
