namespace Themisto.Imaging.Palette
{
    /// <summary>
    /// Built-in pseudo-colour palette: black through red and yellow to white.
    /// </summary>
    public class HotIron : RampPalette
    {
        public HotIron()
            : base("HotIron", 0, 0, 0, 0, 127, 254, 0, 0, 191, 255, 126, 0, 255, 255, 254, 252)
        {
        }
    }
}
