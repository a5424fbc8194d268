namespace Themisto.Imaging
{
    /// <summary>
    /// Display bitmap: 8-bit display values, rows padded to 4 bytes.
    /// One sample per pixel is a palette index (shown as Indexed8), three are B,G,R.
    /// </summary>
    public class DcmBitmap
    {
        /// <summary>
        /// Gets display pixels (rows padded to Stride).
        /// </summary>
        public byte[] Pixel { get; private set; }

        public int SamplesPerPixel { get; private set; }

        /// <summary>
        /// Gets display width (corrected for pixel aspect).
        /// </summary>
        public int Width { get; private set; }

        /// <summary>
        /// Gets display height (corrected for pixel aspect).
        /// </summary>
        public int Height { get; private set; }

        public int PixelWidth { get; private set; }

        public int PixelHeight { get; private set; }

        /// <summary>
        /// Gets bytes of a row, padded to 4 bytes.
        /// </summary>
        public int Stride
        {
            get { return (PixelWidth * SamplesPerPixel + 3) / 4 * 4; }
        }

        public bool IsSameSize
        {
            get { return Width == PixelWidth && Height == PixelHeight; }
        }

        public bool IsIndexedColor
        {
            get { return SamplesPerPixel == 1; }
        }

        public DcmBitmap(byte[] pixel, int samplesPerPixel, int width, int height, int pixelWidth, int pixelHeight)
        {
            Pixel = pixel;
            SamplesPerPixel = samplesPerPixel;
            Width = width;
            Height = height;
            PixelWidth = pixelWidth;
            PixelHeight = pixelHeight;
        }

        public DcmBitmap(byte[] pixel, int samplesPerPixel, int width, int height)
            : this(pixel, samplesPerPixel, width, height, width, height)
        {
        }
    }
}
