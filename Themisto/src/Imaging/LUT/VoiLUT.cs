/*
 * Maps a stored pixel value to a 0–255 display level using window centre WL and width WW, inverted
 * for MONOCHROME1.
 */
using Themisto.IO;

namespace Themisto.Imaging.LUT
{
    public class VoiLUT : ILUT
    {
        private double ww;
        public double WW
        {
            get
            {
                return ww;
            }
            set
            {
                ww = value;
                SetProperty();
            }
        }
        private double wl;
        public double WL
        {
            get
            {
                return wl;
            }
            set
            {
                wl = value;
                SetProperty();
            }
        }

        /// <summary>
        /// These are the window bounds and their span, recomputed by SetProperty whenever WW or WL
        /// is set.
        /// </summary>
        private int min;
        private int max;
        private int range = 1;
        private bool isMonochrome1;

        public VoiLUT(double wl, double ww, DcmPhotometricInterpretation interpretation)
        {
            WW = ww;
            WL = wl;
            isMonochrome1 = interpretation == DcmPhotometricInterpretation.MONOCHROME1;
        }

        public VoiLUT(VoiLUT lut)
        {
            this.WW = lut.WW;
            this.WL = lut.WL;
            this.isMonochrome1 = lut.isMonochrome1;
        }

        /// <summary>
        /// Clamps the value to the window, then scales it linearly with integer division. For WL 40
        /// and WW 400, min is -160, max is 240 and range is 400, so a value of 40 gives 200*255/400
        /// = 127. Under MONOCHROME1 it also gives 127, and -160 gives 255.
        /// </summary>
        public int Convert(int value)
        {
            if (value < min)
                value = min;
            if (value > max)
                value = max;

            if (isMonochrome1)
            {
                return (max - value) * 255 / range;
            }

            return (value - min) * 255 / range;
        }

        public void SetProperty()
        {
            min = (int)(WL - (WW / 2));
            max = (int)(WL + (WW / 2));
            range = max - min;
            // A zero-width window would make Convert divide by zero, so the span is kept at least
            // 1.
            if (range == 0)
                range = 1;
        }
    }
}
