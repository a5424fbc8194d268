/*
 * Describes a multiplanar reformat of a series: for a source plane (axial or coronal) and a
 * requested plane, the constructor picks the slice count, the source pixel size, the pixel spacing
 * and the display size. GetPlane then fetches the pixel buffer for one slice index from
 * DcmImageBufferFactory, runs it through a display pipeline built from the reformat's own image
 * info, pads it to row alignment and wraps it with its location in a DcmMprPlane. Reformatted
 * directions are stretched along the slice axis so that both display axes share one spacing.
 * Dispose and the finalizer both reset the state through CleanUp.
 */
using System;
using System.Collections.Generic;
using Themisto.Data;
using Themisto.Imaging.Pipeline;
using Themisto.IO;

namespace Themisto.Imaging
{
    public class DcmMPRImage : IDisposable
    {
        DcmSeries _Series;
        public int SliceCount { get; private set; }
        public DcmFile.PlaneType PlaneType { get; private set; }
        DcmImageInfo ImageInfo;
        DcmImageInfo mprImageInfo;


        public double PixelSpacing { get; private set; }
        public double PixelSpacingW { get; private set; }
        public double PixelSpacingH { get; private set; }
        public int Width { get; private set; }
        public int PixelWidth { get; private set; }
        public int Height { get; private set; }
        public int PixelHeight { get; private set; }
        public DcmSeries Series
        {
            get
            {
                return _Series;
            }
        }
        /// <summary>
        /// Bytes per row padded up to a multiple of 4. For example, Width 510 with 1 sample per
        /// pixel gives (510 + 3) / 4 * 4 = 512.
        /// </summary>
        public int Stride
        {
            get
            {
                return (this.Width * ImageInfo.DecodedSamplesPerPixel + 3) / 4 * 4;
            }
        }

        /// <summary>
        /// One slot per slice, filled with nulls by the constructor and cleared by CleanUp.
        /// </summary>
        List<IDcmImageBuffer> raws;

