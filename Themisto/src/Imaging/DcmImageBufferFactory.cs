using System;
using System.Collections.Generic;
using Themisto.Common;
using Themisto.Data;
using Themisto.Imaging.Codec;
using Themisto.IO;

namespace Themisto.Imaging
{
    /// <summary>
    /// Makes the sample buffers of frames and of MPR planes.
    /// </summary>
    public static class DcmImageBufferFactory
    {
        /// <summary>
        /// Loads a frame's samples, decoding encapsulated pixel data.
        /// </summary>
        /// <param name="frameNo">frame index of a multi-frame file; single-frame files (whose FrameNo is the instance number) use frame 0</param>
        public static IDcmImageBuffer GetInstance(DcmImageInfo info, DcmFile file, uint frameNo)
        {
            DataElement pixelData = file.HaveValue(0x7FE0, 0x0010);
            if (pixelData == null)
                throw new DcmImageException(ErrorCode.InvalidImageData, "No pixel data");

            int frame = file.IsMultiFrame ? (int)frameNo : 0;
            int frameCount = file.IsMultiFrame ? file.FrameCount : 1;
            if (frame < 0 || frame >= frameCount)
                throw new DcmImageException(ErrorCode.InvalidArg, string.Format("No frame {0}", frameNo));

            byte[] bytes;
            if (info.IsCompressed)
            {
                IDcmCodec codec = DcmCodecFactory.GetInstance(info.TransferSyntax);
                if (codec == null)
                    throw new DcmImageException(ErrorCode.UnsupportedTransferSyntax, string.Format("Not supported transfer syntax:{0}", info.TransferSyntax));
                bytes = codec.Decode(info, GetFrameFragments(pixelData, frame, frameCount));
            }
            else
            {
                int frameSize = info.DecodedFrameSize;
                if (info.PhotometricInterpretation == DcmPhotometricInterpretation.YBR_FULL_422)
                    frameSize = frameSize / 3 * 2;
                byte[] values = pixelData.Values;
                if (values == null || values.Length < (long)(frame + 1) * frameSize)
                    throw new DcmImageException(ErrorCode.InvalidImageData, "Pixel data is shorter than its frames");
                bytes = new byte[frameSize];
                Array.Copy(values, (long)frame * frameSize, bytes, 0, frameSize);
            }

            var buffer = new DcmImageBuffer();
            buffer.Load(info, bytes);
            return buffer;
        }

        /// <summary>
        /// Gets the compressed bytes of a frame from the fragments of encapsulated pixel data.
        /// </summary>
        private static byte[] GetFrameFragments(DataElement pixelData, int frame, int frameCount)
        {
            var items = pixelData.Sequence;
            if (items == null || items.Count < 2)
                throw new DcmImageException(ErrorCode.InvalidImageData, "No fragments in encapsulated pixel data");

            // items[0] is the basic offset table
            var fragments = new List<byte[]>();
            for (int i = 1; i < items.Count; i++)
            {
                fragments.Add(items[i].Values ?? new byte[0]);
            }
            if (frameCount == 1)
                return DcmStream.Merge(fragments);

            byte[] table = items[0].Values;
            if (table != null && table.Length >= frameCount * 4)
            {
                long start = BitConverter.ToUInt32(table, frame * 4);
                long end = frame + 1 < frameCount ? BitConverter.ToUInt32(table, (frame + 1) * 4) : long.MaxValue;
                var parts = new List<byte[]>();
                long position = 0;
                foreach (var fragment in fragments)
                {
                    if (position >= start && position < end)
                        parts.Add(fragment);
                    position += 8 + fragment.Length;
                }
                return DcmStream.Merge(parts);
            }
            if (fragments.Count == frameCount)
                return fragments[frame];

            throw new DcmImageException(ErrorCode.InvalidImageData, "Unable to find the fragments of a frame");
        }

        #region MPR

        /// <summary>
        /// Axial plane at pos: a slice of an axial series, or row pos of every slice of a coronal series.
        /// </summary>
        public static IDcmImageBuffer GetAxialBuffer(DcmSeries series, int pos)
        {
            if (series.Plane == DcmFile.PlaneType.Axial)
                return series.Slices[pos].Image.RawBuffer;
            return GetRowPlane(series, pos);
        }

        /// <summary>
        /// Coronal plane at pos: a slice of a coronal series, or row pos of every slice of an axial series.
        /// </summary>
        public static IDcmImageBuffer GetCoronalBuffer(DcmSeries series, int pos)
        {
            if (series.Plane == DcmFile.PlaneType.Coronal)
                return series.Slices[pos].Image.RawBuffer;
            return GetRowPlane(series, pos);
        }

        /// <summary>
        /// Sagittal plane at pos: column pos of every slice; for an axial series one slice per plane row,
        /// for a coronal series one slice per plane column.
        /// </summary>
        public static IDcmImageBuffer GetSaggitalBuffer(DcmSeries series, int pos)
        {
            int count = series.ImageCount;
            int height = series.Height;
            int width = series.Width;
            bool axial = series.Plane == DcmFile.PlaneType.Axial;
            int[] plane = new int[count * height];
            bool isColor = false;
            for (int i = 0; i < count; i++)
            {
                var slice = GetSlice(series, i);
                isColor = slice.IsColor;
                for (int r = 0; r < height; r++)
                {
                    int value = slice.Pixels[r * width + pos];
                    if (axial)
                        plane[i * height + r] = value;
                    else
                        plane[r * count + i] = value;
                }
            }
            return axial ? new DcmImageBuffer(count, height, plane, isColor) : new DcmImageBuffer(height, count, plane, isColor);
        }

        private static IDcmImageBuffer GetRowPlane(DcmSeries series, int pos)
        {
            int count = series.ImageCount;
            int width = series.Width;
            int[] plane = new int[count * width];
            bool isColor = false;
            for (int i = 0; i < count; i++)
            {
                var slice = GetSlice(series, i);
                isColor = slice.IsColor;
                Array.Copy(slice.Pixels, pos * width, plane, i * width, width);
            }
            return new DcmImageBuffer(count, width, plane, isColor);
        }

        private static DcmImageBuffer GetSlice(DcmSeries series, int index)
        {
            return (DcmImageBuffer)series.Slices[index].Image.RawBuffer;
        }

        #endregion MPR
    }
}
