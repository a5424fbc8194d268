/*
 * Collects the parameters needed to decode and display one DICOM image: pixel layout, byte order,
 * palettes, rescale values, a default window, overlays and pixel spacing. Both constructors read
 * the same image-pixel tags, the MPR one from the series' first frame file. They throw
 * DcmException when a required tag is missing, and fill derived values such as SwapBytes, Stride
 * and a window built from the pixel range when none is stored. The remaining properties compute
 * sizes from those fields. IsSame reports whether two instances agree on every layout, rescale and
 * spacing value it checks.
 */
#region Using Directives

using System;

using Themisto.Common;
using Themisto.Data;
using Themisto.IO;
using DcmStream = Themisto.IO.DcmStream;

using Imageing = Themisto.Imaging;
using Palette = Themisto.Imaging.Palette;

#endregion Using Directives

namespace Themisto.Imaging
{
    /// <summary>
    /// Values are fixed at construction; only SwapBytes, Palette and DcmPalette have public
    /// setters.
    /// </summary>
    public class DcmImageInfo
    {
        #region Public Static Members

        /// <summary>
        /// Static, so a single Grayscale palette object is shared by all instances instead of being
        /// built per image.
        /// </summary>
        public static Palette.Grayscale GrayscalePalette = new Palette.Grayscale();

        #endregion Public Static Members

        #region Planar configuration enum

        /// <summary>
        /// GetPlanarConfiguration maps a stored 0 to RGB and any other stored value to RRGGBB. None
        /// is returned only when the tag is absent and the photometric interpretation is not RGB.
        /// </summary>
        public enum ePlanarConfiguration
        {
            //SET: Indicates that Samples Per Pixel are ordered as required for
            //      PHOTOMETRIC INTERPRETATION RGB.
            None = 0,

            //SET: RGB[RGB]
            RGB = 1,

            //SET: [RRRR][GGGG][BBBB]
            RRGGBB = 2
        }

        #endregion Planar configuration enum

        #region Private Variables

        /// <summary>
        /// Index 0 is the height-direction spacing (PixelSpacingH) and index 1 the width-direction
        /// spacing (PixelSpacingW). It stays {0, 0} when no spacing is read, which PixelSpacing,
        /// RatioX/RatioY and the display size treat as unknown spacing.
        /// </summary>
        private double[] pixelspacing = new double[2];

        #endregion Private Variables

        #region Constructors

