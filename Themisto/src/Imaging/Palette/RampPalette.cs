/*
 * Builds a 256-entry RGB table once per instance by linear interpolation between colour stops
 * passed from the subclass constructor. The indexer then hands out copies of that table. Each stop
 * takes four ints, so the stops length is a multiple of four.
 */
namespace Themisto.Imaging.Palette
{
    /// <summary>
    /// Base of the built-in pseudo-colour palettes: a 256-entry {R,G,B} table of linear ramps
    /// between colour stops.
    /// </summary>
    public abstract class RampPalette : IPalette
    {
        private readonly string description;
        private readonly byte[][] table;

        /// <summary>
        /// Colour stops given as index, R, G, B (first index 0, last 255).
        /// </summary>
        protected RampPalette(string description, params int[] stops)
        {
            this.description = description;
            table = Ramp(stops);
        }

        public string Description
        {
            get
            {
                return description;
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
                // A copy is returned so callers cannot change the shared table.
                return (byte[])table[pos].Clone();
            }
        }

        public DcmBitmap GetSample(bool bHorizontal)
        {
            return PaletteManager.GetBitmap(this, bHorizontal);
        }

        private static byte[][] Ramp(int[] stops)
        {
            var table = new byte[256][];
            // Each pass fills the segment between stop s and the next stop. The index shared at a
            // segment boundary is written twice with the same colour. Indexes not covered by any
            // segment stay null.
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
                        // Integer interpolation truncates. In HotIron's first segment (index 0 to
                        // 127, red 0 to 254), i = 64 gives 0 + 254*64/127 = 128.
                        rgb[c] = (byte)(a + (b - a) * (i - from) / (to - from));
                    }
                    table[i] = rgb;
                }
            }
            return table;
        }
    }
}
