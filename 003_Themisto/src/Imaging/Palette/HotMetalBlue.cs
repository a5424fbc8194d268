namespace Themisto.Imaging.Palette
{
    /// <summary>
    /// Built-in pseudo-colour palette: black through blue and orange to white.
    /// </summary>
    public class HotMetalBlue : IPalette
    {
        private static readonly byte[][] table = PaletteTable.Ramp(0, 0, 0, 0, 80, 0, 0, 200, 160, 230, 100, 40, 210, 255, 200, 0, 255, 255, 255, 255);

        public string Description
        {
            get
            {
                return "HotMetalBlue";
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
