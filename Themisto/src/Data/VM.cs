/*
 * Parses and holds a value multiplicity such as "1", "1-3" or "1-n" as a minimum and a maximum,
 * and keeps the original text for ToString. An open upper bound is stored as a negative Maximum:
 * -1 for a plain "n", and the negated multiplier for forms like "2-2n".
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Themisto.Data
{
    public class VM
    {
        #region Field
        public readonly int Maximum;
        public readonly int Minimum;

        /// <summary>
        /// False only when minimum and maximum are both 1; "1-n" gives Maximum -1 and so counts as
        /// multiple.
        /// </summary>
        public bool Multiplicity
        {
            get
            {
                return (Minimum != Maximum || Maximum != 1);
            } 
        }
        private string Value;
        #endregion

        #region Static Mehtod
        public static readonly VM One = new VM("1");
        public static readonly VM N = new VM("1-n");

        public override string ToString()
        {
            return Value;
        }

        public static VM Parse(string str)
        {
            return new VM(str);
        }
        #endregion

        #region .ctor

        /// <summary>
        /// Takes the maximum first, but the stored text is written minimum first, so VM(3, 1) reads
        /// "1-3".
        /// </summary>
        public VM(int max, int min)
        {
            Maximum = max;
            Minimum = min;
            Value = string.Format("{0}-{1}", Minimum, Maximum);
        }

        public VM(string strVm)
        {
            if (Regex.IsMatch(strVm, "^[0-9]+$"))
            {
                Minimum = Maximum = int.Parse(strVm);
            }
            else if (Regex.IsMatch(strVm, "^[0-9]+-[0-9]+$"))
            {
                var ls = strVm.Split('-');
                Minimum = int.Parse(ls[0]);
                Maximum = int.Parse(ls[1]);
            }
            else if (Regex.IsMatch(strVm, "^[0-9]+-[n|N]+$|^[0-9]+-[0-9]+[n|N]+$"))
            {
                var ls = strVm.Split('-');
                Minimum = int.Parse(ls[0]);

                // Drops the trailing n or N; "1-n" leaves an empty string, which fails TryParse
                // and gives -1, while "2-2n" leaves "2" and gives Maximum -2.
                var strMaximum = ls[1].Remove(ls[1].Length - 1);

                int iMax = 0;
                if (!int.TryParse(strMaximum, out iMax))
                {
                    Maximum = -1;
                }
                else
                {
                    Maximum = iMax * -1;
                }
            }
            // Text matching no pattern leaves Minimum and Maximum at 0 but is still stored as the
            // value.
            Value = strVm;
        }

        public VM(VM src)
        {
            Maximum = src.Maximum;
            Minimum = src.Minimum;
            Value = src.Value;
        }
        #endregion
    }
}
