/*
 * Maps the strings a DICOM Photometric Interpretation value can hold onto a fixed set of shared
 * descriptor objects, each flagging whether the pixels are color and whether they are RGB, palette
 * or YBR encoded. The nine instances are built by static field initializers and then registered by
 * their Value in a dictionary in the static constructor; the private constructor stops any other
 * instance from being made. Callers resolve an instance either from a raw string or from a
 * DcmFile, and compare instances with == or Equals, which both go by Value.
 */
using System.Collections.Generic;
using Themisto.Common;
using Themisto.IO;

namespace Themisto.Imaging
{
    /// <summary>
    /// http://dicom.nema.org/medical/Dicom/2011/11_03pu3.pdf
    /// PS 3.3 Page No. 558
    /// </summary>
    public class DcmPhotometricInterpretation
    {
        /// <summary>
        /// Keyed by each instance's exact Value string with the default case-sensitive comparer, so
        /// lookups of "rgb" or "Rgb" fail; it is filled once and only read afterward.
        /// </summary>
        private static Dictionary<string, DcmPhotometricInterpretation> interpretations
            = new Dictionary<string, DcmPhotometricInterpretation>();

        /// <summary>
        /// Across all nine instances EnableColor is true exactly when one of IsRGB, IsPalette or
        /// IsYBR is true, and no instance sets more than one of those three.
        /// </summary>
        public static readonly DcmPhotometricInterpretation MONOCHROME1  = new DcmPhotometricInterpretation
                                                {
                                                    Value = "MONOCHROME1",
                                                    Description = "MONOCHROME 1",
                                                    EnableColor = false,
                                                    IsRGB = false,
                                                    IsPalette = false,
                                                    IsYBR = false
                                                };

        /// <summary>
        /// IsRGB is not assigned here, so it keeps the bool default of false, like the other
        /// monochrome entry.
        /// </summary>
        public static readonly DcmPhotometricInterpretation MONOCHROME2  = new DcmPhotometricInterpretation
                                                {
                                                    Value = "MONOCHROME2",
                                                    Description = "MONOCHROME 2",
                                                    EnableColor = false,
                                                    IsPalette = false,
                                                    IsYBR = false
                                                };

        public static readonly DcmPhotometricInterpretation PALETTE_COLOR  = new DcmPhotometricInterpretation
                                                {
                                                    Value = "PALETTE COLOR",
                                                    Description = "PALETTE COLOR",
                                                    EnableColor = true,
                                                    IsRGB = false,
                                                    IsPalette = true,
                                                    IsYBR = false
                                                };

        public static readonly DcmPhotometricInterpretation RGB  = new DcmPhotometricInterpretation
                                                {
                                                    Value = "RGB",
                                                    Description = "RGB",
                                                    EnableColor = true,
                                                    IsRGB = true,
                                                    IsPalette = false,
                                                    IsYBR = false
                                                };

        public static readonly DcmPhotometricInterpretation YBR_FULL  = new DcmPhotometricInterpretation
                                                {
                                                    Value = "YBR_FULL",
                                                    Description = "YBR FULL",
                                                    EnableColor = true,
                                                    IsRGB = false,
                                                    IsPalette = false,
                                                    IsYBR = true
                                                };

        public static readonly DcmPhotometricInterpretation YBR_FULL_422  = new DcmPhotometricInterpretation
                                                {
                                                    Value = "YBR_FULL_422",
                                                    Description = "YBR FULL 422",
                                                    EnableColor = true,
                                                    IsRGB = false,
                                                    IsPalette = false,
                                                    IsYBR = true
                                                };

        public static readonly DcmPhotometricInterpretation YBR_PARTIAL_422  = new DcmPhotometricInterpretation
                                                {
                                                    Value = "YBR_PARTIAL_422",
                                                    Description = "YBR PARTIAL 422",
                                                    EnableColor = true,
                                                    IsRGB = false,
                                                    IsPalette = false,
                                                    IsYBR = true
                                                };

        public static readonly DcmPhotometricInterpretation YBR_RCT = new DcmPhotometricInterpretation
                                                {
                                                    Value = "YBR_RCT",
                                                    Description = "YBR Reversible  Colour tranformation(for JPEG 2000 lossless)",
                                                    EnableColor = true,
                                                    IsRGB = false,
                                                    IsPalette = false,
                                                    IsYBR = true
                                                };

