/*
 * Gathers, as shared read-only fields, the DICOM tags that DcmFile reads, each built once from its
 * hexadecimal group and element so those numbers are written in one place.
 */
namespace Themisto.Data
{
    /// <summary>
    /// Tags that DcmFile reads
    /// </summary>
    public static class DcmTags
    {
        /// <summary>
        /// Each tag is a (group, element) pair; the identifiers sit in groups 0x0008, 0x0010 and
        /// 0x0020.
        /// </summary>
        public static readonly DcmDictionary.Tag SOPInstanceUID = new DcmDictionary.Tag(0x0008, 0x0018);
        public static readonly DcmDictionary.Tag PatientID = new DcmDictionary.Tag(0x0010, 0x0020);
        public static readonly DcmDictionary.Tag StudyInstanceUID = new DcmDictionary.Tag(0x0020, 0x000D);
        public static readonly DcmDictionary.Tag SeriesInstanceUID = new DcmDictionary.Tag(0x0020, 0x000E);
        public static readonly DcmDictionary.Tag StudyID = new DcmDictionary.Tag(0x0020, 0x0010);
        public static readonly DcmDictionary.Tag SeriesNumber = new DcmDictionary.Tag(0x0020, 0x0011);
        public static readonly DcmDictionary.Tag ImageOrientation = new DcmDictionary.Tag(0x0020, 0x0037);
        public static readonly DcmDictionary.Tag FrameCount = new DcmDictionary.Tag(0x0028, 0x0008);
        public static readonly DcmDictionary.Tag Rows = new DcmDictionary.Tag(0x0028, 0x0010);
        public static readonly DcmDictionary.Tag Columns = new DcmDictionary.Tag(0x0028, 0x0011);
        /// <summary>
        /// The three palette tags differ only in their element, 0x1201 to 0x1203, one each for the
        /// red, green and blue lookup tables.
        /// </summary>
        public static readonly DcmDictionary.Tag PaletteRedTag = new DcmDictionary.Tag(0x0028, 0x1201);
        public static readonly DcmDictionary.Tag PaletteGreenTag = new DcmDictionary.Tag(0x0028, 0x1202);
        public static readonly DcmDictionary.Tag PaletteBlueTag = new DcmDictionary.Tag(0x0028, 0x1203);
    }
}
