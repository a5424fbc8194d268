/*
 * Lookup step that either passes an 8-bit intensity through or mirrors it around 255, chosen by
 * the Invert flag, which the copy constructor carries over.
 */
namespace Themisto.Imaging.LUT
{
    public class PolarityLUT : ILUT
    {
        public bool Invert { get; set; }

        public PolarityLUT(bool invert)
        {
            this.Invert = invert;
        }

        public PolarityLUT()
        {
            this.Invert = false;
        }

        public PolarityLUT(PolarityLUT src)
        {
            this.Invert = src.Invert;
        }

        public int Convert(int value)
        {
            if (this.Invert)
            {
                // With Invert set, 0 becomes 255 and 200 becomes 55.
                value = (byte.MaxValue - value);
            }

            return value;
        }
    }
}
