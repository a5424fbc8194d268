/*
 * Declares a codec contract over byte arrays: decoding takes image info, and encoding takes encode
 * parameters.
 */
namespace Themisto.Imaging.Codec
{
    public interface IDcmCodec
    {
        byte[] Decode(DcmImageInfo info, byte[] src);

        byte[] Encode(IDcmEncodeParameter parameter, byte[] src);
    }
}
