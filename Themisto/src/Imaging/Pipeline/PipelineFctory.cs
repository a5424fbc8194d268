/*
 * Picks an image pipeline from the photometric interpretation: GrayscalePipeline for non-color
 * images, RgbPipeline for RGB or YBR color, and NonePipeline for any other color interpretation.
 */
namespace Themisto.Imaging.Pipeline
{
    public static class PipelineFctory
    {
        #region Factory
        public static IPipeline GetInstance(DcmImageInfo info, DcmDisplayInfo display)
        {
            IPipeline pipeline = null;
            if (!info.PhotometricInterpretation.EnableColor)
            {
                pipeline = new GrayscalePipeline(info, display);
            }
            else
            {
                if ((info.PhotometricInterpretation.IsRGB) || (info.PhotometricInterpretation.IsYBR))
                {
                    pipeline = new RgbPipeline(info, display);
                }
                else
                {
                    pipeline = new NonePipeline();
                }
            }
            return pipeline;
        }
        #endregion
    }
}
