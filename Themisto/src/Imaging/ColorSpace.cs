/*
 * Converts YCbCr samples to packed 32-bit ARGB pixels and reorders planar RGB bytes into
 * interleaved order. Both conversions clamp each channel through RGB.
 */
namespace Themisto.Imaging
{
    public class ColorSpace
    {
        public static int YbrFullToRgb(int y, int b, int r)
        {
            // Chroma is centered at 128, and adding 0.5 before the cast rounds the result.
            // Example: y 100, b 128, r 128 gives 100 for every channel, packed as 0xFF646464.
            int rt = (int)(y + 1.402 * (r - 128) + 0.5);
            int gt = (int)(y - 0.3441 * (b - 128) - (0.7141 * (r - 128)) + 0.5);
            int bt = (int)(y + 1.772 * (b - 128) + 0.5);
            return ColorSpace.RGB(rt, gt, bt);
        }

        public static int YbrIctToRgb(int y, int b, int r)
        {
            // Here chroma is taken as already centered at zero, so no 128 is subtracted.
            int rt = (int)(y + 1.402 * r + 0.5);
            int gt = (int)(y - 0.34412 * b - (0.71414 * r) + 0.5);
            int bt = (int)(y + 1.772 * b + 0.5);
            return ColorSpace.RGB(rt, gt, bt);
        }

        public static byte[] RRGGBB2RGB(int width, int height, byte[] src)
        { 
            byte[] result = new byte[src.Length];
            int index = 0;
            int pos = 0;
            int group = 0;

            foreach (var v in src)
            {
                result[pos] = v;
                pos = pos + 3;
                // After every width*height samples, the write offset moves to the next channel.
                // With 2 pixels, R0 R1 G0 G1 B0 B1 becomes R0 G0 B0 R1 G1 B1. A width or height of
                // zero makes the modulo throw.
                index = (index + 1) % (width * height);
                if (index == 0)
                {
                    group = group + 1;
                    pos = group;
                }
            }

            return result;
        }

        public static int RGB(int r, int g, int b)
        {
            r = Limit(r);
            g = Limit(g);
            b = Limit(b);
            int a = 255;

            // Alpha 255 sets the top bit, so the returned int is negative.
            return (a << 24) | (r << 16) | (g << 8) | b;
        }

        private static int Limit(int color)
        {
            if (color < 0)
                color = 0;
            else if (color > 255)
                color = 255;
            return color;
        }
    }
}
