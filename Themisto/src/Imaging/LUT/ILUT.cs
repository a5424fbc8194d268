/*
 * Declares a lookup table contract that maps one integer value to another integer.
 */
namespace Themisto.Imaging.LUT
{
    public interface ILUT
    {
        int Convert(int value);
    }
}