        /// <summary>
        /// Builds the info from a single file. Any DcmException raised inside, including the
        /// missing-tag ones below, passes through unchanged; every other exception is wrapped as
        /// UnsupportedImageFormat.
        /// </summary>
        public DcmImageInfo(DcmFile file)
        {
            try
            {
                // The ushort casts keep only the low 16 bits of the file's width and height.
                Width = (UInt16)file.Width;
                Height = (UInt16)file.Height;

                // A null from HaveValue is treated as a missing tag. The four tags checked this
                // way are required, while samples per pixel, rescale, window and spacing fall back
                // to defaults.
                if (file.HaveValue(0x0028, 0x0100) == null)
                    throw new DcmException(ErrorCode.InvalidImageData, "No BitsAllocated tag");

                BitsAllocated = file[0x0028, 0x0100].GetUShort();

                if (file.HaveValue(0x0028, 0x0101) == null)
                    throw new DcmException(ErrorCode.InvalidImageData, "No BitsStored tag");

                BitsStored = file[0x0028, 0x0101].GetUShort();

                if (file.HaveValue(0x0028, 0x0102) == null)
                    throw new DcmException(ErrorCode.InvalidImageData, "No HighBits tag");

                HighBits = file[0x0028, 0x0102].GetUShort();

                if (file.HaveValue(0x0028, 0x0103) == null)
                    throw new DcmException(ErrorCode.InvalidImageData, "No PixelRepresentation tag");

                PixelRepresentation = file[0x0028, 0x0103].GetUShort();
                // PhotometricInterpretation must be assigned before GetPlanarConfiguration runs,
                // because that method reads it when the planar configuration tag is absent.
                PhotometricInterpretation = DcmPhotometricInterpretation.GetInstance(file);
                PlanarConfiguration = GetPlanarConfiguration(file);

                TransferSyntax = file.TransferSyntax;
                Endian = TransferSyntax.Endian;

                // A missing samples-per-pixel value is taken as 1, a single-channel image.
                if (file.HaveValue(0x0028, 0x0002) == null)
                    SamplesPerPixel = 1;
                else
                    SamplesPerPixel = file[0x0028, 0x0002].GetUShort();

                // True when the transfer syntax's byte order differs from this machine's, for
                // example big endian data on a little-endian machine, so multi-byte samples arrive
                // in the opposite order.
                SwapBytes = Endian != DcmStream.LocalMachineEndian();

                // A palette-color image without palette data is rejected. Palette data found in
                // any other image is still loaded into DcmPalette.
                if (PhotometricInterpretation.IsPalette && !file.HavePalette)
                    throw new DcmImageException(ErrorCode.InvalidImageData, "No Palette Data for PALETTE COLOR");

                if (file.HavePalette)
                    DcmPalette = new Palette.DcmPalette(file);

                // The defaults 0 and 1 make the rescale an identity when the tags are missing, so
                // the range mapping below leaves raw values unchanged.
                RescaleIntercept = 0.0;
                if (file.HaveValue(0x0028, 0x1052) != null)
                    RescaleIntercept = file[0x0028, 0x1052].GetDouble();

                RescaleSlope = 1.0;
                if (file.HaveValue(0x0028, 0x1053) != null)
                    RescaleSlope = file[0x0028, 0x1053].GetDouble();

                // WW and WL are read only when both tags exist. With either one missing, both stay
                // 0 and the derived window below is used.
                if ((file.HaveValue(0x0028, 0x1051) != null) &&
                     (file.HaveValue(0x0028, 0x1050) != null))
                {
                    WW = file[0x0028, 0x1051].GetDouble();
                    WL = file[0x0028, 0x1050].GetDouble();
                }

                // Also reached when both tags are present but hold 0. The window then spans the
                // rescaled value range: 16 bits unsigned, no range tags, slope 1 and intercept
                // -1024 give min -1024 and max 64511, hence WW 65535 and WL 31743.5.
                if (WW == 0 && WL == 0)
                {
                    double min = 0.0;
                    double max = 0.0;

                    // When both range tags exist, their integer values are rescaled directly and
                    // the bit-depth defaults are skipped.
                    if ((file.HaveValue(0x0028, 0x0106) != null) &&
                         (file.HaveValue(0x0028, 0x0107) != null))
                    {
                        min = file[0x0028, 0x0106].GetInt() * RescaleSlope + RescaleIntercept;
                        max = file[0x0028, 0x0107].GetInt() * RescaleSlope + RescaleIntercept;
                    }
                    else
                    {
                        // Fallback range from bit depth. BitsAllocated 8 gives 0..255. Otherwise,
                        // a BitsStored other than 8 gives the full unsigned or signed 16-bit range
                        // chosen by PixelRepresentation, and BitsStored 8 within a wider
                        // allocation gives 0..255.
                        if (file[0x0028, 0x0100].GetUShort() == 8)
                        {
                            min = 0;
                            max = 255;
                        }
                        else if (BitsStored != 8)
                        {
                            if (PixelRepresentation == 0)
                            {
                                min = 0;
                                max = 65535;
                            }
                            else
                            {
                                min = -32768;
                                max = 32767;
                            }
                        }
                        else
                        {
                            min = 0;
                            max = 255;
                        }

                        min = min * RescaleSlope + RescaleIntercept;
                        max = max * RescaleSlope + RescaleIntercept;
                    }

                    // The window level is the midpoint of the range: min 0 and max 255 give WW 255
                    // and WL 127.5.
                    WW = (max - min);
                    WL = (((max - min) / 2) + min);
                }

                // Only this constructor builds an overlay manager. The MPR constructor leaves it
                // null, which HaveOverLay reports as false.
                overlays = new DcmOverlayManager(file);

                // Row length in samples, rounded up to a multiple of four; bytes per sample are
                // not included. Width 513 with 1 sample gives 516, and with 3 samples gives (1539
                // + 3) / 4 * 4 = 1540.
                Stride = (Width * SamplesPerPixel + 3) / 4 * 4;

                if (file.HaveValue(0x0028, 0x0030) != null)
                {
                    // The stored array replaces the default {0, 0}. Its first value is used as the
                    // height spacing and its second as the width spacing.
                    pixelspacing = file[0x0028, 0x0030].GetDoubleArray();
                }

                // Each axis is scaled by its spacing relative to the smaller spacing, so the finer
                // axis keeps its pixel count. Spacing {0.5, 1.0} on a 256 x 256 image gives
                // DisplayWidth 512 and DisplayHeight 256, and the int casts drop fractions. Zero
                // spacing keeps the pixel size.
                if (PixelSpacing == 0.0)
                {
                    _DisplayWidth = Width;
                    _DisplayHeight = Height;
                }
                else
                {
                    _DisplayWidth = (int)(Width * (pixelspacing[1] / PixelSpacing));
                    _DisplayHeight = (int)(Height * (pixelspacing[0] / PixelSpacing));
                }
            }
            catch (DcmException de)
            {
                throw de;
            }
            catch (Exception ex)
            {
                throw new DcmException(ErrorCode.UnsupportedImageFormat, ex);
            }
        }