        /// <summary>
        /// Combinations not handled below, including a source series whose Plane is sagittal, leave
        /// every size at zero and raws null. mprImageInfo is still built from that state.
        /// </summary>
        public DcmMPRImage(DcmFile.PlaneType type, DcmSeries series)
        {
            this.PlaneType = type;
            this._Series = series;
            this.ImageInfo = series.ImageInfo;
            if (series.Plane == DcmFile.PlaneType.Axial)//如果原序列方位类型为横断面
            {
                if (this.PlaneType == DcmFile.PlaneType.Coronal)//要做重建的方向图冠状面
                {
                    // Coronal slices of an axial stack: one slice per source row, each as wide as
                    // the source and one pixel high per source image.
                    var size = series.Height;
                    this.raws = new List<IDcmImageBuffer>(size);
                    for (int i = 0; i < size; i++)
                    {
                        raws.Add(null);
                    }

                    this.PixelWidth = _Series.Width;
                    this.PixelHeight = _Series.ImageCount;
                    this.PixelSpacingW = _Series.PixelSpacingW;
                    // Height is resampled to the row spacing, so both axes use the same spacing.
                    this.PixelSpacingH = this.PixelSpacingW;
                    this.PixelSpacing = PixelSpacingW;
                    this.Width = PixelWidth;
                    // The slice axis is stretched to physical size. For example, slice spacing
                    // 2.5, pixel spacing 0.5 and 101 images give 2.5 / 0.5 * 100 = 500 rows.
                    this.Height = (int)(_Series.SliceSpacing / _Series.PixelSpacingW * (_Series.ImageCount - 1));
                    this.SliceCount = series.Height;
                }
                else if (this.PlaneType == DcmFile.PlaneType.Sagittal)//要做重建的方向为矢状面
                {
                    var size = series.Width;
                    this.raws = new List<IDcmImageBuffer>(size);
                    for (int i = 0; i < size; i++)
                    {
                        raws.Add(null);
                    }

                    // Sagittal slices of an axial stack: one per source column, with source rows
                    // running horizontally. Column spacing therefore comes from the source's row
                    // spacing.
                    this.PixelWidth = _Series.Height;
                    this.PixelHeight = _Series.ImageCount;
                    this.PixelSpacingW = _Series.PixelSpacingH;
                    this.PixelSpacingH = this.PixelSpacingW;
                    this.PixelSpacing = PixelSpacingW;
                    this.Width = PixelWidth;
                    double h = _Series.SliceSpacing / _Series.PixelSpacingH * (_Series.ImageCount - 1);
                    this.Height = (int)h;
                    this.SliceCount = series.Width;
                }
                else if (this.PlaneType == DcmFile.PlaneType.Axial)//要做重建的方向为横断面
                {
                    var size = _Series.ImageCount;
                    this.raws = new List<IDcmImageBuffer>(size);
                    for (int i = 0; i < size; i++)
                    {
                        raws.Add(null);
                    }

                    this.PixelWidth = _Series.Width;
                    this.PixelHeight = _Series.Height;
                    this.PixelSpacingW = _Series.PixelSpacingW;
                    this.PixelSpacingH = _Series.PixelSpacingH;
                    // Same-plane display keeps the larger spacing and shrinks the finer axis. For
                    // example, 512×512 pixels at W 0.5 and H 0.8 give PixelSpacing 0.8, Width 512
                    // × 0.5 / 0.8 = 320 and Height 512.
                    this.PixelSpacing = Math.Max(PixelSpacingH, PixelSpacingW);
                    this.Width = (int)(PixelWidth * (PixelSpacingW / PixelSpacing));
                    this.Height = (int)(PixelHeight * (PixelSpacingH / PixelSpacing));
                    this.SliceCount = series.ImageCount;
                }
            }
            else if (series.Plane == DcmFile.PlaneType.Coronal)//如果原序列方位类型为冠状面
            {
                if (this.PlaneType == DcmFile.PlaneType.Coronal)//要做重建的方向为冠状面 
                {
                    var size = _Series.ImageCount;
                    this.raws = new List<IDcmImageBuffer>(size);
                    for (int i = 0; i < size; i++)
                    {
                        raws.Add(null);
                    }

                    this.PixelWidth = _Series.Width;
                    this.PixelHeight = _Series.Height;
                    this.PixelSpacingW = _Series.PixelSpacingW;
                    this.PixelSpacingH = _Series.PixelSpacingH;
                    this.PixelSpacing = Math.Max(PixelSpacingH, PixelSpacingW);
                    this.Width = (int)(PixelWidth * (PixelSpacingW / PixelSpacing));
                    this.Height = (int)(PixelHeight * (PixelSpacingH / PixelSpacing));
                    this.SliceCount = series.ImageCount;
                }
                else if (this.PlaneType == DcmFile.PlaneType.Sagittal)//要做重建的方向为矢状面
                {
                    var size = series.Width;
                    this.raws = new List<IDcmImageBuffer>(size);
                    for (int i = 0; i < size; i++)
                    {
                        raws.Add(null);
                    }

                    // From a coronal stack, the image index runs horizontally, so the physical
                    // stretch applies to Width while Height stays at the source row count.
                    this.PixelWidth = _Series.ImageCount;
                    this.PixelHeight = _Series.Height;
                    this.PixelSpacingW = _Series.PixelSpacingH;
                    this.PixelSpacingH = this.PixelSpacingW;
                    this.PixelSpacing = PixelSpacingW;
                    var h = _Series.SliceSpacing / _Series.PixelSpacingH * (_Series.ImageCount - 1);
                    this.Height = PixelHeight;
                    this.Width = (int)h;
                    this.SliceCount = series.Width;

                }
                else if (this.PlaneType == DcmFile.PlaneType.Axial)//要做重建的方向为横断面
                {
                    // Axial slices of a coronal stack mirror the axial-to-coronal case: one per
                    // source row, with the image count stretched vertically.
                    var size = series.Height;
                    this.raws = new List<IDcmImageBuffer>(size);
                    for (int i = 0; i < size; i++)
                    {
                        raws.Add(null);
                    }

                    this.PixelWidth = _Series.Width;
                    this.PixelHeight = _Series.ImageCount;
                    this.PixelSpacingW = _Series.PixelSpacingW;
                    this.PixelSpacingH = this.PixelSpacingW;
                    this.PixelSpacing = PixelSpacingW;
                    this.Width = PixelWidth;
                    this.Height = (int)(_Series.SliceSpacing / _Series.PixelSpacingW * (_Series.ImageCount - 1));
                    this.SliceCount = series.Height;
                }
            }
            // Built last because DcmImageInfo reads the sizes and spacings assigned above.
            this.mprImageInfo = new DcmImageInfo(this);
        }

