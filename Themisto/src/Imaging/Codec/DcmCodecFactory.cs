/*
 * Maps a transfer syntax to a codec: RLECodec for the RLE lossless UID, JpegCode for UIDs that
 * JpegCode accepts, and null otherwise.
 */
using Themisto.Data;

namespace Themisto.Imaging.Codec
{
    public static class DcmCodecFactory
    {
        public static IDcmCodec GetInstance(DcmTransferSyntax transferSyntax)
        {
            if ( transferSyntax.Uid == DcmUID.RLELossless.UID)
            {
                return new RLECodec();
            }
            else if( JpegCode.IsJpegEncode(transferSyntax.Uid) == true) 
            {
                return new JpegCode(transferSyntax);
            }

            return null;
        }
    }
}
