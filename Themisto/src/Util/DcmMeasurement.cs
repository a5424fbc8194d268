/*
 * Measures distances and angles on image coordinates. Lengths are in pixels or, when a pixel
 * spacing is known from the dataset's (0028,0030) element or given directly, in millimetres. The
 * unit chosen at construction is the default for GetLength, and asking for millimetres without a
 * spacing throws.
 */
using System;
using Themisto.Common;
using Themisto.Data;

namespace Themisto.Util
{
    public class DcmMeasurement
    {
        public enum MeasurementUnit { mm, pixel };

        MeasurementUnit unit;
        public MeasurementUnit Unit
        {
            get
            {
                return unit;
            }
        }

        bool bHavePixelSpaceingValue;
        double[] pixelSpacing;

        /// <summary>
        /// When (0028,0030) is present, unit keeps its default value mm, the enum's first member.
        /// When it is absent, unit becomes pixel.
        /// </summary>
        public DcmMeasurement(DcmDataset dataset)
        {
            DataElement pixelSpacing = dataset[0x0028, 0x0030];
            if (pixelSpacing != null)
            {
                this.pixelSpacing = pixelSpacing.GetDoubleArray();
            }
            this.bHavePixelSpaceingValue = pixelSpacing != null;
            if (!bHavePixelSpaceingValue)
            {
                unit = MeasurementUnit.pixel;
            }
        }

        public DcmMeasurement(double[] pixelSpacing)
        {
            this.pixelSpacing = pixelSpacing;
            this.bHavePixelSpaceingValue = true;
            unit = MeasurementUnit.mm;
        }

        public DcmMeasurement()
        {
            unit = MeasurementUnit.pixel;
        }

        public double GetLength(double x1, double y1, double x2, double y2)
        {
            return this.GetLength(this.Unit, x1, y1, x2, y2);
        }
        public double GetLength(MeasurementUnit unit, double x1, double y1, double x2, double y2)
        {
            if (unit == MeasurementUnit.mm && !this.bHavePixelSpaceingValue)
            {
                throw new DcmException(ErrorCode.InvalidArg, "No pixel spacing value. unit mm is invalid");
            }
            double length = Math.Sqrt(((x2 - x1) * (x2 - x1)) + ((y2 - y1) * (y2 - y1)));
            if (unit == MeasurementUnit.mm)
            {
                // Spacing index 1 scales x and index 0 scales y. For example, dx 3 and dy 4 at
                // spacing [0.5, 0.5] give √(1.5² + 2²) = 2.5 mm, against 5 in pixels.
                return Math.Sqrt(Math.Pow((x2 - x1) * this.pixelSpacing[1], 2) + Math.Pow((y2 - y1) * this.pixelSpacing[0], 2));
            }
            else
            {
                return length;
            }
        }

        /// <summary>
        /// The angle at the origin between the two rays, in degrees, folded into 0–180. A raw
        /// difference of 270 becomes 90.
        /// </summary>
        public double GetAngle(double orgX, double orgY, double x1, double y1, double x2, double y2)
        {
            double angle = Math.Abs(Math.Atan2(y1 - orgY, x1 - orgX) - Math.Atan2(y2 - orgY, x2 - orgX));
            double result = angle * 180 / Math.PI;
            if (result > 180)
            {
                result = 360 - result;
            }
            return result;
        }
        public double GetAngle(double orgX, double orgY, double x1, double y1)
        {
            // The arguments are passed to Atan2 as (dx, dy), so the angle is measured from the +y
            // axis and its absolute value lies in 0–180. A point straight along +x gives 90.
            double angle = Math.Abs(Math.Atan2(x1 - orgX, y1 - orgY));
            double result = angle * 180 / Math.PI;
            return result;
        }
    }
}
