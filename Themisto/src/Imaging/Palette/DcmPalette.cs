/*
 * Reads the red, green and blue palette lookup tables of a DICOM file and maps an 8-bit stored
 * value to each color component. Each DcmColorPalette takes its table data from one element, and
 * its first mapped value and bits per entry from another element in the same group. 16-bit entries
 * are reduced to their top 8 bits.
 */
using Themisto.Common;
using Themisto.Data;
using Themisto.IO;
using System.Collections.Generic;
using System.Linq;

namespace Themisto.Imaging.Palette
{
    public class DcmPalette
    {
        public class DcmColorPalette
        {
            private int[] palette;
            private int first;

            public byte this[int value]
            {
                get
                {
                    // Indices are offset by the first mapped value and clamped to the table; with
                    // first 100, value 90 reads entry 0, and values past the end read the last
                    // entry.
                    return (byte)palette[System.Math.Max(0, System.Math.Min(value - first, palette.Length - 1))];
                }
            }

            public DcmColorPalette(DcmFile file, ushort group, ushort valueElement, ushort descElement)
            {
                byte[] values = file[group, valueElement].Values;
                ushort[] desc = file[group, descElement].GetUShortArray();
                // Descriptor entry 1 is the first mapped input value and entry 2 the bits per
                // table entry; entry 0 is not read.
                first = desc[1];
                // The raw bytes are decoded in the local machine's byte order.
                palette = GetValues(values, desc[2], DcmStream.LocalMachineEndian());
            }

            private int[] GetValues(byte[] bytes, ushort bitsAllocate, DcmStream.eEndian endian)
            {
                List<int> list = new List<int>();
                if (bitsAllocate == 16)
                {
                    int count = (bytes.Length / 2);
                    for (int j = 0; j < count; j++)
                    {
                        int value = 0;
                        if (endian == DcmStream.eEndian.Big)
                        {
                            value = (bytes[2 * j] & 0xff) << 8 | (bytes[(2 * j) + 1] & 0xff);
                        }
                        else
                        {
                            value = (bytes[(2 * j) + 1] & 0xff) << 8 | (bytes[2 * j] & 0xff);
                        }
                        // Keeps only the high byte, so 0xABCD becomes 0xAB, which is 171.
                        value = value >> 8;
                        list.Add(value);
                    }
                }
                else if (bitsAllocate == 8)
                {
                    list.AddRange(bytes.Select(b => (int)b));
                }
                // Any bit count other than 8 or 16 yields an empty table.
                return list.ToArray();
            }
        }

        #region Field
        private DcmColorPalette _R;
        private DcmColorPalette _G;
        private DcmColorPalette _B;
        #endregion
        #region Method
        public DcmPalette(DcmFile dcm)
        {
            // Elements 0x1101, 0x1102 and 0x1103 are passed as the descriptor elements for red,
            // green and blue.
            _R = new DcmColorPalette(dcm, DcmTags.PaletteRedTag.Group, DcmTags.PaletteRedTag.Element, 0x1101);
            _G = new DcmColorPalette(dcm, DcmTags.PaletteGreenTag.Group, DcmTags.PaletteGreenTag.Element, 0x1102);
            _B = new DcmColorPalette(dcm, DcmTags.PaletteBlueTag.Group, DcmTags.PaletteBlueTag.Element, 0x1103);
        }

        public byte GetRValue(byte v)
        {
            return _R[v];
        }

        public byte GetGValue(byte v)
        {
            return _G[v];
        }

        public byte GetBValue(byte v)
        {
            return _B[v];
        }
        #endregion


    }
}
