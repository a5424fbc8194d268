/*
 * Carries the outcome of a failed DICOM association, either a rejection (result, source, reason)
 * or an abort (source, reason). The two detailed constructors store their reason fields, record
 * the PDU kind in Type and build the text through the matching static GetMessage overload. That
 * message is built while the base DcmException is being constructed, so it is ready before the
 * body runs. The message-only constructor leaves Type and every reason field at its default.
 */
using System;

namespace Themisto.Common
{
    public class DcmAssociationException : DcmException
    {
        /// <summary>
        /// Holds AAssociateRJ.TypeID or AAbort.TypeID depending on the constructor used, and 0 when
        /// only a message was given; check it before reading the reason fields.
        /// </summary>
        public readonly byte                                    Type;
        /// <summary>
        /// The three Rejct fields are set only by the rejection constructor; after an abort they
        /// stay at their enum defaults.
        /// </summary>
        public readonly Network.PDU.AAssociateRJ.eResult        RejctResult;
        public readonly Network.PDU.AAssociateRJ.eSource        RejctSource;
        public readonly Network.PDU.AAssociateRJ.eReason        RejctReason;
        /// <summary>
        /// Set only by the abort constructor.
        /// </summary>
        public readonly Network.PDU.AAbort.eSource              AbortSource;
        public readonly Network.PDU.AAbort.eReason              AbortReason;

        public DcmAssociationException(ErrorCode error, Network.PDU.AAssociateRJ.eResult result, Network.PDU.AAssociateRJ.eSource source, Network.PDU.AAssociateRJ.eReason reason, string message = null)
            : base(error, GetMessage(result, source, reason, message))
        {
            Type            = Network.PDU.AAssociateRJ.TypeID;
            RejctResult     = result;
            RejctSource     = source;
            RejctReason     = reason;
        }

        public DcmAssociationException(ErrorCode error, Network.PDU.AAbort.eSource source, Network.PDU.AAbort.eReason reason, string message = null)
            : base(error, GetMessage(source, reason, message))
        {
            Type            = Network.PDU.AAbort.TypeID;
            AbortSource     = source;
            AbortReason     = reason;
        }


        public DcmAssociationException(ErrorCode error, string message)
            : base(error, message)
        {

        }
        #region PRIVATE
        /// <summary>
        /// Enum values are printed by name through ToString, and the caller's message is appended
        /// only when it is neither null nor empty; with a null message the text ends at "Reason:"
        /// followed by the reason name.
        /// </summary>
        static string GetMessage(Network.PDU.AAssociateRJ.eResult result, Network.PDU.AAssociateRJ.eSource source, Network.PDU.AAssociateRJ.eReason reason, string message)
        {
            if (!string.IsNullOrEmpty(message))
                return string.Format("Association Exception:: Result:{0} Source:{1} Reason:{2} Message:{3}", result.ToString(), source.ToString(), reason.ToString(), message);
            else
                return string.Format("Association Exception:: Result:{0} Source:{1} Reason:{2}", result.ToString(), source.ToString(), reason.ToString());
        }

        /// <summary>
        /// Same rule as the rejection overload, but without a Result part.
        /// </summary>
        static string GetMessage(Network.PDU.AAbort.eSource source, Network.PDU.AAbort.eReason reason, string message)
        {
            if (!string.IsNullOrEmpty(message))
                return string.Format("Association Exception::   Source:{0} Reason:{1} Message:{2}", source.ToString(), reason.ToString(), message);
            else
                return string.Format("Association Exception::   Source:{0} Reason:{1}", source.ToString(), reason.ToString());
        }
        #endregion
    }
}
