/*
 * Maps a stored sample value to a display byte by passing it through the VOI windowing, polarity
 * and perception LUTs, in that order. Window level and width come from the image info unless a
 * display info is given with UseDefault false. Inversion applies only when a display info is given
 * and its Invert flag is set.
 */
using System;
using Themisto.Imaging.LUT;
using Themisto.Common;

namespace Themisto.Imaging.Pipeline
{
    public class RgbPipeline : IPipeline
    {
        private VoiLUT voiLUT = null;
        private PolarityLUT polarityLUT = null;
        private PerceptionLUT perceptionLUT = null;

        public RgbPipeline(DcmImageInfo info, DcmDisplayInfo display)
        {
            if (display == null)
            {
                voiLUT = new VoiLUT(info.WL, info.WW, info.PhotometricInterpretation);
            }
            else if (display.UseDefault == true)
            {
                voiLUT = new VoiLUT(info.WL, info.WW, info.PhotometricInterpretation);
            }
            else
            {
                voiLUT = new VoiLUT(display.WL, display.WW, info.PhotometricInterpretation);
            }

            // A null display means no inversion.
            polarityLUT = new PolarityLUT(display != null && display.Invert);
            perceptionLUT = new PerceptionLUT();
        }

        public byte Convert(int value)
        {
            value = voiLUT.Convert(value);
            value = polarityLUT.Convert(value);
            value = perceptionLUT.Convert(value);

            // The cast keeps only the low 8 bits, so the LUTs are expected to leave the value in 0
            // to 255.
            return (byte)value;
        }
    }
}
