namespace Themisto.Imaging.LUT
{
    /// <summary>
    /// Rescale: stored value to modality units (value * slope + intercept).
    /// </summary>
    public class ModalityLUT : ILUT
    {
        public double RescaleIntercept { get; set; }

        public double RescaleSlope { get; set; }

        public ModalityLUT()
        {
            RescaleIntercept = 0.0;
            RescaleSlope = 1.0;
        }

        public int Convert(int value)
        {
            return (int)(value * RescaleSlope + RescaleIntercept);
        }
    }
}
