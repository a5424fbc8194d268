// Stand-in for the CharLS wrapper CharLSNET (JpegLSCodec) that Themisto's JpegCode calls.
// It calls the native CharLS 2 library (Debian's libcharls2: libcharls.so.2) through its
// charls_jpegls_decoder_* C functions; where that library cannot be loaded it raises CodecException.
using System;
using System.Runtime.InteropServices;
using CodecCommon;

namespace CharLSNET
{
    public class JpegLSCodec : ICodec
    {
        private const string Lib = "libcharls.so.2";

        [StructLayout(LayoutKind.Sequential)]
        private struct FrameInfo
        {
            public uint Width;
            public uint Height;
            public int BitsPerSample;
            public int ComponentCount;
        }

        [DllImport(Lib)]
        private static extern IntPtr charls_jpegls_decoder_create();

        [DllImport(Lib)]
        private static extern void charls_jpegls_decoder_destroy(IntPtr decoder);

        [DllImport(Lib)]
        private static extern int charls_jpegls_decoder_set_source_buffer(IntPtr decoder, byte[] source, UIntPtr size);

        [DllImport(Lib)]
        private static extern int charls_jpegls_decoder_read_header(IntPtr decoder);

        [DllImport(Lib)]
        private static extern int charls_jpegls_decoder_get_frame_info(IntPtr decoder, out FrameInfo info);

        [DllImport(Lib)]
        private static extern int charls_jpegls_decoder_get_interleave_mode(IntPtr decoder, out int mode);

        [DllImport(Lib)]
        private static extern int charls_jpegls_decoder_get_destination_size(IntPtr decoder, uint stride, out UIntPtr size);

        [DllImport(Lib)]
        private static extern int charls_jpegls_decoder_decode_to_buffer(IntPtr decoder, byte[] destination, UIntPtr size, uint stride);

        [DllImport(Lib)]
        private static extern IntPtr charls_get_error_message(int error);

        public void Decode(byte[] src, byte[] dst)
        {
            if (src == null || dst == null)
            {
                throw new CodecException("No buffer");
            }
            IntPtr decoder;
            try
            {
                decoder = charls_jpegls_decoder_create();
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException || e is BadImageFormatException)
            {
                throw new CodecException("JPEG-LS decoder not available: " + e.Message, e);
            }
            if (decoder == IntPtr.Zero)
            {
                throw new CodecException("JPEG-LS decoder not available");
            }
            try
            {
                Check(charls_jpegls_decoder_set_source_buffer(decoder, src, (UIntPtr)src.Length));
                Check(charls_jpegls_decoder_read_header(decoder));
                FrameInfo info;
                Check(charls_jpegls_decoder_get_frame_info(decoder, out info));
                int mode;
                Check(charls_jpegls_decoder_get_interleave_mode(decoder, out mode));
                UIntPtr size;
                Check(charls_jpegls_decoder_get_destination_size(decoder, 0, out size));
                byte[] decoded = new byte[(long)size];
                Check(charls_jpegls_decoder_decode_to_buffer(decoder, decoded, size, 0));

                int width = (int)info.Width;
                int height = (int)info.Height;
                int components = info.ComponentCount;
                int bytes = SampleWriter.BytesPerSample(dst, width, height, components);
                int srcBytes = info.BitsPerSample > 8 ? 2 : 1;
                int pixels = width * height;
                for (int i = 0; i < pixels; i++)
                {
                    for (int c = 0; c < components; c++)
                    {
                        // interleave mode 0 (none) gives one plane per component
                        int s = mode == 0 ? c * pixels + i : i * components + c;
                        int value = srcBytes == 1 ? decoded[s] : decoded[s * 2] | (decoded[s * 2 + 1] << 8);
                        SampleWriter.Put(dst, i * components + c, bytes, value);
                    }
                }
            }
            finally
            {
                charls_jpegls_decoder_destroy(decoder);
            }
        }

        private static void Check(int error)
        {
            if (error != 0)
            {
                string message = Marshal.PtrToStringAnsi(charls_get_error_message(error));
                throw new CodecException(string.Format("JPEG-LS decode failed ({0}): {1}", error, message));
            }
        }
    }
}
