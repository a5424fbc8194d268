/*
 * Collects the overlay planes of a file from the even groups 6000 to 601E, sixteen in all. A group
 * is kept only when it has data, rows and columns. IsOverlayPixel then maps a frame pixel onto
 * each plane's packed bit data, using that plane's origin and first frame. It returns true as soon
 * as any plane has the bit set.
 */
using System.Collections.Generic;
using Themisto.Data;
using Themisto.IO;

namespace Themisto.Imaging
{
    /// <summary>
    /// Overlay planes (60xx,3000) of a file.
    /// </summary>
    public class DcmOverlayManager
    {
        private class OverlayPlane
        {
            public int Rows;
            public int Columns;
            public int OriginRow;
            public int OriginColumn;
            public int Frames;
            public int FrameOrigin;
            public byte[] Data;
        }

        private readonly List<OverlayPlane> planes = new List<OverlayPlane>();
        private readonly int imageWidth;
        private readonly bool isMultiFrame;

        public bool HaveOverlay
        {
            get { return planes.Count > 0; }
        }

        public DcmOverlayManager(DcmFile file)
        {
            imageWidth = file.Width;
            isMultiFrame = file.IsMultiFrame;
            // Stepping by 2 after 0x601E gives 0x6020, which ends the loop without the ushort
            // overflowing.
            for (ushort group = 0x6000; group <= 0x601E; group += 2)
            {
                DataElement data = file.HaveValue(group, 0x3000);
                DataElement rows = file.HaveValue(group, 0x0010);
                DataElement columns = file.HaveValue(group, 0x0011);
                if (data == null || rows == null || columns == null)
                {
                    continue;
                }
                var plane = new OverlayPlane();
                plane.Rows = rows.GetUShort();
                plane.Columns = columns.GetUShort();
                plane.Data = data.Values;
                plane.OriginRow = 1;
                plane.OriginColumn = 1;
                DataElement origin = file.HaveValue(group, 0x0050);
                if (origin != null)
                {
                    // (60xx,0050) is SS: row, column (1 = first)
                    ushort[] values = origin.GetUShortArray();
                    // Casting to short reinterprets the stored bits as signed. For example, 0xFFFF
                    // becomes -1, which places the origin above or to the left of the image.
                    plane.OriginRow = (short)values[0];
                    plane.OriginColumn = (short)values[1];
                }
                DataElement frames = file.HaveValue(group, 0x0015);
                // A missing frame count means the plane covers one frame.
                plane.Frames = frames == null ? 1 : frames.GetInt();
                DataElement frameOrigin = file.HaveValue(group, 0x0051);
                plane.FrameOrigin = frameOrigin == null ? 1 : frameOrigin.GetUShort();
                planes.Add(plane);
            }
        }

        /// <summary>
        /// Tests whether a pixel of the frame is set in any overlay plane.
        /// </summary>
        /// <param name="frameNo">frame index of a multi-frame file (ignored for single-frame files)</param>
        /// <param name="pixelIndex">row * width + column of the frame</param>
        public bool IsOverlayPixel(uint frameNo, int pixelIndex)
        {
            int frame = isMultiFrame ? (int)frameNo : 0;
            // The pixel index is split into row and column using the file width read in the
            // constructor.
            int row = pixelIndex / imageWidth;
            int column = pixelIndex % imageWidth;
            foreach (var plane in planes)
            {
                // FrameOrigin is 1-based while frame is 0-based. For example, frame 2 with
                // FrameOrigin 3 gives overlay frame 0.
                int overlayFrame = frame + 1 - plane.FrameOrigin;
                int r = row - (plane.OriginRow - 1);
                int c = column - (plane.OriginColumn - 1);
                if (overlayFrame < 0 || overlayFrame >= plane.Frames || r < 0 || r >= plane.Rows || c < 0 || c >= plane.Columns)
                {
                    continue;
                }
                // Bits are packed frame by frame, row by row, least significant bit first. For
                // example, with 512 by 512 planes, overlay frame 0, r = 10 and c = 5, the bit
                // index is 5125, which is byte 640, bit 5.
                long bit = ((long)overlayFrame * plane.Rows + r) * plane.Columns + c;
                long index = bit / 8;
                // A bit past the end of the data is treated as not set.
                if (index < plane.Data.Length && (plane.Data[index] & (1 << (int)(bit % 8))) != 0)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
