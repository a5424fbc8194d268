// Stand-in for the OpenJPEG wrapper OpenJpegNET (Jpeg2000Codec) that Themisto's JpegCode calls.
// It hands the codestream on to the managed OpenJPEG port in the NuGet package
// PdfPig.Filters.Jpx.OpenJpeg, which decodes signed and unsigned data of any precision.
// OpenJPEG undoes the codestream's own component transform (RCT/ICT), so colour comes out as RGB.
using System;
using System.IO;
using CodecCommon;
using OpenJpeg;

namespace OpenJpegNET
{
    public class Jpeg2000Codec : ICodec
    {
        public void Decode(byte[] src, byte[] dst)
        {
            if (src == null || dst == null)
            {
                throw new CodecException("No buffer");
            }
            try
            {
                // a raw codestream starts with SOC SIZ (FF4F FF51), otherwise it is a JP2 file.
                bool codestream = src.Length > 1 && src[0] == 0xFF && src[1] == 0x4F;
                var cinfo = new CompressionInfo(true, codestream ? CodecFormat.Jpeg2K : CodecFormat.Jpeg2P);
                var cio = cinfo.OpenCIO(new MemoryStream(src), true);
                JPXImage image;
                if (!cinfo.SetupDecoder(cio, new DecompressionParameters()) || !cinfo.ReadHeader(out image))
                {
                    throw new CodecException("JPEG 2000: invalid header");
                }
                if (!cinfo.Decode(image) || !cinfo.EndDecompress())
                {
                    throw new CodecException("JPEG 2000: decode failed");
                }

                var comps = image.Components;
                int width = comps[0].Width;
                int height = comps[0].Height;
                int bytes = SampleWriter.BytesPerSample(dst, width, height, comps.Length);
                for (int c = 0; c < comps.Length; c++)
                {
                    int[] data = comps[c].Data;
                    if (comps[c].Width != width || comps[c].Height != height || data.Length < width * height)
                    {
                        throw new CodecException("JPEG 2000: subsampled components are not supported");
                    }
                    for (int i = 0; i < width * height; i++)
                    {
                        SampleWriter.Put(dst, i * comps.Length + c, bytes, data[i]);
                    }
                }
            }
            catch (CodecException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new CodecException("JPEG 2000 decode failed: " + e.Message, e);
            }
        }
    }
}