        /// <summary>
        /// Finalizer path for instances that were never disposed. CleanUp tolerates raws already
        /// being null.
        /// </summary>
        ~DcmMPRImage()
        {
            this.CleanUp();
        }

        public void Dispose()
        {
            this.CleanUp();
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Drops the slot list and the series reference and zeroes the sizes. After this, GetPlane
        /// has no series to read from.
        /// </summary>
        void CleanUp()
        {
            if (this.raws != null)
            {
                this.raws.Clear();
            }
            this.raws = null;
            this.PixelSpacingW = 0;
            this.PixelSpacingH = 0;
            this.Width = 0;
            this.PixelWidth = 0;
            this.Height = 0;
            this.PixelHeight = 0;
            this._Series = null;
        }

        /// <summary>
        /// pos is a slice index within SliceCount. Pixels come out of the pipeline at
        /// PixelWidth×PixelHeight and are padded using mprImageInfo before the bitmap is given both
        /// the display size and the pixel size.
        /// </summary>
        public DcmMprPlane GetPlane(DcmDisplayInfo display, int pos)
        {
            DcmMprPlane plane = null;
            IDcmImageBuffer buffer = GetImageBuffer(this.Series, pos);
            IPipeline pipeline = PipelineFctory.GetInstance(this.mprImageInfo, display);
            byte[] bytes = buffer.GetPixels(pipeline);
            bytes = DcmImage.GetPaddingPixels(bytes, this.mprImageInfo);
            DcmBitmap maprBitmap = new DcmBitmap(bytes, ImageInfo.DecodedSamplesPerPixel, Width, Height, PixelWidth, PixelHeight);
            // A same-plane slice sits pos slice spacings deep. A reformatted slice steps one
            // source pixel per index, so pos 10 at spacing 0.5 gives 5.0.
            double location = PlaneType == Series.Plane ? Series.SliceSpacing * pos : PixelSpacing * pos;
            plane = new DcmMprPlane(PlaneType, maprBitmap, location, pos);
            return plane;
        }

        /// <summary>
        /// Chooses the factory call by the requested plane and reads this.Series. Any other plane
        /// type returns null.
        /// </summary>
        IDcmImageBuffer GetImageBuffer(DcmSeries series, int pos)
        {
            IDcmImageBuffer buffer = null;
            if (this.PlaneType == DcmFile.PlaneType.Coronal)
            {
                buffer = DcmImageBufferFactory.GetCoronalBuffer(this.Series, pos);
            }
            else if (this.PlaneType == DcmFile.PlaneType.Sagittal)
            {
                buffer = DcmImageBufferFactory.GetSaggitalBuffer(this.Series, pos);
            }
            else if (this.PlaneType == DcmFile.PlaneType.Axial)
            {
                buffer = DcmImageBufferFactory.GetAxialBuffer(this.Series, pos);
            }
            return buffer;
        }
    }
}
