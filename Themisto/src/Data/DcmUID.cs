/*
 * Keeps a process-wide table from DICOM UID strings to DcmUID objects, so a UID read as text can
 * be turned back into one shared instance with a description. Type initialization fills the table
 * in two passes. First, each named static field calls Register as its initializer runs, in
 * declaration order. Then the static constructor adds every pair from StorageSOPClasses whose UID
 * is not already present. Because the named fields go in first, a UID that has both a field and a
 * list entry keeps the field's object and its spaced description. GetInstance does the lookup,
 * stripping DICOM padding and returning the registered object or null, while the public
 * constructor builds instances outside the table that GetInstance never returns.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Themisto.Data
{
    /// <summary>
    /// DICOM Unique Identifier with its registry
    /// (the UIDs of the DICOM standard PS3.6 Annex A that Themisto names, and every Storage SOP Class)
    /// </summary>
    public class DcmUID
    {
        #region INTERNAL_CLASS

        /// <summary>
        /// Kind of UID
        /// </summary>
        public enum UIDType
        {
            /// <summary>
            /// The kind is stored exactly as passed to the constructor or to Register and is never
            /// worked out from the UID text.
            /// </summary>
            TransferSyntax,
            SOPClass,
            AbstractSyntax,
            ApplicationContextName,
        }
        #endregion

        #region STATIC_MEMBER_VARIABLE

        // declared first: the static fields below register themselves into it
        private static readonly Dictionary<string, DcmUID> registry = new Dictionary<string, DcmUID>();

        #region Transfer Syntax
        /// <summary>
        /// Each initializer here calls Register while the type is being initialized, top to bottom,
        /// so ImplicitVRLittleEndian is the first entry put into registry. If registry were
        /// declared below these fields, it would still be null at this point and type
        /// initialization would fail with a TypeInitializationException.
        /// </summary>
        public static readonly DcmUID ImplicitVRLittleEndian = Register("1.2.840.10008.1.2", "Implicit VR Little Endian", UIDType.TransferSyntax);
        /// <summary>
        /// This UID is 19 characters long, an odd length, so a DICOM encoder pads it to 20 bytes
        /// with a trailing NUL, which GetInstance strips before the lookup.
        /// </summary>
        public static readonly DcmUID ExplicitVRLittleEndian = Register("1.2.840.10008.1.2.1", "Explicit VR Little Endian", UIDType.TransferSyntax);
        /// <summary>
        /// Although it sits under the explicit little endian arc, .1.2.1.99 is a separate key: the
        /// registry matches whole strings, never prefixes, so it never resolves to
        /// ExplicitVRLittleEndian.
        /// </summary>
        public static readonly DcmUID DeflatedExplicitVRLittleEndian = Register("1.2.840.10008.1.2.1.99", "Deflated Explicit VR Little Endian", UIDType.TransferSyntax);
        public static readonly DcmUID ExplicitVRBigEndian = Register("1.2.840.10008.1.2.2", "Explicit VR Big Endian", UIDType.TransferSyntax);
        /// <summary>
        /// The JPEG entries run from .4.50 to .4.66 and then .4.70. The two process numbers in a
        /// field name copy the description, e.g. Process2_4 for "Process 2 &amp; 4".
        /// </summary>
        public static readonly DcmUID JPEGBaselineProcess1 = Register("1.2.840.10008.1.2.4.50", "JPEG Baseline (Process 1)", UIDType.TransferSyntax);
        public static readonly DcmUID JPEGExtendedProcess2_4 = Register("1.2.840.10008.1.2.4.51", "JPEG Extended (Process 2 & 4)", UIDType.TransferSyntax);
        public static readonly DcmUID JPEGExtendedProcess3_5 = Register("1.2.840.10008.1.2.4.52", "JPEG Extended (Process 3 & 5)", UIDType.TransferSyntax);
        public static readonly DcmUID JPEGSpectralSelectionNonHierarchicalProcess6_8 = Register("1.2.840.10008.1.2.4.53", "JPEG Spectral Selection, Non-Hierarchical (Process 6 & 8)", UIDType.TransferSyntax);
        public static readonly DcmUID JPEGSpectralSelectionNonHierarchicalProcess7_9 = Register("1.2.840.10008.1.2.4.54", "JPEG Spectral Selection, Non-Hierarchical (Process 7 & 9)", UIDType.TransferSyntax);
        public static readonly DcmUID JPEGFullProgressionNonHierarchicalProcess10_12 = Register("1.2.840.10008.1.2.4.55", "JPEG Full Progression, Non-Hierarchical (Process 10 & 12)", UIDType.TransferSyntax);
        public static readonly DcmUID JPEGFullProgressionNonHierarchicalProcess11_13 = Register("1.2.840.10008.1.2.4.56", "JPEG Full Progression, Non-Hierarchical (Process 11 & 13)", UIDType.TransferSyntax);
        public static readonly DcmUID JPEGLosslessNonHierarchicalProcess14 = Register("1.2.840.10008.1.2.4.57", "JPEG Lossless, Non-Hierarchical (Process 14)", UIDType.TransferSyntax);
        public static readonly DcmUID JPEGLosslessNonHierarchicalProcess15 = Register("1.2.840.10008.1.2.4.58", "JPEG Lossless, Non-Hierarchical (Process 15)", UIDType.TransferSyntax);
        public static readonly DcmUID JPEGExtendedHierarchicalProcess16_18 = Register("1.2.840.10008.1.2.4.59", "JPEG Extended, Hierarchical (Process 16 & 18)", UIDType.TransferSyntax);
        public static readonly DcmUID JPEGExtendedHierarchicalProcess17_19 = Register("1.2.840.10008.1.2.4.60", "JPEG Extended, Hierarchical (Process 17 & 19)", UIDType.TransferSyntax);
        public static readonly DcmUID JPEGSpectralSelectionHierarchicalProcess20_22 = Register("1.2.840.10008.1.2.4.61", "JPEG Spectral Selection, Hierarchical (Process 20 & 22)", UIDType.TransferSyntax);
        public static readonly DcmUID JPEGSpectralSelectionHierarchicalProcess21_23 = Register("1.2.840.10008.1.2.4.62", "JPEG Spectral Selection, Hierarchical (Process 21 & 23)", UIDType.TransferSyntax);
        public static readonly DcmUID JPEGFullProgressionHierarchicalProcess24_26 = Register("1.2.840.10008.1.2.4.63", "JPEG Full Progression, Hierarchical (Process 24 & 26)", UIDType.TransferSyntax);
        public static readonly DcmUID JPEGFullProgressionHierarchicalProcess25_27 = Register("1.2.840.10008.1.2.4.64", "JPEG Full Progression, Hierarchical (Process 25 & 27)", UIDType.TransferSyntax);
        public static readonly DcmUID JPEGLosslessHierarchicalProcess28 = Register("1.2.840.10008.1.2.4.65", "JPEG Lossless, Hierarchical (Process 28)", UIDType.TransferSyntax);
        public static readonly DcmUID JPEGLosslessHierarchicalProcess29 = Register("1.2.840.10008.1.2.4.66", "JPEG Lossless, Hierarchical (Process 29)", UIDType.TransferSyntax);
        public static readonly DcmUID JPEGLosslessProcess14SV1 = Register("1.2.840.10008.1.2.4.70", "JPEG Lossless, Non-Hierarchical, First-Order Prediction (Process 14 [Selection Value 1])", UIDType.TransferSyntax);
        /// <summary>
        /// JPEG-LS (.4.80, .4.81) and JPEG 2000 (.4.90 to .4.93) are registered like every other
        /// entry, recording only the string, the description and the TransferSyntax kind.
        /// </summary>
        public static readonly DcmUID JPEGLSLosslessImageCompression = Register("1.2.840.10008.1.2.4.80", "JPEG-LS Lossless Image Compression", UIDType.TransferSyntax);
        public static readonly DcmUID JPEGLSLossyNearLosslessImageCompression = Register("1.2.840.10008.1.2.4.81", "JPEG-LS Lossy (Near-Lossless) Image Compression", UIDType.TransferSyntax);
        public static readonly DcmUID JPEG2000ImageCompressionLosslessOnly = Register("1.2.840.10008.1.2.4.90", "JPEG 2000 Image Compression (Lossless Only)", UIDType.TransferSyntax);
        public static readonly DcmUID JPEG2000ImageCompression = Register("1.2.840.10008.1.2.4.91", "JPEG 2000 Image Compression", UIDType.TransferSyntax);
        public static readonly DcmUID JPEG2000Part2MulticomponentImageCompressionLosslessOnly = Register("1.2.840.10008.1.2.4.92", "JPEG 2000 Part 2 Multi-component Image Compression (Lossless Only)", UIDType.TransferSyntax);
        public static readonly DcmUID JPEG2000Part2MulticomponentImageCompression = Register("1.2.840.10008.1.2.4.93", "JPEG 2000 Part 2 Multi-component Image Compression", UIDType.TransferSyntax);
        public static readonly DcmUID JPIPReferenced = Register("1.2.840.10008.1.2.4.94", "JPIP Referenced", UIDType.TransferSyntax);
        public static readonly DcmUID JPIPReferencedDeflate = Register("1.2.840.10008.1.2.4.95", "JPIP Referenced Deflate", UIDType.TransferSyntax);
        public static readonly DcmUID MPEG2MainProfileMainLevel = Register("1.2.840.10008.1.2.4.100", "MPEG2 Main Profile / Main Level", UIDType.TransferSyntax);
        /// <summary>
        /// RLE Lossless (.1.2.5) is declared after the .1.2.4 entries. Declaration order only
        /// decides which field registers first and has no effect on how lookups find a key.
        /// </summary>
        public static readonly DcmUID RLELossless = Register("1.2.840.10008.1.2.5", "RLE Lossless", UIDType.TransferSyntax);
        public static readonly DcmUID RFC2557MIMEEncapsulation = Register("1.2.840.10008.1.2.6.1", "RFC 2557 MIME encapsulation", UIDType.TransferSyntax);
        public static readonly DcmUID XMLEncoding = Register("1.2.840.10008.1.2.6.2", "XML Encoding", UIDType.TransferSyntax);
        #endregion

        #region SOP Class / Application Context
        /// <summary>
        /// Verification is registered as a SOPClass, but its UID lies outside the storage arcs of
        /// StorageSOPClasses, so the static constructor never meets it again.
        /// </summary>
        public static readonly DcmUID VerificationSOPClass = Register("1.2.840.10008.1.1", "Verification SOP Class", UIDType.SOPClass);
        /// <summary>
        /// This is the only entry registered with ApplicationContextName; its UID lies under .3.1
        /// rather than under any SOP class arc.
        /// </summary>
        public static readonly DcmUID ApplicationContext = Register("1.2.840.10008.3.1.1.1", "DICOM Application Context Name", UIDType.ApplicationContextName);
        /// <summary>
        /// The three Study Root query/retrieve models differ only in the last component (.1 FIND,
        /// .2 MOVE, .3 GET). None of them appears in StorageSOPClasses, so these fields are their
        /// only source in the registry.
        /// </summary>
        public static readonly DcmUID CFindSOP = Register("1.2.840.10008.5.1.4.1.2.2.1", "Study Root Query/Retrieve Information Model - FIND", UIDType.SOPClass);
        public static readonly DcmUID CMoveSOP = Register("1.2.840.10008.5.1.4.1.2.2.2", "Study Root Query/Retrieve Information Model - MOVE", UIDType.SOPClass);
        public static readonly DcmUID CGetSOP = Register("1.2.840.10008.5.1.4.1.2.2.3", "Study Root Query/Retrieve Information Model - GET", UIDType.SOPClass);
        /// <summary>
        /// This UID, 1.2.840.10008.5.1.4.1.1.2, is also in StorageSOPClasses with the keyword
        /// CTImageStorage. Because this field registers first, the static constructor skips that
        /// pair, so GetInstance returns this same object and Description stays "CT Image Storage".
        /// </summary>
        public static readonly DcmUID CTImageStrage = Register("1.2.840.10008.5.1.4.1.1.2", "CT Image Storage", UIDType.SOPClass);
        /// <summary>
        /// MR has the same overlap: the list pair for .1.1.4 is skipped, and this instance, with
        /// its spaced description, is what lookups return.
        /// </summary>
        public static readonly DcmUID MRImageStrage = Register("1.2.840.10008.5.1.4.1.1.4", "MR Image Storage", UIDType.SOPClass);
        #endregion

        /// <summary>
        /// Every Storage SOP Class of the standard (UID, keyword), as DCMTK 3.6.7 lists them
        /// </summary>
        private static readonly string[] StorageSOPClasses =
        {
            "1.2.840.10008.5.1.1.27", "RETIRED_StoredPrintStorage",
            "1.2.840.10008.5.1.1.29", "RETIRED_HardcopyGrayscaleImageStorage",
            "1.2.840.10008.5.1.1.30", "RETIRED_HardcopyColorImageStorage",
            "1.2.840.10008.5.1.4.1.1.1", "ComputedRadiographyImageStorage",
            "1.2.840.10008.5.1.4.1.1.1.1", "DigitalXRayImageStorageForPresentation",
            "1.2.840.10008.5.1.4.1.1.1.1.1", "DigitalXRayImageStorageForProcessing",
            "1.2.840.10008.5.1.4.1.1.1.2", "DigitalMammographyXRayImageStorageForPresentation",
            "1.2.840.10008.5.1.4.1.1.1.2.1", "DigitalMammographyXRayImageStorageForProcessing",
            "1.2.840.10008.5.1.4.1.1.1.3", "DigitalIntraOralXRayImageStorageForPresentation",
            "1.2.840.10008.5.1.4.1.1.1.3.1", "DigitalIntraOralXRayImageStorageForProcessing",
            "1.2.840.10008.5.1.4.1.1.2", "CTImageStorage",
            "1.2.840.10008.5.1.4.1.1.2.1", "EnhancedCTImageStorage",
            "1.2.840.10008.5.1.4.1.1.2.2", "LegacyConvertedEnhancedCTImageStorage",
            "1.2.840.10008.5.1.4.1.1.3", "RETIRED_UltrasoundMultiframeImageStorage",
            "1.2.840.10008.5.1.4.1.1.3.1", "UltrasoundMultiframeImageStorage",
            "1.2.840.10008.5.1.4.1.1.4", "MRImageStorage",
            "1.2.840.10008.5.1.4.1.1.4.1", "EnhancedMRImageStorage",
            "1.2.840.10008.5.1.4.1.1.4.2", "MRSpectroscopyStorage",
            "1.2.840.10008.5.1.4.1.1.4.3", "EnhancedMRColorImageStorage",
            "1.2.840.10008.5.1.4.1.1.4.4", "LegacyConvertedEnhancedMRImageStorage",
            "1.2.840.10008.5.1.4.1.1.5", "RETIRED_NuclearMedicineImageStorage",
            "1.2.840.10008.5.1.4.1.1.6", "RETIRED_UltrasoundImageStorage",
            "1.2.840.10008.5.1.4.1.1.6.1", "UltrasoundImageStorage",
            "1.2.840.10008.5.1.4.1.1.6.2", "EnhancedUSVolumeStorage",
            "1.2.840.10008.5.1.4.1.1.7", "SecondaryCaptureImageStorage",
            "1.2.840.10008.5.1.4.1.1.7.1", "MultiframeSingleBitSecondaryCaptureImageStorage",
            "1.2.840.10008.5.1.4.1.1.7.2", "MultiframeGrayscaleByteSecondaryCaptureImageStorage",
            "1.2.840.10008.5.1.4.1.1.7.3", "MultiframeGrayscaleWordSecondaryCaptureImageStorage",
            "1.2.840.10008.5.1.4.1.1.7.4", "MultiframeTrueColorSecondaryCaptureImageStorage",
            "1.2.840.10008.5.1.4.1.1.8", "RETIRED_StandaloneOverlayStorage",
            "1.2.840.10008.5.1.4.1.1.9", "RETIRED_StandaloneCurveStorage",
            "1.2.840.10008.5.1.4.1.1.9.1", "DRAFT_WaveformStorage",
            "1.2.840.10008.5.1.4.1.1.9.1.1", "TwelveLeadECGWaveformStorage",
            "1.2.840.10008.5.1.4.1.1.9.1.2", "GeneralECGWaveformStorage",
            "1.2.840.10008.5.1.4.1.1.9.1.3", "AmbulatoryECGWaveformStorage",
            "1.2.840.10008.5.1.4.1.1.9.2.1", "HemodynamicWaveformStorage",
            "1.2.840.10008.5.1.4.1.1.9.3.1", "CardiacElectrophysiologyWaveformStorage",
            "1.2.840.10008.5.1.4.1.1.9.4.1", "BasicVoiceAudioWaveformStorage",
            "1.2.840.10008.5.1.4.1.1.9.4.2", "GeneralAudioWaveformStorage",
            "1.2.840.10008.5.1.4.1.1.9.5.1", "ArterialPulseWaveformStorage",
            "1.2.840.10008.5.1.4.1.1.9.6.1", "RespiratoryWaveformStorage",
            "1.2.840.10008.5.1.4.1.1.9.6.2", "MultichannelRespiratoryWaveformStorage",
            "1.2.840.10008.5.1.4.1.1.9.7.1", "RoutineScalpElectroencephalogramWaveformStorage",
            "1.2.840.10008.5.1.4.1.1.9.7.2", "ElectromyogramWaveformStorage",
            "1.2.840.10008.5.1.4.1.1.9.7.3", "ElectrooculogramWaveformStorage",
            "1.2.840.10008.5.1.4.1.1.9.7.4", "SleepElectroencephalogramWaveformStorage",
            "1.2.840.10008.5.1.4.1.1.9.8.1", "BodyPositionWaveformStorage",
            "1.2.840.10008.5.1.4.1.1.10", "RETIRED_StandaloneModalityLUTStorage",
            "1.2.840.10008.5.1.4.1.1.11", "RETIRED_StandaloneVOILUTStorage",
            "1.2.840.10008.5.1.4.1.1.11.1", "GrayscaleSoftcopyPresentationStateStorage",
            "1.2.840.10008.5.1.4.1.1.11.2", "ColorSoftcopyPresentationStateStorage",
            "1.2.840.10008.5.1.4.1.1.11.3", "PseudoColorSoftcopyPresentationStateStorage",
            "1.2.840.10008.5.1.4.1.1.11.4", "BlendingSoftcopyPresentationStateStorage",
            "1.2.840.10008.5.1.4.1.1.11.5", "XAXRFGrayscaleSoftcopyPresentationStateStorage",
            "1.2.840.10008.5.1.4.1.1.11.6", "GrayscalePlanarMPRVolumetricPresentationStateStorage",
            "1.2.840.10008.5.1.4.1.1.11.7", "CompositingPlanarMPRVolumetricPresentationStateStorage",
            "1.2.840.10008.5.1.4.1.1.11.8", "AdvancedBlendingPresentationStateStorage",
            "1.2.840.10008.5.1.4.1.1.11.9", "VolumeRenderingVolumetricPresentationStateStorage",
            "1.2.840.10008.5.1.4.1.1.11.10", "SegmentedVolumeRenderingVolumetricPresentationStateStorage",
            "1.2.840.10008.5.1.4.1.1.11.11", "MultipleVolumeRenderingVolumetricPresentationStateStorage",
            "1.2.840.10008.5.1.4.1.1.12.1", "XRayAngiographicImageStorage",
            "1.2.840.10008.5.1.4.1.1.12.1.1", "EnhancedXAImageStorage",
            "1.2.840.10008.5.1.4.1.1.12.2", "XRayRadiofluoroscopicImageStorage",
            "1.2.840.10008.5.1.4.1.1.12.2.1", "EnhancedXRFImageStorage",
            "1.2.840.10008.5.1.4.1.1.12.3", "RETIRED_XRayAngiographicBiPlaneImageStorage",
            "1.2.840.10008.5.1.4.1.1.13.1.1", "XRay3DAngiographicImageStorage",
            "1.2.840.10008.5.1.4.1.1.13.1.2", "XRay3DCraniofacialImageStorage",
            "1.2.840.10008.5.1.4.1.1.13.1.3", "BreastTomosynthesisImageStorage",
            "1.2.840.10008.5.1.4.1.1.13.1.4", "BreastProjectionXRayImageStorageForPresentation",
            "1.2.840.10008.5.1.4.1.1.13.1.5", "BreastProjectionXRayImageStorageForProcessing",
            "1.2.840.10008.5.1.4.1.1.14.1", "IntravascularOpticalCoherenceTomographyImageStorageForPresentation",
            "1.2.840.10008.5.1.4.1.1.14.2", "IntravascularOpticalCoherenceTomographyImageStorageForProcessing",
            "1.2.840.10008.5.1.4.1.1.20", "NuclearMedicineImageStorage",
            "1.2.840.10008.5.1.4.1.1.30", "ParametricMapStorage",
            "1.2.840.10008.5.1.4.1.1.66", "RawDataStorage",
            "1.2.840.10008.5.1.4.1.1.66.1", "SpatialRegistrationStorage",
            "1.2.840.10008.5.1.4.1.1.66.2", "SpatialFiducialsStorage",
            "1.2.840.10008.5.1.4.1.1.66.3", "DeformableSpatialRegistrationStorage",
            "1.2.840.10008.5.1.4.1.1.66.4", "SegmentationStorage",
            "1.2.840.10008.5.1.4.1.1.66.5", "SurfaceSegmentationStorage",
            "1.2.840.10008.5.1.4.1.1.66.6", "TractographyResultsStorage",
            "1.2.840.10008.5.1.4.1.1.67", "RealWorldValueMappingStorage",
            "1.2.840.10008.5.1.4.1.1.68.1", "SurfaceScanMeshStorage",
            "1.2.840.10008.5.1.4.1.1.68.2", "SurfaceScanPointCloudStorage",
            "1.2.840.10008.5.1.4.1.1.77.1", "RETIRED_VLImageStorage",
            "1.2.840.10008.5.1.4.1.1.77.1.1", "VLEndoscopicImageStorage",
            "1.2.840.10008.5.1.4.1.1.77.1.1.1", "VideoEndoscopicImageStorage",
            "1.2.840.10008.5.1.4.1.1.77.1.2", "VLMicroscopicImageStorage",
            "1.2.840.10008.5.1.4.1.1.77.1.2.1", "VideoMicroscopicImageStorage",
            "1.2.840.10008.5.1.4.1.1.77.1.3", "VLSlideCoordinatesMicroscopicImageStorage",
            "1.2.840.10008.5.1.4.1.1.77.1.4", "VLPhotographicImageStorage",
            "1.2.840.10008.5.1.4.1.1.77.1.4.1", "VideoPhotographicImageStorage",
            "1.2.840.10008.5.1.4.1.1.77.1.5.1", "OphthalmicPhotography8BitImageStorage",
            "1.2.840.10008.5.1.4.1.1.77.1.5.2", "OphthalmicPhotography16BitImageStorage",
            "1.2.840.10008.5.1.4.1.1.77.1.5.3", "StereometricRelationshipStorage",
            "1.2.840.10008.5.1.4.1.1.77.1.5.4", "OphthalmicTomographyImageStorage",
            "1.2.840.10008.5.1.4.1.1.77.1.5.5", "WideFieldOphthalmicPhotographyStereographicProjectionImageStorage",
            "1.2.840.10008.5.1.4.1.1.77.1.5.6", "WideFieldOphthalmicPhotography3DCoordinatesImageStorage",
            "1.2.840.10008.5.1.4.1.1.77.1.5.7", "OphthalmicOpticalCoherenceTomographyEnFaceImageStorage",
            "1.2.840.10008.5.1.4.1.1.77.1.5.8", "OphthalmicOpticalCoherenceTomographyBscanVolumeAnalysisStorage",
            "1.2.840.10008.5.1.4.1.1.77.1.6", "VLWholeSlideMicroscopyImageStorage",
            "1.2.840.10008.5.1.4.1.1.77.1.7", "DermoscopicPhotographyImageStorage",
            "1.2.840.10008.5.1.4.1.1.77.2", "RETIRED_VLMultiframeImageStorage",
            "1.2.840.10008.5.1.4.1.1.78.1", "LensometryMeasurementsStorage",
            "1.2.840.10008.5.1.4.1.1.78.2", "AutorefractionMeasurementsStorage",
            "1.2.840.10008.5.1.4.1.1.78.3", "KeratometryMeasurementsStorage",
            "1.2.840.10008.5.1.4.1.1.78.4", "SubjectiveRefractionMeasurementsStorage",
            "1.2.840.10008.5.1.4.1.1.78.5", "VisualAcuityMeasurementsStorage",
            "1.2.840.10008.5.1.4.1.1.78.6", "SpectaclePrescriptionReportStorage",
            "1.2.840.10008.5.1.4.1.1.78.7", "OphthalmicAxialMeasurementsStorage",
            "1.2.840.10008.5.1.4.1.1.78.8", "IntraocularLensCalculationsStorage",
            "1.2.840.10008.5.1.4.1.1.79.1", "MacularGridThicknessAndVolumeReportStorage",
            "1.2.840.10008.5.1.4.1.1.80.1", "OphthalmicVisualFieldStaticPerimetryMeasurementsStorage",
            "1.2.840.10008.5.1.4.1.1.81.1", "OphthalmicThicknessMapStorage",
            "1.2.840.10008.5.1.4.1.1.82.1", "CornealTopographyMapStorage",
            "1.2.840.10008.5.1.4.1.1.88.1", "DRAFT_SRTextStorage",
            "1.2.840.10008.5.1.4.1.1.88.2", "DRAFT_SRAudioStorage",
            "1.2.840.10008.5.1.4.1.1.88.3", "DRAFT_SRDetailStorage",
            "1.2.840.10008.5.1.4.1.1.88.4", "DRAFT_SRComprehensiveStorage",
            "1.2.840.10008.5.1.4.1.1.88.11", "BasicTextSRStorage",
            "1.2.840.10008.5.1.4.1.1.88.22", "EnhancedSRStorage",
            "1.2.840.10008.5.1.4.1.1.88.33", "ComprehensiveSRStorage",
            "1.2.840.10008.5.1.4.1.1.88.34", "Comprehensive3DSRStorage",
            "1.2.840.10008.5.1.4.1.1.88.35", "ExtensibleSRStorage",
            "1.2.840.10008.5.1.4.1.1.88.40", "ProcedureLogStorage",
            "1.2.840.10008.5.1.4.1.1.88.50", "MammographyCADSRStorage",
            "1.2.840.10008.5.1.4.1.1.88.59", "KeyObjectSelectionDocumentStorage",
            "1.2.840.10008.5.1.4.1.1.88.65", "ChestCADSRStorage",
            "1.2.840.10008.5.1.4.1.1.88.67", "XRayRadiationDoseSRStorage",
            "1.2.840.10008.5.1.4.1.1.88.68", "RadiopharmaceuticalRadiationDoseSRStorage",
            "1.2.840.10008.5.1.4.1.1.88.69", "ColonCADSRStorage",
            "1.2.840.10008.5.1.4.1.1.88.70", "ImplantationPlanSRDocumentStorage",
            "1.2.840.10008.5.1.4.1.1.88.71", "AcquisitionContextSRStorage",
            "1.2.840.10008.5.1.4.1.1.88.72", "SimplifiedAdultEchoSRStorage",
            "1.2.840.10008.5.1.4.1.1.88.73", "PatientRadiationDoseSRStorage",
            "1.2.840.10008.5.1.4.1.1.88.74", "PlannedImagingAgentAdministrationSRStorage",
            "1.2.840.10008.5.1.4.1.1.88.75", "PerformedImagingAgentAdministrationSRStorage",
            "1.2.840.10008.5.1.4.1.1.88.76", "EnhancedXRayRadiationDoseSRStorage",
            "1.2.840.10008.5.1.4.1.1.90.1", "ContentAssessmentResultsStorage",
            "1.2.840.10008.5.1.4.1.1.91.1", "MicroscopyBulkSimpleAnnotationsStorage",
            "1.2.840.10008.5.1.4.1.1.104.1", "EncapsulatedPDFStorage",
            "1.2.840.10008.5.1.4.1.1.104.2", "EncapsulatedCDAStorage",
            "1.2.840.10008.5.1.4.1.1.104.3", "EncapsulatedSTLStorage",
            "1.2.840.10008.5.1.4.1.1.104.4", "EncapsulatedOBJStorage",
            "1.2.840.10008.5.1.4.1.1.104.5", "EncapsulatedMTLStorage",
            "1.2.840.10008.5.1.4.1.1.128", "PositronEmissionTomographyImageStorage",
            "1.2.840.10008.5.1.4.1.1.128.1", "LegacyConvertedEnhancedPETImageStorage",
            "1.2.840.10008.5.1.4.1.1.129", "RETIRED_StandalonePETCurveStorage",
            "1.2.840.10008.5.1.4.1.1.130", "EnhancedPETImageStorage",
            "1.2.840.10008.5.1.4.1.1.131", "BasicStructuredDisplayStorage",
            "1.2.840.10008.5.1.4.1.1.200.2", "CTPerformedProcedureProtocolStorage",
            "1.2.840.10008.5.1.4.1.1.200.8", "XAPerformedProcedureProtocolStorage",
            "1.2.840.10008.5.1.4.1.1.481.1", "RTImageStorage",
            "1.2.840.10008.5.1.4.1.1.481.2", "RTDoseStorage",
            "1.2.840.10008.5.1.4.1.1.481.3", "RTStructureSetStorage",
            "1.2.840.10008.5.1.4.1.1.481.4", "RTBeamsTreatmentRecordStorage",
            "1.2.840.10008.5.1.4.1.1.481.5", "RTPlanStorage",
            "1.2.840.10008.5.1.4.1.1.481.6", "RTBrachyTreatmentRecordStorage",
            "1.2.840.10008.5.1.4.1.1.481.7", "RTTreatmentSummaryRecordStorage",
            "1.2.840.10008.5.1.4.1.1.481.8", "RTIonPlanStorage",
            "1.2.840.10008.5.1.4.1.1.481.9", "RTIonBeamsTreatmentRecordStorage",
            "1.2.840.10008.5.1.4.1.1.481.10", "RTPhysicianIntentStorage",
            "1.2.840.10008.5.1.4.1.1.481.11", "RTSegmentAnnotationStorage",
            "1.2.840.10008.5.1.4.1.1.481.12", "RTRadiationSetStorage",
            "1.2.840.10008.5.1.4.1.1.481.13", "CArmPhotonElectronRadiationStorage",
            "1.2.840.10008.5.1.4.1.1.481.14", "TomotherapeuticRadiationStorage",
            "1.2.840.10008.5.1.4.1.1.481.15", "RoboticArmRadiationStorage",
            "1.2.840.10008.5.1.4.1.1.481.16", "RTRadiationRecordSetStorage",
            "1.2.840.10008.5.1.4.1.1.481.17", "RTRadiationSalvageRecordStorage",
            "1.2.840.10008.5.1.4.1.1.481.18", "TomotherapeuticRadiationRecordStorage",
            "1.2.840.10008.5.1.4.1.1.481.19", "CArmPhotonElectronRadiationRecordStorage",
            "1.2.840.10008.5.1.4.1.1.481.20", "RoboticRadiationRecordStorage",
            "1.2.840.10008.5.1.4.1.1.481.21", "RTRadiationSetDeliveryInstructionStorage",
            "1.2.840.10008.5.1.4.1.1.481.22", "RTTreatmentPreparationStorage",
            "1.2.840.10008.5.1.4.1.1.501.1", "DICOS_CTImageStorage",
            "1.2.840.10008.5.1.4.1.1.501.2.1", "DICOS_DigitalXRayImageStorageForPresentation",
            "1.2.840.10008.5.1.4.1.1.501.2.2", "DICOS_DigitalXRayImageStorageForProcessing",
            "1.2.840.10008.5.1.4.1.1.501.3", "DICOS_ThreatDetectionReportStorage",
            "1.2.840.10008.5.1.4.1.1.501.4", "DICOS_2DAITStorage",
            "1.2.840.10008.5.1.4.1.1.501.5", "DICOS_3DAITStorage",
            "1.2.840.10008.5.1.4.1.1.501.6", "DICOS_QuadrupoleResonanceStorage",
            "1.2.840.10008.5.1.4.1.1.601.1", "DICONDE_EddyCurrentImageStorage",
            "1.2.840.10008.5.1.4.1.1.601.2", "DICONDE_EddyCurrentMultiframeImageStorage",
            "1.2.840.10008.5.1.4.34.1", "DRAFT_RTBeamsDeliveryInstructionStorage",
            "1.2.840.10008.5.1.4.34.7", "RTBeamsDeliveryInstructionStorage",
            "1.2.840.10008.5.1.4.34.10", "RTBrachyApplicationSetupDeliveryInstructionStorage",
        };
        #endregion

        #region MEMBER_VARIABLE

        /// <summary>
        /// UID string
        /// </summary>
        public string UID { get; private set; }

        /// <summary>
        /// Description
        /// </summary>
        public string Description { get; private set; }

        /// <summary>
        /// Kind of UID
        /// </summary>
        public UIDType Type { get; private set; }

        /// <summary>
        /// Made at run time for a UID that the registry does not know
        /// </summary>
        public bool IsUserDefined { get; private set; }

        /// <summary>
        /// ASCII bytes of the UID
        /// </summary>
        public byte[] Bytes
        {
            // Encodes on every read, so each call returns a new array that the caller may change.
            // Registered UIDs hold only digits and dots, so the length equals UID.Length and no
            // pad byte is added: ImplicitVRLittleEndian gives 17 bytes, an odd count, and any
            // even-length padding is left to the caller.
            get { return Encoding.ASCII.GetBytes(UID); }
        }
        #endregion

        #region CONSTRUCTOR

        /// <summary>
        /// Runs once, after every static field initializer has finished in textual order, so both
        /// registry and StorageSOPClasses are already set even though the array is declared after
        /// the named fields. Because the constructor is explicit, the first use of any static
        /// member, such as GetInstance, triggers this whole build before any lookup runs.
        /// </summary>
        static DcmUID()
        {
            // The array is flat, a UID followed by its keyword, and stepping by 2 visits each
            // pair: i = 0 reads ("1.2.840.10008.5.1.1.27", "RETIRED_StoredPrintStorage") and i = 2
            // reads the next pair. Testing i + 1 rather than i means an unpaired trailing UID is
            // skipped instead of indexing past the end.
            for (int i = 0; i + 1 < StorageSOPClasses.Length; i += 2)
            {
                // Skipping known UIDs leaves the objects made by the named fields in place.
                // Without this check, Register's indexer assignment would replace the
                // CTImageStrage instance with a new one described "CTImageStorage", and
                // GetInstance would stop returning the field's object.
                if (!registry.ContainsKey(StorageSOPClasses[i]))
                {
                    // Entries added here use the list keyword as their Description, e.g.
                    // "EnhancedCTImageStorage" or a "RETIRED_" name, rather than a spaced
                    // description. None of them has its own static field, so GetInstance is the
                    // only way to reach them.
                    Register(StorageSOPClasses[i], StorageSOPClasses[i + 1], UIDType.SOPClass);
                }
            }
        }

        /// <summary>
        /// Builds an instance without touching the registry, so GetInstance cannot find it, and a
        /// new instance for a registered UID is a separate object. DcmUID does not override Equals,
        /// so such objects compare by reference and are not equal to the registered one. The uid is
        /// not checked, and isUserDefined is stored as given.
        /// </summary>
        public DcmUID(string uid, string description, UIDType type, bool isUserDefined)
        {
            // The properties have private setters and only this constructor assigns them, so an
            // instance does not change after construction.
            UID = uid;
            Description = description;
            Type = type;
            IsUserDefined = isUserDefined;
        }
        #endregion

        #region PUBLIC_METHOD

        /// <summary>
        /// Registered UID, null when unknown
        /// </summary>
        public static DcmUID GetInstance(string uid)
        {
            DcmUID ret;
            // A null uid skips the lookup and returns null. Trailing NUL and space characters are
            // removed because DICOM pads odd-length UI values to even length:
            // "1.2.840.10008.1.2\0" trims to 17 characters and finds ImplicitVRLittleEndian. Only
            // the end is trimmed, so a leading space makes the lookup miss.
            if (uid != null && registry.TryGetValue(uid.TrimEnd('\0', ' '), out ret))
            {
                // This is the shared registered instance, the same object that a named field holds
                // when one exists.
                return ret;
            }
            // Unknown UIDs end here, and no instance is created or registered for them; a caller
            // that needs an object must build one with the public constructor.
            return null;
        }

        public override string ToString()
        {
            // Returns only the UID, not the Description, so formatting an instance yields the
            // dotted number; for a registered UID this is exactly the registry key, without pad
            // bytes.
            return UID;
        }
        #endregion

        #region PRIVATE

        /// <summary>
        /// Called only during type initialization, by the named field initializers and the static
        /// constructor; it creates instances with IsUserDefined false and indexes each by its exact
        /// UID string.
        /// </summary>
        private static DcmUID Register(string uid, string description, UIDType type)
        {
            var ret = new DcmUID(uid, description, type, false);
            // This is indexer assignment, not Add, so a UID registered twice does not throw: the
            // later object replaces the earlier one in lookups, while a field already holding the
            // earlier object keeps it. The static constructor's ContainsKey check stops this from
            // happening for the storage list.
            registry[uid] = ret;
            // The stored object itself is returned, so a field initializer holds the very instance
            // in the registry, which is why a field and a lookup of its UID give the same object.
            return ret;
        }
        #endregion
    }
}
