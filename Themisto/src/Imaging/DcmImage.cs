/*
 * DcmImage pairs a DcmFile with a frame number, builds a DcmImageInfo from the file as soon as it
 * is constructed, and creates the raw pixel buffer through DcmImageBufferFactory only on the first
 * read of RawBuffer. Rendering goes from GetBitmap to GetPixels, which gets a pipeline from
 * PipelineFctory for the image info and display settings, lets the buffer turn its samples into
 * 8-bit output, optionally paints overlay pixels, and finally pads rows to DecodedStride. The
 * GetInstance overloads differ only in how the frame number is chosen. The static pixel methods do
 * the same conversion on a plain int sample array, converting each distinct sample value once.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Themisto.IO;
using Themisto.Common;
using Themisto.Data;
using Themisto.Imaging.LUT;
using Themisto.Imaging.Pipeline;

namespace Themisto.Imaging
{
    public class DcmImage
    {
        /// <summary>
        /// Null until RawBuffer is first read, then kept for the life of the instance; setting
        /// FrameNo afterwards does not replace it.
        /// </summary>
        IDcmImageBuffer rawBuffer;

        /// <summary>
        /// get and set gamma factor.
        /// </summary>
        public static double Gamma
        {
            // Stored in PerceptionLUT rather than per image, so a new value applies to every
            // DcmImage in the process.
            get
            {
                return PerceptionLUT.Gamma;
            }
            set
            {
                PerceptionLUT.Gamma = value;
            }
        }

        /// <summary>
        /// Gets ImageInfo.
        /// </summary>
        public DcmImageInfo ImageInfo { get; private set; }

        /// <summary>
        /// Gets or sets Frame No.
        /// </summary>
        public uint FrameNo { get; set; }

        /// <summary>
        /// Created under lock(this) so that concurrent first reads build only one buffer, using the
        /// ImageInfo, File and FrameNo values current at that moment.
        /// </summary>
        public IDcmImageBuffer RawBuffer
        {
            get
            {
                lock (this)
                {
                    if (rawBuffer == null)
                    {
                        rawBuffer = DcmImageBufferFactory.GetInstance(ImageInfo, File, FrameNo);
                    }
                    return rawBuffer;
                }
            }
        }

        /// <summary>
        /// Gets stride of a row.
        /// This is a size of buffere for one row.
        /// </summary>
        public int Stride
        {
            get { return ImageInfo.Stride; }
        }

        /// <summary>
        /// stride of decode.
        /// </summary>
        public int DecodedStride
        {
            get { return ImageInfo.DecodedStride; }
        }


        /// <summary>
        /// True exactly when the image is grayscale.
        /// </summary>
        public bool EnableApplyPalette
        {
            get { return ImageInfo.IsGrayscale; }
        }

        /// <summary>
        /// Gets DcmFile Instance.
        /// </summary>
        public DcmFile File { get; private set; }

        /// <summary>
        /// This method gets DCM image instance from file path
        /// </summary>
        /// <param name="path">File path</param>
        public static DcmImage GetInstance(string path)
        {
            // Opens and reads the file at the given path; see the next comment for how the frame
            // number is picked.
            DcmFile dcmFile = new DcmFile(path);
            uint frameNo = 0;
            // For a single-frame file the frame number comes from element (0020,0013) when
            // present, else 0; multi-frame files always start at frame 0.
            if (dcmFile.IsMultiFrame == false)
            {
                DataElement de = dcmFile.HaveValue(0x0020, 0x0013);
                if (de != null)
                {
                    frameNo = (uint)de.GetInt();
                }
            }
            return new DcmImage(dcmFile, frameNo);
        }

        /// <summary>
        /// This method gets DCM image instance from file path
        /// </summary>
        /// <param name="path">File path</param>
        /// <param name="frameNo">Frame number</param>
        public static DcmImage GetInstance(string path, uint frameNo)
        {
            DcmFile dcmFile = new DcmFile(path);
            return new DcmImage(dcmFile, frameNo);
        }

        /// <summary>
        /// Same frame-number rule as the path overload, except that any exception thrown while
        /// reading (0020,0013) is caught and the frame number falls back to 0.
        /// </summary>
        public static DcmImage GetInstance(DcmFile file)
        {
            uint frameNo = 0;
            if (file.IsMultiFrame == false)
            {
                #region workaround for some vender's implementation
                try
                {
                    DataElement de = file.HaveValue(0x0020, 0x0013);
                    if (de != null)
                    {
                        frameNo = (uint)de.GetInt();
                    }
                }
                catch (Exception)
                {
                    frameNo = 0;
                }
                #endregion
            }
            return new DcmImage(file, frameNo);
        }

        /// <summary>
        /// This method gets DCM image instance from the file and frame number.
        /// </summary>
        /// <param name="file">DCM format file</param>
        /// <param name="frameNo">Frame number</param>
        /// <returns>Instance of DcmImage</returns>
        public static DcmImage GetInstance(DcmFile file, uint frameNo)
        {
            return new DcmImage(file, frameNo);
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="file">DCM format file</param>
        /// <param name="frameNO">Frame number</param>
        public DcmImage(DcmFile file, uint frameNO)
        {
            this.File = file;
            this.FrameNo = frameNO;
            // Only the image description is read here; pixel data waits until RawBuffer is first
            // read.
            this.ImageInfo = new DcmImageInfo(file);
        }

        /// <summary>
        /// Loads the specific frame image.
        /// Decodes if image is encoded in Encapsulated Pixcel Data .
        /// </summary>
        public void LoadImage()
        {
            // Reading RawBuffer forces the lazy buffer creation; the returned reference is not
            // needed here.
            IDcmImageBuffer buffer = RawBuffer;
        }

        /// <summary>
        /// Gets the bitmap image with default display information.
        /// </summary>
        /// <returns>bitmap image</returns>
        public DcmBitmap GetBitmap()
        {
            return GetBitmap(new DcmDisplayInfo());
        }

        /// <summary>
        /// Gets the bitmap image with specifig information in DcmDisplayInfo.
        /// </summary>
        /// <param name="display">Display infomation</param>
        /// <returns>bitmap image</returns>
        public DcmBitmap GetBitmap(DcmDisplayInfo display = null)
        {
            if (this.ImageInfo == null)
                return null;
            if (display == null)
                display = new DcmDisplayInfo();

            // The pixels come back already overlaid and padded to DecodedStride.
            byte[] pixels = this.GetPixels(display);

            // Grayscale output has one byte per pixel and color output three; DcmBitmap also gets
            // both the display size and the stored Width and Height.
            int channels = ImageInfo.IsGrayscale ? 1 : 3;
            return new DcmBitmap(pixels, channels, ImageInfo.DisplayWidth, ImageInfo.DisplayHeight, (int)ImageInfo.Width, (int)ImageInfo.Height);
        }

        public byte[] GetPixels()
        {
            return GetPixels(new DcmDisplayInfo());
        }

        public byte[] GetPixels(DcmDisplayInfo display)
        {
            if (display == null)
            {
                display = new DcmDisplayInfo();
            }
            // Converts the raw samples through a pipeline built for this display; an empty
            // DcmDisplayInfo gives the default settings.
            byte[] dstBuffer = GetPixels(ImageInfo, display, this.RawBuffer);
            // None DICOM-Std spec: Show OverlayData
            if (ImageInfo.HaveOverLay && display.ShowOverlay == true)
            {
                int length = dstBuffer.Length;
                // Grayscale has one byte per pixel, so i is the pixel index passed to
                // IsOverlayPixel; overlay pixels become 0 for MONOCHROME1 and 255 otherwise.
                if (ImageInfo.IsGrayscale == true)
                {
                    for (int i = 0; i < length; i++)
                    {
                        byte value = dstBuffer[i];
                        if (ImageInfo.Overlays.IsOverlayPixel(this.FrameNo, i))
                        {
                            //MONOCHROME1:1 is black,MONOCHROME2:1 is  white
                            if (ImageInfo.PhotometricInterpretation == DcmPhotometricInterpretation.MONOCHROME1)
                            {
                                value = 0;
                            }
                            else
                            {
                                value = 255;
                            }
                        }
                        dstBuffer[i] = value;
                    }
                }
                else
                {
                    // Color output has three bytes per pixel, so i/3 is the pixel index, for
                    // example i = 6 is pixel 2; overlay pixels become (255, 0, 255).
                    for (int i = 0; i < length; i += 3)
                    {
                        if (ImageInfo.Overlays.IsOverlayPixel(this.FrameNo, i / 3))
                        {
                            dstBuffer[i] = 255;
                            dstBuffer[i + 1] = 0;
                            dstBuffer[i + 2] = 255;
                        }
                    }
                }
            }

            // Padding comes after the overlay pass so that the overlay indexes above refer to the
            // unpadded, tightly packed layout.
            dstBuffer = GetPaddingPixels(dstBuffer, ImageInfo);
            return dstBuffer;
        }

        /// <summary>
        /// Returns src itself when DecodedStride equals Width times DecodedSamplesPerPixel.
        /// Otherwise each row is copied into a new buffer of DecodedStride times Height bytes, and
        /// the bytes at the end of each row stay zero. Example: Width 3 with 3 samples gives a
        /// source stride of 9; with DecodedStride 12, rows start at 0, 12 and 24, and bytes 9 to 11
        /// of each row are zero.
        /// </summary>
        public static byte[] GetPaddingPixels(byte[] src, DcmImageInfo info)
        {
            byte[] dstBuffer = src;
            int dstStride = info.DecodedStride;
            if (dstStride != info.Width * info.DecodedSamplesPerPixel)
            {
                dstBuffer = new byte[dstStride * info.Height];
                int srcStride = info.Width * info.DecodedSamplesPerPixel;
                for (int i = 0; i < info.Height; i++)
                {
                    Array.Copy(src, i * srcStride, dstBuffer, i * dstStride, srcStride);
                }
            }
            return dstBuffer;
        }

        /// <summary>
        /// Two nulls are equal and exactly one null is unequal, which is what the XOR tests.
        /// Otherwise the two are equal when WW, WL, UseDefault, Invert and ShowOverlay all match.
        /// </summary>
        private bool IsSameDiplayInfo(DcmDisplayInfo a, DcmDisplayInfo b)
        {
            if (a == null && b == null)
                return true;
            if (a == null ^ b == null)
                return false;
            if ((a.WW == b.WW)
                && (a.WL == b.WL)
                && (a.UseDefault == b.UseDefault)
                && (a.Invert == b.Invert)
                && (a.ShowOverlay == b.ShowOverlay))
                return true;
            return false;
        }



        /// <summary>
        /// Copies a width by height window whose top-left corner is at (left, top). Positions
        /// outside the image become zero bytes, so negative left or top values pad the window with
        /// black. A window size of zero or less throws; a window starting at or past the right or
        /// bottom edge returns an all-zero buffer.
        /// </summary>
        private byte[] GetRectPixelBuffer(DcmImageInfo info, byte[] pixel, int left, int top, int width, int height)
        {
            int bufferSize = info.DecodedSamplesPerPixel * width * height;
            if (bufferSize <= 0)
                throw new DcmException(ErrorCode.InvalidArg, string.Format("left:{0}, top:{1}, width:{2}, height:{3}", left, top, width, height));
            byte[] buffer = new byte[bufferSize];
            if (left >= info.Width || top >= info.Height)
                return buffer;
            if (info.DecodedSamplesPerPixel == 1)
            {
                int dstRow = 0;
                for (int row = top; row < height + top; row++)
                {
                    int dstColumn = 0;
                    for (int column = left; column < width + left; column++)
                    {
                        byte pix = 0;
                        if (row >= 0 && row < info.Height && column >= 0 && column < info.Width)
                        {
                            // Single-sample rows are located with info.Stride.
                            pix = pixel[row * info.Stride + column];
                        }

                        buffer[dstRow * width + dstColumn] = pix;
                        dstColumn++;
                    }
                    dstRow++;
                }
            }
            else
            {
                // Color samples are gathered in a list of three bytes per pixel, then turned into
                // the returned array.
                List<byte> argb = new List<byte>(bufferSize);
                int dstRow = 0;
                for (int row = top; row < height + top; row++)
                {
                    int dstColumn = 0;
                    for (int column = left; column < width + left; column++)
                    {
                        byte[] pix = new byte[3] { 0, 0, 0 };
                        if (row >= 0 && row < info.Height && column >= 0 && column < info.Width)
                        {
                            // left + dstColumn equals column, so this reads the three bytes of
                            // that pixel in a row addressed by DecodedStride.
                            pix[0] = pixel[row * info.DecodedStride + (left + dstColumn) * 3];
                            pix[1] = pixel[row * info.DecodedStride + (left + dstColumn) * 3 + 1];
                            pix[2] = pixel[row * info.DecodedStride + (left + dstColumn) * 3 + 2];
                        }
                        for (int i = 0; i < 3; i++)
                        {
                            argb.Add(pix[i]);
                        }
                        dstColumn++;
                    }
                    dstRow++;
                }
                buffer = argb.ToArray();
            }

            return buffer;
        }

        /// <summary>
        /// The buffer applies the pipeline itself; its output is neither overlaid nor padded.
        /// </summary>
        public static byte[] GetPixels(DcmImageInfo info, DcmDisplayInfo display, IDcmImageBuffer buffer)
        {
            IPipeline pipeline = PipelineFctory.GetInstance(info, display);
            return buffer.GetPixels(pipeline);
        }

        /// <summary>
        /// dstBufferLen must be at least buffer.Length for grayscale and three times that for
        /// color, or writing dstBuffer goes past its end. Each distinct sample value is converted
        /// once and cached, so large areas of equal value cost one conversion.
        /// </summary>
        public static byte[] GetPixels(DcmImageInfo info, DcmDisplayInfo display, int dstBufferLen, int[] buffer)
        {
            IPipeline pipeline = PipelineFctory.GetInstance(info, display);

            byte[] dstBuffer = new byte[dstBufferLen];

            int length = buffer.Length;
            if (info.PhotometricInterpretation.EnableColor == false)
            {
                Dictionary<int, byte> cachedPixels = new Dictionary<int, byte>();
                for (int i = 0; i < length; i++)
                {
                    int value = buffer[i];
                    byte pixel = 0;
                    if (cachedPixels.ContainsKey(value) == false)
                    {
                        // Grayscale samples go through Convert as whole ints, so values wider than
                        // 8 bits reach the pipeline unchanged.
                        pixel = pipeline.Convert(value);
                        cachedPixels[value] = pixel;
                    }
                    else
                    {
                        pixel = cachedPixels[value];
                    }
                    dstBuffer[i] = pixel;
                }
            }
            else
            {

                Dictionary<int, byte[]> cachedPixels = new Dictionary<int, byte[]>();
                for (int i = 0; i < length; i++)
                {
                    int value = buffer[i];
                    byte[] pixel = null;
                    if (cachedPixels.ContainsKey(value) == false)
                    {
                        pixel = new byte[3];
                        // A color sample is packed as three bytes: bits 0 to 7 give output byte 0,
                        // bits 8 to 15 byte 1, and bits 16 to 23 byte 2. Example: 0x00102030 is
                        // converted from 0x30, 0x20 and 0x10 in that order.
                        pixel[0] = pipeline.Convert((byte)value);
                        pixel[1] = pipeline.Convert((byte)(value >> 8));
                        pixel[2] = pipeline.Convert((byte)(value >> 16));
                        cachedPixels[value] = pixel;
                    }
                    else
                    {
                        pixel = cachedPixels[value];

                    }
                    dstBuffer[(i * 3)] = pixel[0];
                    dstBuffer[(i * 3) + 1] = pixel[1];
                    dstBuffer[(i * 3) + 2] = pixel[2];
                }
            }

            return dstBuffer;
        }

        /// <summary>
        /// Same conversion and caching as GetPixels, but the overlay test comes first for each
        /// pixel, so overlay pixels skip the pipeline and the cache.
        /// </summary>
        public static byte[] GetPixelsWithOverlay(DcmImageInfo info, DcmDisplayInfo display, uint frameNO, int dstBufferLen, int[] buffer)
        {
            IPipeline pipeline = PipelineFctory.GetInstance(info, display);

            byte[] dstBuffer = new byte[dstBufferLen];

            int length = buffer.Length;
            if (info.PhotometricInterpretation.EnableColor == false)
            {
                Dictionary<int, byte> cachedPixels = new Dictionary<int, byte>();
                for (int i = 0; i < length; i++)
                {
                    byte pixel = 0;
                    // Overlay pixels take the same fixed values as in the instance GetPixels: 0
                    // for MONOCHROME1, 255 otherwise.
                    if (display.ShowOverlay && info.Overlays.IsOverlayPixel(frameNO, i))
                    {
                        //None DICOM-Std spec: Show OverlayData
                        if (info.PhotometricInterpretation == DcmPhotometricInterpretation.MONOCHROME1)
                        {
                            pixel = 0;
                        }
                        else
                        {
                            pixel = 255;
                        }
                    }
                    else
                    {
                        int value = buffer[i];
                        if (cachedPixels.ContainsKey(value) == false)
                        {
                            pixel = pipeline.Convert(value);
                            cachedPixels[value] = pixel;
                        }
                        else
                        {
                            pixel = cachedPixels[value];
                        }
                    }
                    dstBuffer[i] = pixel;
                }
            }
            else
            {

                Dictionary<int, byte[]> cachedPixels = new Dictionary<int, byte[]>();
                // A single three-byte scratch array is reused for every pixel; it is copied into
                // dstBuffer before the next pass overwrites it, and cached arrays are always
                // separate objects.
                byte[] sharedColorPixel = new byte[3];
                for (int i = 0; i < length; i++)
                {
                    int value = buffer[i];
                    byte[] pixel = null;
                    if (display.ShowOverlay && info.Overlays.IsOverlayPixel(frameNO, i))
                    {
                        // Color overlay pixels are painted (255, 0, 255), as in the instance
                        // GetPixels.
                        sharedColorPixel[0] = 255;
                        sharedColorPixel[1] = 0;
                        sharedColorPixel[2] = 255;
                    }
                    else
                    {
                        if (cachedPixels.ContainsKey(value) == false)
                        {
                            pixel = new byte[3];
                            sharedColorPixel[0] = pixel[0] = pipeline.Convert((byte)value);
                            sharedColorPixel[1] = pixel[1] = pipeline.Convert((byte)(value >> 8));
                            sharedColorPixel[2] = pixel[2] = pipeline.Convert((byte)(value >> 16));
                            cachedPixels[value] = pixel;
                        }
                        else
                        {
                            pixel = cachedPixels[value];
                            sharedColorPixel[0] = pixel[0];
                            sharedColorPixel[1] = pixel[1];
                            sharedColorPixel[2] = pixel[2];
                        }
                    }
                    dstBuffer[(i * 3)] = sharedColorPixel[0];
                    dstBuffer[(i * 3) + 1] = sharedColorPixel[1];
                    dstBuffer[(i * 3) + 2] = sharedColorPixel[2];
                }
            }

            return dstBuffer;
        }
    }
}
