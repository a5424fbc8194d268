namespace Themisto.Imaging.Codec
{
    /// <summary>
    /// Parameters of an encoder (no codec encodes yet).
    /// </summary>
    public interface IDcmEncodeParameter
    {
    }
}
