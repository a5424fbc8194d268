/*
 * Immutable record that pairs a bitmap with its plane type, a double slice location and an integer
 * position; the constructor sets all four and the private setters keep them fixed afterward.
 */
using Themisto.IO;

namespace Themisto.Imaging
{
    public class DcmMprPlane
    {
        public DcmFile.PlaneType PlaneType { get; private set; }

        public DcmBitmap Image { get; private set; }

        public double SliceLoacation { get; private set; }

        public int Position { get; private set; }

        public DcmMprPlane(DcmFile.PlaneType type, DcmBitmap bitmap, double location, int position)
        {
            this.PlaneType = type;
            this.Image = bitmap;
            SliceLoacation = location;
            this.Position = position;
        }
    }
}
