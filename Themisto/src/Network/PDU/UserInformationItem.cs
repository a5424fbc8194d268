/*
 * Builds and parses the user-information sub-items of an association PDU: maximum PDU length,
 * implementation class UID, implementation version name, optional asynchronous-operations limits,
 * and SCP/SCU role selection. Writing goes through the Bytes property, which concatenates one
 * fragment item per setting. Parsing reads fragment items from a stream until the stream ends and
 * keeps only the three recognised IDs. Setting either async counter also turns on async
 * negotiation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Themisto.Common;
using Themisto.IO;

namespace Themisto.Network.PDU
{
    public class UserInformationItem
    {

        public static readonly byte USERDATA_ID = 0x50;
        public static readonly byte IMPLEMENTATION_CLASS_UID_ID = 0x52;
        public static readonly byte IMPLEMENTATION_CLASS_NAME_ID = 0x55;
        public static readonly byte MAXIMUM_PDU_ID = 0x51;

        public static readonly byte NEGOTIATEASYNC_ID = 0x53;
        public static readonly byte ROLE_SELECTION_ID = 0x54;
        /// <summary>
        /// 32 &lt;&lt; 10 is 32768 bytes, the default maximum PDU length for a newly built item.
        /// </summary>
        public static uint MAXIMUM_PDU = (32 << 10);
        #region Properties
        public uint MaximumPduLength { get; set; }
        public bool EnableNegotiateAsync { get; set; }
        /// <summary>
        /// The setter also sets EnableNegotiateAsync, so assigning either counter causes the async
        /// sub-item to be written.
        /// </summary>
        public ushort AsyncOpsInvoked
        {
            get
            {
                return this._asyncOpsInvoked;
            }
            set
            {
                this._asyncOpsInvoked = value;
                EnableNegotiateAsync = true;
            }
        }
        public ushort AsyncOpsPerformed
        {
            get
            {
                return this._asyncOpsPerformed;
            }
            set
            {
                this._asyncOpsPerformed = value;
                EnableNegotiateAsync = true;
            }
        }

        public string ImplementationClassUID { get; set; }
        public string ImplementationClassName { get; set; }

        /// <summary>
        /// SOP classes for which the requestor proposes the SCP role (SCP/SCU Role Selection, C-GET)
        /// </summary>
        public List<string> ScpRoleSOPClasses { get; private set; } = new List<string>();


        public byte[] Bytes
        {
            get
            {
                DcmStream ms = Common.GetStream();
                ms.Add(PduFragmentItem.GetItemBytes(ms.Endian, MAXIMUM_PDU_ID, this.MaximumPduLength));
                // The implementation UID and version items are written from Implementation, not
                // from the ImplementationClassUID and ImplementationClassName properties.
                ms.Add(PduFragmentItem.GetItemBytes(ms.Endian, IMPLEMENTATION_CLASS_UID_ID, Implementation.ClassUID));
                ms.Add(PduFragmentItem.GetItemBytes(ms.Endian, IMPLEMENTATION_CLASS_NAME_ID, Implementation.Version));
                if (EnableNegotiateAsync)
                {
                    DcmStream sub = Common.GetStream();
                    sub.Add(this.AsyncOpsInvoked);
                    sub.Add(this.AsyncOpsPerformed);
                    // The async payload is two ushorts, invoked then performed, for 4 bytes in
                    // all.
                    ms.Add(PduFragmentItem.GetItemBytes(sub.Endian, NEGOTIATEASYNC_ID, sub.Bytes));
                }
                // One role-selection item per UID. The payload is a ushort length, the ASCII UID
                // and two role bytes, so a 20-character UID gives 2 + 20 + 2 = 24 bytes.
                foreach (string uid in ScpRoleSOPClasses)
                {
                    DcmStream sub = Common.GetStream();
                    byte[] value = Encoding.ASCII.GetBytes(uid);
                    sub.Add((ushort)value.Length);
                    sub.Add(value);
                    sub.Add((byte)0x00); // SCU role : no
                    sub.Add((byte)0x01); // SCP role : yes
                    ms.Add(PduFragmentItem.GetItemBytes(sub.Endian, ROLE_SELECTION_ID, sub.Bytes));
                }
                return ms.Bytes;
            }
        }
        #endregion

        #region Fields
        private ushort _asyncOpsInvoked;
        private ushort _asyncOpsPerformed;
        #endregion

        #region Constructor
        /// <summary>
        /// EnableNegotiateAsync is assigned after the counters because their setters force it to
        /// true, and this restores the source's flag.
        /// </summary>
        public UserInformationItem(UserInformationItem src)
        {
            this.MaximumPduLength = src.MaximumPduLength;
            this.AsyncOpsInvoked = src.AsyncOpsInvoked;
            this.AsyncOpsPerformed = src.AsyncOpsPerformed;
            this.EnableNegotiateAsync = src.EnableNegotiateAsync;
        }
        public UserInformationItem()
        {
            this.MaximumPduLength = MAXIMUM_PDU;
            this.EnableNegotiateAsync = false;
            this.ImplementationClassUID = Implementation.ClassUID;
            this.ImplementationClassName = Implementation.Version;
        }

        /// <summary>
        /// The stream must report Length and Position. Items with other IDs are read and dropped.
        /// Fields whose items are absent keep their defaults, so MaximumPduLength stays 0 if no
        /// maximum-length item is present.
        /// </summary>
        public UserInformationItem(Stream input)
        {
            try
            {
                while (input.Length != input.Position)
                {
                    PduFragmentItem item = new PduFragmentItem(PduItem.PDU_ENDIAN, input);
                    if (item.Id == MAXIMUM_PDU_ID)
                    {
                        DcmStream dis = new DcmStream(item.Buffer, Common.Endian);
                        this.MaximumPduLength = dis.ToUintValue();
                    }
                    else if (item.Id == IMPLEMENTATION_CLASS_UID_ID)
                    {
                        this.ImplementationClassUID = Encoding.ASCII.GetString(item.Buffer);
                    }
                    else if (item.Id == IMPLEMENTATION_CLASS_NAME_ID)
                    {
                        this.ImplementationClassName = Encoding.ASCII.GetString(item.Buffer);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading is rethrown as InvalidUserInformation, with the
                // original exception kept as the inner one.
                throw new DcmException(ErrorCode.InvalidUserInformation, "Parse User Information Exception", ex);
            }
        }
        #endregion

        public string Dump(string prefix = "")
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(String.Format("{0}\tUser Information", prefix));
            sb.AppendLine(String.Format("{0}\t\tImplementation Class UID:{1}", prefix, this.ImplementationClassUID));
            sb.AppendLine(String.Format("{0}\t\tImplementation Version Name:  {1}", prefix, this.ImplementationClassName));
            sb.AppendLine(String.Format("{0}\t\tMaximum PDU Size: {1}", prefix, this.MaximumPduLength));
            // The async counters are printed only when negotiation is enabled, matching what Bytes
            // writes.
            if (EnableNegotiateAsync)
            {
                sb.AppendLine(String.Format("{0}\t\tMaximum number operations invoked : {1}", prefix, this.AsyncOpsInvoked));
                sb.AppendLine(String.Format("{0}\t\tMaximum number operations performed : {1}", prefix, this.AsyncOpsPerformed));
            }

            return sb.ToString();
        }
    }
}
