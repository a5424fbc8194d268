/*
 * Holds one shared instance per value representation code and looks them up by that code. Each
 * static field's constructor call adds its instance to the vrs dictionary, so Find and Parse work
 * without any explicit setup. Each instance records its value kind, whether explicit VR uses a
 * long length, its padding byte and whether its text needs the Specific Character Set. UnitSize is
 * derived from the value kind. The nested UI class validates UID strings against a VM.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Themisto.Common;

namespace Themisto.Data
{
    /// <summary>
    /// Value Representation: one instance per VR code
    /// </summary>
    public class VR
    {
        #region INTERNAL_CLASS

        /// <summary>
        /// How the text of a value is encoded
        /// </summary>
        public enum TextEncode
        {
            /// <summary>
            /// default character repertoire (or not text)
            /// </summary>
            None,
            /// <summary>
            /// decoded with the Specific Character Set (0008,0005)
            /// </summary>
            Encoded,
        }

        /// <summary>
        /// Kind of value held by a VR
        /// </summary>
        internal enum eValueType
        {
            /// <summary>
            /// Values that UnitSize treats as single bytes: each character of Text, each byte of
            /// Binary, and the whole of Sequence through the default case.
            /// </summary>
            Text,
            Binary,
            Sequence,
            UShort,
            Short,
            UInt,
            Int,
            Float,
            Double,
            ULong,
            Long,
            /// <summary>
            /// Tag values are handled in 2-byte units by UnitSize, the same as UShort and Short.
            /// </summary>
            Tag,
        }

        /// <summary>
        /// UI (Unique Identifier) values
        /// </summary>
        public static class UI
        {
            /// <summary>
            /// Max length of one UID
            /// </summary>
            public static readonly int MaxLength = 64;

            /// <summary>
            /// Check a UID string (several values joined with '\') against a VM
            /// </summary>
            public static bool CheckValue(string value, VM vm)
            {
                // A null or empty string fails even when the VM's minimum is zero.
                if (string.IsNullOrEmpty(value))
                {
                    return false;
                }
                // Trailing NUL and space padding is removed before splitting on backslash. For
                // example, "1.2.840\0" becomes the single value "1.2.840", and "1.2\3.4" becomes
                // two values.
                var values = value.TrimEnd('\0', ' ').Split('\\');
                if (values.Length < vm.Minimum)
                {
                    return false;
                }
                // A Maximum of zero or less places no upper limit on the count.
                if (vm.Maximum > 0 && values.Length > vm.Maximum)
                {
                    return false;
                }
                foreach (var uid in values)
                {
                    // Each value must be at most 64 characters long and made of digit runs joined
                    // by single dots. An empty value, such as the one after a trailing backslash
                    // in "1.2\", fails the pattern, and so does "1..2".
                    if (uid.Length > MaxLength || !Regex.IsMatch(uid, "^[0-9]+(\\.[0-9]+)*$"))
                    {
                        return false;
                    }
                }
                return true;
            }
        }
        #endregion

        #region STATIC_MEMBER_VARIABLE

        /// <summary>
        /// C# runs static field initializers in textual order, so this dictionary must stay above
        /// the VR fields. If it were declared after them, each constructor would write to a null
        /// dictionary.
        /// </summary>
        private static readonly Dictionary<string, VR> vrs = new Dictionary<string, VR>();

        public static readonly VR AE = new VR("AE", eValueType.Text, false, 0x20, TextEncode.None);
        public static readonly VR AS = new VR("AS", eValueType.Text, false, 0x20, TextEncode.None);
        public static readonly VR AT = new VR("AT", eValueType.Tag, false, 0x00, TextEncode.None);
        public static readonly VR CS = new VR("CS", eValueType.Text, false, 0x20, TextEncode.None);
        public static readonly VR DA = new VR("DA", eValueType.Text, false, 0x20, TextEncode.None);
        public static readonly VR DS = new VR("DS", eValueType.Text, false, 0x20, TextEncode.None);
        public static readonly VR DT = new VR("DT", eValueType.Text, false, 0x20, TextEncode.None);
        public static readonly VR FD = new VR("FD", eValueType.Double, false, 0x00, TextEncode.None);
        public static readonly VR FL = new VR("FL", eValueType.Float, false, 0x00, TextEncode.None);
        public static readonly VR IS = new VR("IS", eValueType.Text, false, 0x20, TextEncode.None);
        public static readonly VR LO = new VR("LO", eValueType.Text, false, 0x20, TextEncode.Encoded);
        public static readonly VR LT = new VR("LT", eValueType.Text, false, 0x20, TextEncode.Encoded);
        public static readonly VR OB = new VR("OB", eValueType.Binary, true, 0x00, TextEncode.None);
        public static readonly VR OD = new VR("OD", eValueType.Double, true, 0x00, TextEncode.None);
        public static readonly VR OF = new VR("OF", eValueType.Float, true, 0x00, TextEncode.None);
        public static readonly VR OL = new VR("OL", eValueType.UInt, true, 0x00, TextEncode.None);
        public static readonly VR OV = new VR("OV", eValueType.ULong, true, 0x00, TextEncode.None);
        public static readonly VR OW = new VR("OW", eValueType.UShort, true, 0x00, TextEncode.None);
        public static readonly VR PN = new VR("PN", eValueType.Text, false, 0x20, TextEncode.Encoded);
        public static readonly VR SH = new VR("SH", eValueType.Text, false, 0x20, TextEncode.Encoded);
        public static readonly VR SL = new VR("SL", eValueType.Int, false, 0x00, TextEncode.None);
        public static readonly VR SQ = new VR("SQ", eValueType.Sequence, true, 0x00, TextEncode.None);
        public static readonly VR SS = new VR("SS", eValueType.Short, false, 0x00, TextEncode.None);
        public static readonly VR ST = new VR("ST", eValueType.Text, false, 0x20, TextEncode.Encoded);
        public static readonly VR SV = new VR("SV", eValueType.Long, true, 0x00, TextEncode.None);
        public static readonly VR TM = new VR("TM", eValueType.Text, false, 0x20, TextEncode.None);
        public static readonly VR UC = new VR("UC", eValueType.Text, true, 0x20, TextEncode.Encoded);
        /// <summary>
        /// This field is kept private because the nested class UI already uses that member name. It
        /// still registers "UI", so Find and Parse can return it.
        /// </summary>
        private static readonly VR ui = new VR("UI", eValueType.Text, false, 0x00, TextEncode.None);
        public static readonly VR UL = new VR("UL", eValueType.UInt, false, 0x00, TextEncode.None);
        public static readonly VR UN = new VR("UN", eValueType.Binary, true, 0x00, TextEncode.None);
        public static readonly VR UR = new VR("UR", eValueType.Text, true, 0x20, TextEncode.None);
        public static readonly VR US = new VR("US", eValueType.UShort, false, 0x00, TextEncode.None);
        public static readonly VR UT = new VR("UT", eValueType.Text, true, 0x20, TextEncode.Encoded);
        public static readonly VR UV = new VR("UV", eValueType.ULong, true, 0x00, TextEncode.None);
        #endregion

        #region MEMBER_VARIABLE

        /// <summary>
        /// This string is both the ToString result and the key used in vrs.
        /// </summary>
        private readonly string code;

        /// <summary>
        /// Byte that pads a value to even length
        /// </summary>
        public byte PaddingValue { get; private set; }

        /// <summary>
        /// Encoding of the text
        /// </summary>
        public TextEncode TextEncoding { get; private set; }

        /// <summary>
        /// Explicit VR uses a 4 byte length (after 2 reserved bytes)
        /// </summary>
        internal bool IsLongLength { get; private set; }

        internal eValueType ValueType { get; private set; }

        /// <summary>
        /// Size of one binary value (byte order unit); 1 for text and bytes
        /// </summary>
        internal int UnitSize
        {
            get
            {
                // The result is the byte-order unit for the value. For example, OW (UShort) gives
                // 2, OL (UInt) gives 4, SV (Long) gives 8, and OB, UN, SQ and all text VRs give 1.
                switch (ValueType)
                {
                    case eValueType.UShort:
                    case eValueType.Short:
                    case eValueType.Tag:
                        return 2;
                    case eValueType.UInt:
                    case eValueType.Int:
                    case eValueType.Float:
                        return 4;
                    case eValueType.Double:
                    case eValueType.ULong:
                    case eValueType.Long:
                        return 8;
                    default:
                        return 1;
                }
            }
        }
        #endregion

        #region CONSTRUCTOR

        private VR(string code, eValueType type, bool longLength, byte padding, TextEncode encode)
        {
            this.code = code;
            ValueType = type;
            IsLongLength = longLength;
            PaddingValue = padding;
            TextEncoding = encode;
            // The indexer assignment overwrites any existing entry, so a repeated code would leave
            // the last instance registered. Each code appears only once in the fields above.
            vrs[code] = this;
        }
        #endregion

        #region PUBLIC_METHOD

        public override string ToString()
        {
            return code;
        }

        /// <summary>
        /// Parse VR codes joined with '/' (e.g. "US/SS")
        /// </summary>
        /// <exception cref="Themisto.Common.DcmVRException">unknown VR code</exception>
        public static VR[] Parse(string str)
        {
            var list = new List<VR>();
            // A null string is treated as empty, which splits into one empty token. Find does not
            // know that token, so Parse throws.
            foreach (var token in (str ?? string.Empty).Split('/'))
            {
                // Spaces around each token are ignored, so " US / SS " parses to US then SS.
                VR vr = Find(token.Trim());
                if (vr == null)
                {
                    // The message quotes the whole input string rather than only the failing
                    // token.
                    throw new DcmVRException(ErrorCode.InvalidVrType, string.Format("Unknown VR:{0}", str));
                }
                list.Add(vr);
            }
            return list.ToArray();
        }

        /// <summary>
        /// VR of the code, null when unknown
        /// </summary>
        internal static VR Find(string code)
        {
            VR vr;
            // The null check is needed because Dictionary.TryGetValue throws on a null key. The
            // lookup uses the default case-sensitive comparer, so "us" is not found.
            if (code != null && vrs.TryGetValue(code, out vr))
            {
                return vr;
            }
            return null;
        }
        #endregion
    }
}
