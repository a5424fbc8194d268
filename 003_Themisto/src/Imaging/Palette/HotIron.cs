namespace Themisto.Imaging.Palette
{
    /// <summary>
    /// Built-in pseudo-colour palette: black through red and yellow to white.
    /// </summary>
    public class HotIron : IPalette
    {
        private static readonly byte[][] table = PaletteTable.Ramp(0, 0, 0, 0, 127, 254, 0, 0, 191, 255, 126, 0, 255, 255, 254, 252);

        public string Description
        {
            get
            {
                return "HotIron";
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
