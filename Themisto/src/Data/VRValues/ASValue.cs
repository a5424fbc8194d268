/*
 * Holds a DICOM age string (AS): a three-digit count from 000 to 999 followed by D, W, M or Y.
 * Strings are checked against a pattern and split into a number and an AgeType, and ValueString
 * and Bytes rebuild the zero-padded text as ASCII.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using Themisto.Common;

namespace Themisto.Data.VRValues
{
    public class ASValue
    {
        public enum AgeType : int
        {
            Days, Weeks, Months, Years
        }


        private const string PATTERN = "^[0-9]{3}[DWMY]$";
        private UInt16 _value;
        public byte[] Bytes
        {
            get { return Encoding.ASCII.GetBytes(ValueString); }
        }
        public string ValueString
        {
            get
            {
                // Example: Value 5 with Weeks gives "005W". Values are kept below 1000, so the
                // text is always four characters.
                return string.Format("{0}{1}", string.Format("{0:d3}", Value), GetAgeTypeString(Type));
            }
        }
        public AgeType Type
        {
            get;
            set;
        }
        public UInt16 Value
        {
            get
            {
                return _value;
            }
            set
            {
                // Both constructors go through this setter, so a value of 1000 or more throws
                // InvalidData.
                if (!CheckAgeValue(value))
                    throw new DcmException(Common.ErrorCode.InvalidData, "Invalid age value");
                _value = value;
            }
        }

        public static bool CheckValueFormat(string value)
        {
            if (value == null)
                return false;
            return Regex.IsMatch(value, PATTERN);
        }
        public ASValue(string value)
        {
            if (!CheckValueFormat(value))
                throw new DcmException(Common.ErrorCode.InvalidData, "Invalid AS formt");
            // Example: "045Y" parses to Value 45 and Type Years. The pattern guarantees four
            // characters with three digits first.
            Value = UInt16.Parse(value.Substring(0, 3));
            Type = GetAgeType(value[3]);
        }
        public ASValue(AgeType type, UInt16 value)
        {
            Value = value;
            Type = type;
        }

        private static bool CheckAgeValue(UInt16 value)
        {
            return (value >= 0 && value < 1000);
        }
        private static AgeType GetAgeType(char type)
        {
            if (type == 'D')
                return AgeType.Days;
            else if (type == 'W')
                return AgeType.Weeks;
            else if (type == 'M')
                return AgeType.Months;
            // Any other letter maps to Years, but after the pattern check only 'Y' reaches this
            // line.
            return AgeType.Years;
        }
        private static string GetAgeTypeString(AgeType type)
        {
            if (type == AgeType.Days)
                return "D";
            else if (type == AgeType.Months)
                return "M";
            else if (type == AgeType.Weeks)
                return "W";
            else if (type == AgeType.Years)
                return "Y";
            // Reached only for an AgeType value outside the four named ones, such as one cast from
            // an int. Because the Type setter accepts any value, this can surface later, when
            // ValueString is built.
            throw new DcmException(Common.ErrorCode.InvalidData, "Invalid Age type");

        }
    }

}