        /// <summary>
        /// Builds the info for an MPR image. Pixel size, display size and both spacings come from
        /// the MPR object; every other value comes from the series' first frame file, with the same
        /// required-tag, default and window rules as the file constructor.
        /// </summary>
        public DcmImageInfo(DcmMPRImage mpr)
        {
            try
            {
                DcmSeries ds = mpr.Series;
                DcmFile file = ds.FirstFrameFile;

                // The display size is copied from the MPR object rather than derived from spacing
                // as in the file constructor.
                Width = (ushort)mpr.PixelWidth;
                Height = (ushort)mpr.PixelHeight;
                _DisplayWidth = mpr.Width;
                _DisplayHeight = mpr.Height;

                if (file.HaveValue(0x0028, 0x0100) == null)
                    throw new DcmException(ErrorCode.InvalidImageData, "No BitsAllocated tag");

                BitsAllocated = file[0x0028, 0x0100].GetUShort();

                if (file.HaveValue(0x0028, 0x0101) == null)
                    throw new DcmException(ErrorCode.InvalidImageData, "No BitsStored tag");

                BitsStored = file[0x0028, 0x0101].GetUShort();

                if (file.HaveValue(0x0028, 0x0102) == null)
                    throw new DcmException(ErrorCode.InvalidImageData, "No HighBits tag");

                HighBits = file[0x0028, 0x0102].GetUShort();

                if (file.HaveValue(0x0028, 0x0103) == null)
                    throw new DcmException(ErrorCode.InvalidImageData, "No PixelRepresentation tag");

                PixelRepresentation = file[0x0028, 0x0103].GetUShort();
                PhotometricInterpretation = DcmPhotometricInterpretation.GetInstance(file);
                PlanarConfiguration = GetPlanarConfiguration(file);

                TransferSyntax = file.TransferSyntax;
                Endian = TransferSyntax.Endian;

                if (file.HaveValue(0x0028, 0x0002) == null)
                    SamplesPerPixel = 1;
                else
                    SamplesPerPixel = file[0x0028, 0x0002].GetUShort();

                SwapBytes = Endian != DcmStream.LocalMachineEndian();

                if (PhotometricInterpretation.IsPalette && !file.HavePalette)
                    throw new DcmImageException(ErrorCode.InvalidImageData, "No Palette Data for PALETTE COLOR");

                if (file.HavePalette)
                    DcmPalette = new Palette.DcmPalette(file);

                RescaleIntercept = 0.0;
                if (file.HaveValue(0x0028, 0x1052) != null)
                    RescaleIntercept = file[0x0028, 0x1052].GetDouble();

                RescaleSlope = 1.0;
                if (file.HaveValue(0x0028, 0x1053) != null)
                    RescaleSlope = file[0x0028, 0x1053].GetDouble();

                if ((file.HaveValue(0x0028, 0x1051) != null) &&
                     (file.HaveValue(0x0028, 0x1050) != null))
                {
                    WW = file[0x0028, 0x1051].GetDouble();
                    WL = file[0x0028, 0x1050].GetDouble();
                }

                if (WW == 0.0 && WL == 0.0)
                {
                    double min = 0.0;
                    double max = 0.0;

                    if ((file.HaveValue(0x0028, 0x0106) != null) &&
                         (file.HaveValue(0x0028, 0x0107) != null))
                    {
                        min = file[0x0028, 0x0106].GetInt() * RescaleSlope + RescaleIntercept;
                        max = file[0x0028, 0x0107].GetInt() * RescaleSlope + RescaleIntercept;
                    }
                    else
                    {
                        if (file[0x0028, 0x0100].GetUShort() == 8)
                        {
                            min = 0;
                            max = 255;
                        }
                        else if (BitsStored != 8)
                        {
                            if (PixelRepresentation == 0)
                            {
                                min = 0;
                                max = 65535;
                            }
                            else
                            {
                                min = -32768;
                                max = 32767;
                            }
                        }
                        else
                        {
                            min = 0;
                            max = 255;
                        }

                        min = min * RescaleSlope + RescaleIntercept;
                        max = max * RescaleSlope + RescaleIntercept;
                    }

                    WW = (max - min);
                    WL = (((max - min) / 2) + min);
                }

                Stride = (Width * SamplesPerPixel + 3) / 4 * 4;

                // The spacing is written into the existing two-element array in the same layout
                // the file constructor uses: index 0 height, index 1 width.
                pixelspacing[0] = mpr.PixelSpacingH;
                pixelspacing[1] = mpr.PixelSpacingW;
            }
            catch (DcmException de)
            {
                throw de;
            }
            catch (Exception ex)
            {
                throw new DcmException(ErrorCode.UnsupportedImageFormat, ex);
            }
        }

