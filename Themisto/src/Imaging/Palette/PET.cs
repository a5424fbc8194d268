namespace Themisto.Imaging.Palette
{
    /// <summary>
    /// Built-in pseudo-colour palette: black through blue, magenta, red and yellow to white.
    /// </summary>
    public class PET : RampPalette
    {
        public PET()
            : base("PET", 0, 0, 0, 0, 48, 0, 0, 160, 96, 160, 0, 160, 144, 255, 0, 0, 192, 255, 160, 0, 224, 255, 255, 0, 255, 255, 255, 255)
        {
        }
    }
}
