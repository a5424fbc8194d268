/*
 * Builds a 256-entry gamma curve table and maps 8-bit input values through it. The static Gamma
 * sets the value used by the parameterless constructor; each instance keeps its own clamped gamma
 * and its own table.
 */
using System;
using System.Linq;

namespace Themisto.Imaging.LUT 
{
    public class PerceptionLUT : ILUT
    {
        #region Field
        public static double GammaMin = 0.3;
        public static double GammaMax = 3.0;

        private static double _Gamma = 1.0;
        private double gamma;
        private byte[] tbl = null;

        public static double Gamma
        {
            get
            {
                return _Gamma;
            }
            set
            {
                _Gamma = value;
            }
        }
        #endregion

        public double Value
        {
            get { return gamma; }
            set
            {
                // Clamps to the range GammaMin to GammaMax, and rebuilds the table only when the
                // value changes or no table exists yet.
                if (gamma != value || tbl == null)
                {
                    if (value < GammaMin)
                    {
                        value = GammaMin;
                    }
                    if (value > GammaMax)
                    {
                        value = GammaMax;
                    }
                    gamma = value;
                    tbl = new byte[256];
                    for (int i = 0; i < 256; ++i)
                    {
                        // Each entry is 255·(i/255)^(1/gamma), rounded; with gamma 2.0, input 64
                        // gives 0.501·255 + 0.5 = 128.25, which is stored as 128.
                        tbl[i] = (byte)Math.Min(255, (int)(255.0 * Math.Pow(i / 255.0, 1.0 / gamma) + 0.5));
                    }
                }
            }
        }

        #region .cor
        public PerceptionLUT(double gamma)
        {
            Value = gamma;
        }
        public PerceptionLUT()
        {
            Value = Gamma;
        }
        public PerceptionLUT(PerceptionLUT lut)
        {
            Value = lut.Value;
        }
        #endregion

        #region Functions
        /// <summary>
        /// Valid input is 0 to 255; any other value falls outside the table and throws
        /// IndexOutOfRangeException.
        /// </summary>
        public int Convert(int value)
        {
            return tbl[value];
        }
        #endregion

    }
}
