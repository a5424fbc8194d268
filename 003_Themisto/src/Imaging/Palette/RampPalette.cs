namespace Themisto.Imaging.Palette
{
    /// <summary>
    /// Builds 256-entry {R,G,B} tables for the built-in palettes.
    /// </summary>
    internal static class PaletteTable
    {
        /// <summary>
        /// Linear ramps between colour stops given as index, R, G, B (first index 0, last 255).
        /// </summary>
        public static byte[][] Ramp(params int[] stops)
        {
            var table = new byte[256][];
            for (int s = 0; s + 4 < stops.Length; s += 4)
            {
                int from = stops[s];
                int to = stops[s + 4];
                for (int i = from; i <= to; i++)
                {
                    var rgb = new byte[3];
                    for (int c = 0; c < 3; c++)
                    {
                        int a = stops[s + 1 + c];
                        int b = stops[s + 5 + c];
                        rgb[c] = (byte)(a + (b - a) * (i - from) / (to - from));
                    }
                    table[i] = rgb;
                }
            }
            return table;
        }
    }
}
