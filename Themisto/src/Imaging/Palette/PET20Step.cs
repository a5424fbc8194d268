/*
 * Quantises the PET palette into 20 flat bands, each showing the PET colour found at the centre of
 * its band.
 */
namespace Themisto.Imaging.Palette
{
    /// <summary>
    /// Built-in pseudo-colour palette: the PET palette in 20 steps of one colour each.
    /// </summary>
    public class PET20Step : IPalette
    {
        private static readonly PET pet = new PET();

        public string Description
        {
            get
            {
                return "PET20Step";
            }
        }

        public bool IsCustom
        {
            get
            {
                return false;
            }
        }

        public byte[] this[int pos]
        {
            get
            {
                int step = pos * 20 / 256;
                // For pos 100, step = 2000/256 = 7 and the PET index is (1792+128)/20 = 96. pos 0
                // maps to index 6 and pos 255 to index 249; pos must lie in 0..255.
                return pet[(step * 256 + 128) / 20];
            }
        }

        public DcmBitmap GetSample(bool bHorizontal)
        {
            return PaletteManager.GetBitmap(this, bHorizontal);
        }
    }
}
