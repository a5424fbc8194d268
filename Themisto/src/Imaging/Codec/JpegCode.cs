/*
 * Decompresses JPEG-family pixel data for one transfer syntax. Decode picks a codec library from
 * the syntax UID, and for the classic JPEG processes also from BitsStored. It has the codec fill a
 * buffer sized by DecodedFrameSize and turns CodecException into DcmImageException with
 * CodecError. Encode throws NotSupportedException on every call. IsJpegEncode is a separate static
 * test of whether a UID is one of the nine JPEG syntaxes listed.
 */
using System;
using CharLSNET;
using CodecCommon;
using libJpeg16NET;
using libJpeg12NET;
using libJpeg8NET;
using OpenJpegNET;
using Themisto.Common;
using Themisto.Data;

namespace Themisto.Imaging.Codec
{
    public class JpegCode : IDcmCodec
    {
        public static bool IsJpegEncode(string uid)
        {
            // A null or unlisted UID falls through to false.
            if (uid == DcmUID.JPEG2000ImageCompression.UID
                 || uid == DcmUID.JPEG2000ImageCompressionLosslessOnly.UID
                 || uid == DcmUID.JPEGBaselineProcess1.UID
                 || uid == DcmUID.JPEGLosslessNonHierarchicalProcess14.UID
                 || uid == DcmUID.JPEGLosslessProcess14SV1.UID
                 || uid == DcmUID.JPEGLSLosslessImageCompression.UID
                 || uid == DcmUID.JPEGLSLossyNearLosslessImageCompression.UID
                 || uid == DcmUID.JPEGExtendedProcess2_4.UID
                 || uid == DcmUID.JPEGExtendedProcess3_5.UID)
            {
                return true;
            }

            return false;
        }

        public DcmTransferSyntax TransferSyntax
        {
            get;
            private set;
        }

        public JpegCode(DcmTransferSyntax transfersyntax)
        {
            TransferSyntax = transfersyntax;
        }

        public byte[] Decode(DcmImageInfo info, byte[] src)
        {
            if (src == null || src.Length == 0)
            {
                throw new DcmImageException(ErrorCode.InvalidImageData, "Image buffer is null or empty");
            }

            var codec = GetCodec(info, TransferSyntax);

            if (codec == null)
            {
                throw new DcmImageException(ErrorCode.CodecError, string.Format("Not supported transfer syntax:{0}", TransferSyntax.ToString()));
            }

            // The output size comes from the image info, so the info must describe the frame being
            // decoded.
            byte[] decode = new byte[info.DecodedFrameSize];
            try
            {
                // Only CodecException is translated here; any other exception from the codec
                // passes through unchanged.
                codec.Decode(src, decode);
            }
            catch (CodecException e)
            {
                throw new DcmImageException(ErrorCode.CodecError, e.Message);
            }

            return decode;
        }

        public byte[] Encode(IDcmEncodeParameter parameter, byte[] src)
        {
            throw new NotSupportedException("Encoding is not supported");
        }

        /// <summary>
        /// JPEG 2000 and JPEG-LS each map to one codec whatever the bit depth. The extended
        /// processes choose among 8, 12 and 16-bit libraries. Every other UID, including baseline
        /// and lossless, reaches the last branch.
        /// </summary>
        private ICodec GetCodec(DcmImageInfo info, DcmTransferSyntax transfersyntax)
        {
            var tsuid = transfersyntax.Uid;

            if (tsuid == DcmUID.JPEG2000ImageCompression.UID
                || tsuid == DcmUID.JPEG2000ImageCompressionLosslessOnly.UID)
            {
                return new Jpeg2000Codec();
            }
            else if (tsuid == DcmUID.JPEGLSLosslessImageCompression.UID
                     || tsuid == DcmUID.JPEGLSLossyNearLosslessImageCompression.UID)
            {
                return new JpegLSCodec();
            }
            else if (tsuid == DcmUID.JPEGExtendedProcess2_4.UID
                || tsuid == DcmUID.JPEGExtendedProcess3_5.UID)
            {
                // For example, BitsStored 10 selects the 12-bit library here. Above 16, it throws
                // UnsupportedTransferSyntax.
                if (info.BitsStored <= 8)
                {
                    return new libJpeg8NET.JpegCodec();
                }
                else if (info.BitsStored <= 12)
                {
                    return new libJpeg12NET.JpegCodec();
                }
                else if (info.BitsStored <= 16)
                {
                    return new libJpeg16NET.JpegCodec();
                }

                throw new DcmImageException(ErrorCode.UnsupportedTransferSyntax, string.Format("Unable to create codec. bits stored == {0}", info.BitsStored));

            }
            else
            {
                // This branch has no 12-bit step, so BitsStored 12 gets the 16-bit library.
                if (info.BitsStored <= 8)
                {
                    return new libJpeg8NET.JpegCodec();
                }
                else if (info.BitsStored <= 16)
                {
                    return new libJpeg16NET.JpegCodec();
                }

                throw new DcmImageException(ErrorCode.UnsupportedTransferSyntax, string.Format("Unable to create codec. bits stored == {0}", info.BitsStored));
            }
        }
    }
}