        public static readonly DcmPhotometricInterpretation YBR_ICT = new DcmPhotometricInterpretation
                                                {
                                                    Value = "YBR_ICT",
                                                    Description = "YBR Irreversible Colour tranformation(for JPEG 2000 lossy)",
                                                    EnableColor = true,
                                                    IsRGB = false,
                                                    IsPalette = false,
                                                    IsYBR = true
                                                };

        /// <summary>
        /// Static field initializers, including the dictionary's, run before this body, so every
        /// instance already exists when it is registered; a repeated Value would overwrite the
        /// earlier entry through the indexer.
        /// </summary>
        static DcmPhotometricInterpretation()
        {
            interpretations[MONOCHROME1.Value] = MONOCHROME1;
            interpretations[MONOCHROME2.Value] = MONOCHROME2;
            interpretations[PALETTE_COLOR.Value] = PALETTE_COLOR;
            interpretations[RGB.Value] = RGB;
            interpretations[YBR_FULL.Value] = YBR_FULL;
            interpretations[YBR_FULL_422.Value] = YBR_FULL_422;
            interpretations[YBR_PARTIAL_422.Value] = YBR_PARTIAL_422;
            interpretations[YBR_RCT.Value] = YBR_RCT;
            interpretations[YBR_ICT.Value] = YBR_ICT;
        }


        /// <summary>
        /// The exact string used as the dictionary key and returned by ToString; Description is
        /// only a display label.
        /// </summary>
        public string Value { get; private set; }

        public string Description { get; private set; }
        /// <summary>
        /// RGB, YBRFULL, YBR_FULL_422, YBR_RCT JPEG 2000 Lossless Only, YBR_ICT JPEG 2000 Lossy Only
        /// </summary>
        public bool EnableColor { get; private set; }
        public bool IsRGB { get; private set; }
        public bool IsPalette { get; private set; }

        /// <summary>
        /// YBR_FULL, YBR_FULL_422, YBR_RCT JPEG 2000 Lossless Only, YBR_ICT JPEG 2000 Lossy Only
        /// </summary>
        public bool IsYBR { get; private set; }

        /// <summary>
        /// Private, so the nine static fields are the only instances, and GetInstance always hands
        /// back one of these shared references.
        /// </summary>
        private DcmPhotometricInterpretation()
        {
        }

        /// <summary>
        /// Trims surrounding whitespace, then matches exactly: " YBR_FULL " resolves to YBR_FULL,
        /// while "MONOCHROME 2" (the Description text, not the Value) throws DcmImageException with
        /// UnsupportedImageFormat. A null value throws NullReferenceException at Trim before the
        /// lookup.
        /// </summary>
        public static DcmPhotometricInterpretation GetInstance(string value)
        {
            value = value.Trim();

            if (!interpretations.ContainsKey(value))
            {
                throw new DcmImageException(ErrorCode.UnsupportedImageFormat, string.Format("Unsupported PhotometricInterpretation:{0}", value));
            }

            return interpretations[value];
        }

        /// <summary>
        /// Reads DICOM tag (0028,0004), Photometric Interpretation; when HaveValue returns null the
        /// file is treated as MONOCHROME2 rather than failing, otherwise the trimmed string goes
        /// through the string overload and its exception for unknown values.
        /// </summary>
        public static DcmPhotometricInterpretation GetInstance(DcmFile file)
        {
            var element = file.HaveValue(0x0028, 0x0004);

            if (element == null)
            {
                return MONOCHROME2;
            }

            string value = element.GetString();
            value = value.Trim();

            return GetInstance(value);
        }

        public override string ToString()
        {
            return this.Value;
        }

        /// <summary>
        /// Casting to object before the null checks uses reference comparison and avoids a
        /// recursive call into this overload. Two nulls are equal through ReferenceEquals, one null
        /// is unequal, and otherwise the Value strings decide.
        /// </summary>
        public static bool operator ==(DcmPhotometricInterpretation a, DcmPhotometricInterpretation b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }

            if (((object) a == null) || ((object) b == null))
            {
                return false;
            }

            return a.Value == b.Value;
        }

        public static bool operator !=(DcmPhotometricInterpretation a, DcmPhotometricInterpretation b)
        {
            return !(a == b);
        }

        /// <summary>
        /// Returns false for null or any other type, since the is test fails for both, then defers
        /// to ==.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is DcmPhotometricInterpretation))
                return false;

            return this == (DcmPhotometricInterpretation)obj;
        }

        /// <summary>
        /// Hashes Value, the same field == compares, so equal instances get equal hashes as
        /// dictionary or set keys.
        /// </summary>
        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }
    }
}