        #endregion Constructors

        #region Public Properties

        /// <summary>
        /// True for any transfer syntax except the three uncompressed ones and Deflated Explicit VR
        /// Little Endian, so deflated data counts as not compressed here.
        /// </summary>
        public bool IsCompressed
        {
            get
            {
                return (TransferSyntax.Uid != DcmUID.ImplicitVRLittleEndian.UID &&
                        TransferSyntax.Uid != DcmUID.ExplicitVRBigEndian.UID &&
                        TransferSyntax.Uid != DcmUID.ExplicitVRLittleEndian.UID &&
                        TransferSyntax.Uid != DcmUID.DeflatedExplicitVRLittleEndian.UID);
            }
        }

        public DcmTransferSyntax TransferSyntax { get; private set; }

        public DcmStream.eEndian Endian { get; private set; }

        /// <summary>
        /// Publicly settable, unlike the other layout values; the constructors set it by comparing
        /// Endian with the local machine.
        /// </summary>
        public bool SwapBytes { get; set; }

        public UInt16 Width { get; private set; }

        public UInt16 Height { get; private set; }

        public UInt16 BitsAllocated { get; private set; }

        public UInt16 BitsStored { get; private set; }

        public UInt16 HighBits { get; private set; }

        public UInt16 PixelRepresentation { get; private set; }

        public DcmPhotometricInterpretation PhotometricInterpretation { get; private set; }

        public ePlanarConfiguration PlanarConfiguration { get; private set; }

        /// <summary>
        /// パレットを使用したグレイスケール/パレットカラー
        /// </summary>
        public Imageing.Palette.IPalette Palette { get; set; }

        public int SamplesPerPixel { get; private set; }

        public Palette.DcmPalette DcmPalette { get; set; }

        /// <summary>
        /// グレイスケールかどうか
        /// </summary>
        public bool IsGrayscale
        {
            get { return !PhotometricInterpretation.EnableColor; }
        }

        /// <summary>
        /// 1フレーム分のデコード後の大きさを返す
        /// </summary>
        public int DecodedFrameSize
        {
            // Bytes in one decoded frame at the stored sample count: 16 bits, 1 sample and 512 x
            // 512 give 2 * 1 * 512 * 512 = 524288. It uses SamplesPerPixel, not
            // DecodedSamplesPerPixel.
            get { return BytesAllocated * SamplesPerPixel * Width * Height; }
        }

        /// <summary>
        /// 1画素が使用しているバイト数を返す。
        /// </summary>
        /// <value>1画素が使用しているバイト数</value>
        public int BytesAllocated
        {
            get
            {
                // Rounds bits up to whole bytes: 12 bits gives 1 + 1 = 2, and 8 bits gives exactly
                // 1.
                var pix = BitsAllocated / 8;
                if (BitsAllocated % 8 > 0)
                    pix += 1;
                return pix;
            }
        }

        public double RescaleIntercept { get; private set; }

        public double RescaleSlope { get; private set; }

        public double WW { get; private set; }

        public double WL { get; private set; }

        public bool HaveOverLay
        {
            get
            {
                if (overlays == null)
                    return false;

                return overlays.HaveOverlay;
            }
        }

        /// <summary>
        /// Like Stride, but counts 1 sample per pixel for grayscale and 3 for color, padded to a
        /// multiple of four: Width 5 in color gives (15 + 3) / 4 * 4 = 16.
        /// </summary>
        public int DecodedStride
        {
            get { return (Width * DecodedSamplesPerPixel + 3) / 4 * 4; }
        }

        public int DecodedSamplesPerPixel
        {
            get
            {
                if (!PhotometricInterpretation.EnableColor)
                    return 1;
                return 3;
            }
        }

        public bool IsSigned
        {
            get
            {
                // Only PixelRepresentation 1 counts as signed; every other value is treated as
                // unsigned.
                return PixelRepresentation == 1;
            }
        }

        public int Stride { get; private set; }

        private DcmOverlayManager overlays;

        public DcmOverlayManager Overlays
        {
            get
            {
                return overlays;
            }
        }

