using Themisto.Common;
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
                    return (byte)palette[System.Math.Max(0, System.Math.Min(value - first, palette.Length - 1))];
                }
            }

            public DcmColorPalette(DcmFile file, ushort group, ushort valueElement, ushort descElement)
            {
                byte[] values = file[group, valueElement].Values;
                Data.DataElement dsc = file[group, descElement];
                ushort[] desc = dsc.GetUShortArray();
                first = desc[1];
                palette = GetValues(values, desc[2], DcmStream.LocalMachineEndian());
            }

            private int[] GetValues(byte[] bytes, ushort bitsAllocate, DcmStream.eEndian endian)
            {
                List<int> list = new List<int>();
                if (bitsAllocate == 16)
                {
                    int num = (bytes.Length / 2);
                    for (int j = 0; j < num; j++)
                    {
                        int num4 = 0;
                        if (endian == DcmStream.eEndian.Big)
                        {
                            num4 = (bytes[2 * j] & 0xff) << 8 | (bytes[(2 * j) + 1] & 0xff);
                        }
                        else
                        {
                            num4 = (bytes[(2 * j) + 1] & 0xff) << 8 | (bytes[2 * j] & 0xff);
                        }
                        num4 = num4 >> 8;
                        list.Add(num4);
                    }
                }
                else if (bitsAllocate == 8)
                {
                    list.AddRange(bytes.Select(b => (int)b));
                }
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
            _R = new DcmColorPalette(dcm, 0x28, 0x1201, 0x1101);
            _G = new DcmColorPalette(dcm, 0x28, 0x1202, 0x1102);
            _B = new DcmColorPalette(dcm, 0x28, 0x1203, 0x1103);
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
