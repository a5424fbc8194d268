namespace Themisto.Imaging.Palette
{
    /// <summary>
    /// Built-in pseudo-colour palette: black through blue, magenta, red and yellow to white.
    /// </summary>
    public class PET : IPalette
    {
        private static readonly byte[][] table = PaletteTable.Ramp(0, 0, 0, 0, 48, 0, 0, 160, 96, 160, 0, 160, 144, 255, 0, 0, 192, 255, 160, 0, 224, 255, 255, 0, 255, 255, 255, 255);

        public string Description
        {
            get
            {
                return "PET";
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
                return (byte[])table[pos].Clone();
            }
        }

        public DcmBitmap GetSample(bool bHorizontal)
        {
            return PaletteManager.GetBitmap(this, bHorizontal);
        }
    }
}
