/*
 * Maps one stored pixel value to an 8-bit display value by running it through four lookup stages
 * built once per image and display setting: modality rescale, VOI window, polarity and perception.
 */
using Themisto.Imaging.LUT;

namespace Themisto.Imaging.Pipeline
{
    public class GrayscalePipeline : IPipeline
    {
        private ModalityLUT modalityLUT;
        private VoiLUT voiLUT;
        private PolarityLUT polarityLUT;
        private PerceptionLUT perceptionLUT;

        public GrayscalePipeline(DcmImageInfo info, DcmDisplayInfo display)
        {
            modalityLUT = new ModalityLUT();
            modalityLUT.RescaleIntercept = info.RescaleIntercept;
            modalityLUT.RescaleSlope = info.RescaleSlope;

            // The window comes from the image when UseDefault is set, otherwise from the display
            // settings; the photometric interpretation always comes from the image.
            if (display.UseDefault)
            {
                voiLUT = new VoiLUT(info.WL, info.WW, info.PhotometricInterpretation);
            }
            else
            {
                voiLUT = new VoiLUT(display.WL, display.WW, info.PhotometricInterpretation);
            }

            // The invert choice is taken from the display settings only.
            polarityLUT = new PolarityLUT(display.Invert);
            perceptionLUT = new PerceptionLUT();
        }

        public byte Convert(int value)
        {
            // The stages run in this fixed order, each taking the previous stage's output.
            value = modalityLUT.Convert(value); // 1 : rescale
            value = voiLUT.Convert(value); // 2 : window level
            value = polarityLUT.Convert(value); // 3 : invert ? ~ : nothing.
            value = perceptionLUT.Convert(value); // 4: curve 

            return (byte)value;
        }
    }
}
