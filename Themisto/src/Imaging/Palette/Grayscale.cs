/*
 * Identity gray palette: entry n is the color (n, n, n), so the 256 entries run from black to
 * white. The indexer computes entries on demand, GetSample hands the palette to PaletteManager to
 * render a sample bitmap, and Dump writes the same table to a binary lookup-table file.
 */
using System.IO;
using System.Text;

namespace Themisto.Imaging.Palette
{
    public class Grayscale : IPalette
    {
        public string Description
        {
            get
            {
                return "GrayScale";
            }
        }

        public bool IsCustom
        {
            get
            {
                return false;
            }
        }

        public void Dump()
        {
            #region

            string fileName = @"C:\Documents and Settings\calnera\My Documents\Visual Studio 2010\Projects\svn\gclut.lut";

            using (FileStream fs = new FileStream(fileName, FileMode.Create))
            {
                using (BinaryWriter bw = new BinaryWriter(fs))
                {
                    // File layout: ASCII signature, the description length as a little-endian int
                    // from BinaryWriter, the UTF-16 description (18 bytes for "GrayScale"), then
                    // 256 RGB triples totalling 768 bytes.
                    bw.Write(Encoding.ASCII.GetBytes("THEMISTOCLUT"));
                    byte[] descBytes = Encoding.Unicode.GetBytes(this.Description);
                    int descLength = descBytes.Length;
                    bw.Write(descLength);
                    bw.Write(descBytes);

                    for (int i = 0; i < 256; i++)
                    {
                        bw.Write((byte)i);
                        bw.Write((byte)i);
                        bw.Write((byte)i);
                    }
                }
            }

            #endregion
        }

        public byte[] this[int pos]
        {
            get
            {
                // pos is truncated to its low byte, so 256 maps back to (0, 0, 0).
                return new byte[] {(byte) pos, (byte) pos, (byte) pos};
            }
        }

        public DcmBitmap GetSample(bool bHorizontal)
        {
            return PaletteManager.GetBitmap(this, bHorizontal);
        }
    }
}
