/*
 * Loads a user palette from a binary file in a fixed order: ASCII signature, four-byte description
 * length, UTF-16 description, then 256 three-byte RGB entries. The constructor reads the whole
 * file at once. Any mismatch, truncation or I/O error ends as an InvalidFile DcmException, so a
 * constructed instance always holds 256 complete entries. The indexer and GetSample then serve
 * that table to callers and to PaletteManager.
 */
using System;
using System.IO;
using System.Text;
using Themisto.Common;

namespace Themisto.Imaging.Palette
{
    /// <summary>
    /// Palette read from a file in the format Grayscale.Dump() writes:
    /// "THEMISTOCLUT", int32 byte length of the description, the description (UTF-16LE), 256 x (R,G,B).
    /// </summary>
    public class CustomPalette : IPalette
    {
        private const string Signature = "THEMISTOCLUT";

        private readonly byte[][] table = new byte[256][];

        public string Description { get; private set; }

        public bool IsCustom
        {
            get
            {
                return true;
            }
        }

        public CustomPalette(string path)
        {
            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                using (BinaryReader br = new BinaryReader(fs))
                {
                    if (Encoding.ASCII.GetString(br.ReadBytes(Signature.Length)) != Signature)
                    {
                        throw new DcmException(ErrorCode.InvalidFile, string.Format("Not a palette file:{0}", path));
                    }
                    int descLength = br.ReadInt32();
                    // The length is checked against the bytes left, so a negative or oversized
                    // value fails here. For example, a 20-byte file is at position 16 after the
                    // signature and length, so any descLength above 4 is rejected.
                    if (descLength < 0 || descLength > fs.Length - fs.Position)
                    {
                        throw new DcmException(ErrorCode.InvalidFile, string.Format("Invalid palette description:{0}", path));
                    }
                    Description = Encoding.Unicode.GetString(br.ReadBytes(descLength));
                    for (int i = 0; i < 256; i++)
                    {
                        table[i] = br.ReadBytes(3);
                        // At end of stream ReadBytes returns a shorter array instead of throwing,
                        // so a short entry means the file ended early.
                        if (table[i].Length != 3)
                        {
                            throw new DcmException(ErrorCode.InvalidFile, string.Format("Palette file is too short:{0}", path));
                        }
                    }
                }
            }
            catch (DcmException)
            {
                // DcmExceptions raised above pass through unchanged; only other exceptions are
                // wrapped below.
                throw;
            }
            catch (Exception ex)
            {
                throw new DcmException(ErrorCode.InvalidFile, ex);
            }
        }

        public byte[] this[int pos]
        {
            get
            {
                // A copy is returned, so a caller changing the bytes cannot alter the table.
                return (byte[])table[pos].Clone();
            }
        }

        public DcmBitmap GetSample(bool bHorizontal)
        {
            return PaletteManager.GetBitmap(this, bHorizontal);
        }
    }
}
