/*
 * Keeps a process-wide registry of color palettes keyed by their Description, seeded by the static
 * constructor with five built-in palettes and extended from palette files. Adding a palette whose
 * description is already present replaces the earlier one, and Find returns null for unknown
 * names. GetBitmap renders a palette's 256 entries as a one-pixel-thick strip.
 */
using System.IO;

using System.Collections.Generic;
using Themisto.Common;

namespace Themisto.Imaging.Palette
{
    public class PaletteManager
    {
        private static Dictionary<string, IPalette> palettes;

        public static void LoadCustomPaletteFolder(string folder)
        {
            // Only the folder's top-level files are read. Files that fail with DcmException are
            // skipped; any other exception ends the loop.
            var pals = Directory.GetFiles(folder);

            foreach(var pal in pals)
            {
                try
                {
                    LoadCustomPaletteFile(pal);
                }
                catch (DcmException)
                { }

            }
        }

        public static IPalette[] LoadedIPalettes
        {
            get
            {
                var list = new List<IPalette>();
                // Returns a new array, so later Add calls do not change it. Its order follows the
                // dictionary's enumeration.
                foreach (var pair in palettes)
                {
                    list.Add(pair.Value);
                }
                return list.ToArray();
            }
        }

        public static void LoadCustomPaletteFile(string path)
        {
            var pal = new CustomPalette(path);
            Add(pal);
        }

        public static bool IsContainsName(string name)
        {
            // Matching uses the dictionary's default string comparison, which is case-sensitive.
            return palettes.ContainsKey(name);
        }

        public static IPalette Find(string desc)
        { 
            if (!palettes.ContainsKey(desc))
                return null;

            return palettes[desc];
        }
        public static void Add(IPalette palete)
        {
            if (palettes.ContainsKey(palete.Description))
                palettes.Remove(palete.Description);
            palettes[palete.Description] = palete;
        }

        public static DcmBitmap GetBitmap(IPalette palette, bool bHorizontal)
        {
            byte[] buffer = null;
            int w, h;

            if (!bHorizontal)
            {
                // Each of the 256 rows spans 4 bytes: three color bytes and one that stays zero.
                int cPerPixel = 4;

                w = 1;
                h = 256;
                buffer = new byte[cPerPixel * 256];
                for (int i = 0; i < 256; ++i)
                {
                    var rgb = palette[i];
                    for (int j = 0; j < 1; ++j)
                    {
                        // Palette entries are copied in reverse, with index 2 first, which gives
                        // blue-green-red byte order.
                        buffer[i * cPerPixel + j * 3] = rgb[2];
                        buffer[i * cPerPixel + j * 3 + 1] = rgb[1];
                        buffer[i * cPerPixel + j * 3 + 2] = rgb[0];
                    }
                }
            }
            else
            {
                w = 256;
                h = 1;

                // One row of 256 three-byte pixels, 768 bytes, with no padding.
                int cPerPixel = 3 * 256;

                buffer = new byte[cPerPixel];

                for (int y = 0; y < 1; ++y)
                    for (int x = 0; x < 256; ++x)
                    {
                        var rgb = palette[x];
                        buffer[y * cPerPixel + x * 3] = rgb[2];
                        buffer[y * cPerPixel + x * 3 + 1] = rgb[1];
                        buffer[y * cPerPixel + x * 3 + 2] = rgb[0];
                    }
            }

            return new DcmBitmap(buffer, 3, w, h);
        }

        public static void Load(string path)
        { 
           // Does the same as LoadCustomPaletteFile.
           Add(new CustomPalette(path));
        }

        private PaletteManager() { }

        static PaletteManager()
        {
            // A palette loaded later with the same description as a built-in one replaces it.
            palettes = new Dictionary<string, IPalette>();
            Add(new Grayscale());
            Add(new HotIron());
            Add(new PET());
            Add(new HotMetalBlue());
            Add(new PET20Step());
        }
    }
}
