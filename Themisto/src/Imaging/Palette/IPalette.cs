/*
 * Declares a color palette contract with a description, a custom flag, and a byte array entry for
 * each index, plus a sample bitmap whose orientation is chosen by a flag.
 */
namespace Themisto.Imaging.Palette
{
    #region Interface

    /// <summary>
    /// 컬러 팔레트 Interface
    /// </summary>
    public interface IPalette
    {
        string Description { get; }
        bool IsCustom { get; }
        byte[] this[int pos] { get; }
        DcmBitmap GetSample(bool bHorizontal);
    }

    #endregion Interface
}
