/*
 * Declares an image buffer with row, column and length sizes that is filled by Load from decoded
 * bytes and image info, and gives bytes from GetPixels for a supplied pipeline.
 */
using Themisto.Imaging.Pipeline;

namespace Themisto.Imaging
{
    #region Interface

    public interface IDcmImageBuffer
    {
        int Row { get; }
        int Column { get; }
        int Length { get; }
        void Load(DcmImageInfo info, byte[] decodedBytes);
        byte[] GetPixels(IPipeline pipeline);
    }

    #endregion Interface
}
