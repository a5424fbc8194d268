/*
 * Defines the thirteen states of the association state machine as fixed instances, each with a
 * number and a description, and compares them by number alone.
 */
using System;

namespace Themisto.Network
{
    public class DcmStatus
    {
        public readonly string Description;

        public readonly int Status;

        private DcmStatus()
        {
        }

        /// <summary>
        /// Internal, so only this assembly can define new states; the number is the only field that
        /// equality and hashing use.
        /// </summary>
        internal DcmStatus(int id, string desc)
        {
            Status = id;
            Description = desc;
        }


        /// <summary>
        /// Formats the number in brackets followed by the description, for example [1]:Idle.
        /// </summary>
        public override string ToString()
        {
            return String.Format("[{0}]:{1}", Status,Description);
        }

        /// <summary>
        /// The same reference, including both null, is equal, and exactly one null is unequal.
        /// Otherwise only Status is compared, so two instances with the same number and different
        /// descriptions are equal. The casts to object keep the null checks from calling this
        /// operator recursively.
        /// </summary>
        public static bool operator ==(DcmStatus a,DcmStatus b)
        {
            if (Object.ReferenceEquals(a, b))
            {
                return true;
            }
            if ((object)a == null || (object)b == null)
            {
                return false;
            }
            return a.Status == b.Status;
        }

        public static bool operator !=(DcmStatus a, DcmStatus b)
        {
            return !(a == b);
        }


        /// <summary>
        /// Any object that is not a DcmStatus, including null, is unequal; otherwise the ==
        /// operator decides.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is DcmStatus))
            {
                return false;
            }

            return this == (DcmStatus)obj;
            
        }

        /// <summary>
        /// Hashes Status only, which keeps hashing consistent with equality.
        /// </summary>
        public override int GetHashCode()
        {
            return Status.GetHashCode();
        }

        /// <summary>
        /// Numbers 1 to 13 follow the Sta1 to Sta13 labels in the trailing comments.
        /// </summary>
        public readonly static DcmStatus STA_IDLE = new DcmStatus(1, "Idle");
        public readonly static DcmStatus STA_AWAITING_RCV_ASS_RQ = new DcmStatus(2, "Transport connection open (Awaiting A-ASSOCIATE-RQ PDU)"); // Sta2
        public readonly static DcmStatus STA_AWAITING_SND_ASS_RP = new DcmStatus(3, "Awaiting local A-ASSOCIATE response primitive (from local user)"); // Sta3
        public readonly static DcmStatus STA_AWAITING_SND_ASS_RQ = new DcmStatus(4, "Awaiting transport connection opening to complete (from local transport service)"); // Sta4
        public readonly static DcmStatus STA_AWAITING_RCV_ASS_RP = new DcmStatus(5, "Awaiting A-ASSOCIATE-AC or A-ASSOCIATE-RJ PDU"); // Sta5
        public readonly static DcmStatus STA_ASS_ESTABLISHED = new DcmStatus(6, "Association established and ready for data transfer"); // Sta6
        public readonly static DcmStatus STA_AWAITING_RCV_REL_RP = new DcmStatus(7, "Awaiting A-RELEASE-RP PDU"); // Sta7
        public readonly static DcmStatus STA_AWAITING_SND_REL_RP = new DcmStatus(8, "Awaiting local A-RELEASE response primitive (from local user)"); // Sta8
        public readonly static DcmStatus STA_RCRS_AWAITING_SND_REL_RP = new DcmStatus(9, "Release collision requestor side; awaiting A-RELEASE response (from local user)"); // Sta9
        public readonly static DcmStatus STA_RCAS_AWAITING_RCV_REL_RP = new DcmStatus(10, "Release collision acceptor side; awaiting A-RELEASE-RP PDU"); // Sta10
        public readonly static DcmStatus STA_RCRS_AWAITING_RCV_REL_RP = new DcmStatus(11, "Release collision requestor side; awaiting A-RELEASE-RP PDU"); // Sta11
        public readonly static DcmStatus STA_RCAS_AWAITING_SND_REL_RP = new DcmStatus(12, "Release collision acceptor side; awaiting A-RELEASE response primitive (from local user)"); // Sta12
        public readonly static DcmStatus STA_ASS_TERMINATING = new DcmStatus(13, "Awaiting Transport Connection Close Indication (Association no longer exists)"); // Sta13

    }
}
