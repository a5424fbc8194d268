namespace Themisto.Imaging.Palette
{
    /// <summary>
    /// Built-in pseudo-colour palette: black through blue and orange to white.
    /// </summary>
    public class HotMetalBlue : RampPalette
    {
        public HotMetalBlue()
            : base("HotMetalBlue", 0, 0, 0, 0, 80, 0, 0, 200, 160, 230, 100, 40, 210, 255, 200, 0, 255, 255, 255, 255)
        {
        }
    }
}