        /// <summary>
        /// The smaller of the two spacings, taken through GetPixelSpacing. It is 0 when no spacing
        /// is known, which RatioX, RatioY and the file constructor's display sizing test for.
        /// </summary>
        public double PixelSpacing
        {
            get
            {
                return GetPixelSpacing(pixelspacing[0], pixelspacing[1]);
            }
        }

        public double PixelSpacingW
        {
            get
            {
                return pixelspacing[1];
            }
        }

        public double PixelSpacingH
        {
            get
            {
                return pixelspacing[0];
            }
        }

        private int _DisplayWidth;
        public int DisplayWidth
        {
            get
            {
                return _DisplayWidth;
            }
        }

        private int _DisplayHeight;
        public int DisplayHeight
        {
            get
            {
                return _DisplayHeight;
            }
        }


        /// <summary>
        /// Width-direction display factor, the same one the file constructor applies to
        /// DisplayWidth; it is 1 when spacing is unknown.
        /// </summary>
        public double RatioX
        {
            get
            {
                if (PixelSpacing == 0)
                    return 1;

                return pixelspacing[1] / PixelSpacing;
            }
        }

        /// <summary>
        /// Same rule for the height direction, using the index 0 spacing.
        /// </summary>
        public double RatioY
        {
            get
            {
                if (PixelSpacing == 0)
                    return 1;

                return pixelspacing[0] / PixelSpacing;
            }
        }
        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Compares layout, byte order, rescale and spacing values one by one and returns false at
        /// the first difference. WW, WL, TransferSyntax, the palettes and the overlays are not
        /// compared, and doubles must match exactly. A null argument throws NullReferenceException.
        /// </summary>
        public static bool IsSame(DcmImageInfo info1, DcmImageInfo info2)
        {
            if (info1.BitsAllocated != info2.BitsAllocated)
                return false;

            if (info1.BitsStored != info2.BitsStored)
                return false;

            if (info1.BytesAllocated != info2.BytesAllocated)
                return false;

            if (info1.DecodedFrameSize != info2.DecodedFrameSize)
                return false;

            if (info1.DecodedSamplesPerPixel != info2.DecodedSamplesPerPixel)
                return false;

            if (info1.DecodedStride != info2.DecodedStride)
                return false;

            if (info1.DisplayHeight != info2.DisplayHeight)
                return false;

            if (info1.DisplayWidth != info2.DisplayWidth)
                return false;

            if (info1.Endian != info2.Endian)
                return false;

            if (info1.Height != info2.Height)
                return false;

            if (info1.HighBits != info2.HighBits)
                return false;

            if (info1.IsGrayscale != info2.IsGrayscale)
                return false;

            if (info1.IsSigned != info2.IsSigned)
                return false;

            if (info1.PhotometricInterpretation != info2.PhotometricInterpretation)
                return false;

            if (info1.PixelRepresentation != info2.PixelRepresentation)
                return false;

            if (info1.PixelSpacing != info2.PixelSpacing)
                return false;

            if (info1.PlanarConfiguration != info2.PlanarConfiguration)
                return false;

            if (info1.RatioX != info2.RatioX)
                return false;

            if (info1.RatioY != info2.RatioY)
                return false;

            if (info1.RescaleIntercept != info2.RescaleIntercept)
                return false;

            if (info1.RescaleSlope != info2.RescaleSlope)
                return false;

            if (info1.SamplesPerPixel != info2.SamplesPerPixel)
                return false;

            if (info1.Stride != info2.Stride)
                return false;

            if (info1.SwapBytes != info2.SwapBytes)
                return false;

            if (info1.Width != info2.Width)
                return false;

            return true;
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Returns RGB (interleaved) for a stored 0 and RRGGBB for any other stored value. Without
        /// the tag, RGB photometric images default to interleaved and all others to None.
        /// </summary>
        private ePlanarConfiguration GetPlanarConfiguration(DcmFile file)
        {
            var element = file.HaveValue(0x0028, 0x0006);

            if (element == null)
            {
                if (PhotometricInterpretation == DcmPhotometricInterpretation.RGB)
                    return ePlanarConfiguration.RGB;

                return ePlanarConfiguration.None;
            }

            var planarconfig = element.GetUShort();

            if (planarconfig == 0)
                return ePlanarConfiguration.RGB;

            return ePlanarConfiguration.RRGGBB;
        }

        #endregion Private Methods

        /// <summary>
        /// The finer of the two spacings becomes the reference: (0.5, 1.0) gives 0.5.
        /// </summary>
        public static double GetPixelSpacing(double w, double h)
        {
            return Math.Min(w, h);
        }

    }
}
