/*
 * Handles the A-ASSOCIATE-AC PDU in both directions. The stream constructor parses a received
 * acceptance into accepted presentation contexts, built with the contexts the client requested,
 * and into the user information item that carries the maximum PDU length. The other constructor
 * builds an SCP answer from an A-ASSOCIATE-RQ. Bytes wraps GetPayload in the PDU header, and
 * WriteLog sends the same fields to the network logger.
 */
using System;
using System.IO;
using System.Text;
using Themisto.Common;
using Themisto.IO;
using Themisto.Data;

namespace Themisto.Network.PDU
{
    /// <summary>
    /// A-Associate-AC
    /// </summary>
    public class AAssociateAC : IPDU
    {
        #region Private Member Variables

        private DcmPresentationContexts acceptedPresentationContexts = new DcmPresentationContexts();
        private UserInformationItem userInformation;
        private string calledAE;
        private string callingAE;

        #endregion

        #region IPDU Member

        public byte ID
        {
            get { return TypeID; }
        }

        public static byte TypeID
        {
            get { return 0x02; }
        }

        public byte[] Bytes
        {
            get
            {
                // The header is the type byte, one reserved byte, then the payload length as a
                // uint followed by the payload. The payload is therefore built first, to know its
                // length.
                DcmStream stream = Common.GetStream();
                stream.Add(TypeID);
                Common.SetReservedByte(stream, 1);

                var payload = GetPayload();
                stream.Add((uint)payload.Length);
                stream.Add(payload);

                return stream.Bytes;
            }
        }

        #endregion

        #region Properties

        public DcmPresentationContexts AcceptedPresentationContexts
        {
            get { return acceptedPresentationContexts; }
        }

        /// <summary>
        /// Maximum length received by the acceptor
        /// </summary>
        public uint MaxPduLength
        {
            // Zero when no user information item was received.
            get { return userInformation == null ? 0 : userInformation.MaximumPduLength; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Parse a received A-Associate-AC (the stream begins after the PDU header)
        /// </summary>
        public AAssociateAC(Stream input, DcmPresentationContexts requested)
        {
            try
            {
                // protocol version, reserved
                Common.SkipBytes(input, 4);
                // called AE, calling AE (not tested)
                calledAE = DcmStream.GetString(input, DcmClient.AELength);
                callingAE = DcmStream.GetString(input, DcmClient.AELength);
                // Skips the reserved block between the AE titles and the first item.
                Common.SkipBytes(input, DcmClient.ReservedBeforeContextLen);

                // Items are read until the stream ends, so input must report Length and Position.
                // Each item is consumed whole, including types not handled below.
                while (input.Length != input.Position)
                {
                    PduFragmentItem item = new PduFragmentItem(PduItem.PDU_ENDIAN, input);

                    if (item.Id == DcmPresentationContexts.PRESENTATION_RS_ID)
                    {
                        using (MemoryStream ms = new MemoryStream(item.Buffer))
                        {
                            acceptedPresentationContexts.Add(new DcmAcceptedPresentationContext(ms, requested));
                        }
                    }
                    else if (item.Id == UserInformationItem.USERDATA_ID)
                    {
                        using (MemoryStream ms = new MemoryStream(item.Buffer))
                        {
                            // If several user information items arrive, the last one is kept.
                            userInformation = new UserInformationItem(ms);
                        }
                    }
                }
            }
            catch (DcmException ex)
            {
                // DcmExceptions from parsing are rethrown as they are; any other exception is
                // reported as an AssociationError.
                throw ex;
            }
            catch (Exception ex)
            {
                throw new DcmException(ErrorCode.AssociationError, ex);
            }
        }

        /// <summary>
        /// Create the answer of the SCP : Verification and the storage SOP classes are accepted
        /// with the first transfer syntax proposed.
        /// </summary>
        public AAssociateAC(string calledAE, string callingAE, AAssociateRQ req, UserInformationItem res)
        {
            this.calledAE = calledAE;
            this.callingAE = callingAE;
            this.userInformation = res;

            // Every proposed context gets exactly one answer carrying its own ID.
            foreach (System.Collections.Generic.KeyValuePair<byte, IPresentationContext> pair in req.PresentationContexts)
            {
                DcmPresentationContext context = pair.Value as DcmPresentationContext;
                // Only the first proposed transfer syntax is considered; an empty list leaves ts
                // null.
                DcmTransferSyntax ts = context.TransferSyntaxs.Count > 0 ? context.TransferSyntaxs[0] : null;
                string uid = context.AbstractSyntax.UID;

                DcmAcceptedPresentationContext.eReason reason = DcmAcceptedPresentationContext.eReason.Acceptance;
                // Only Verification and UIDs under the storage root are accepted. For example,
                // 1.2.840.10008.5.1.4.1.1.2 passes, while 1.2.840.10008.5.1.4.1.2.2.1 does not.
                // The SOP class check runs before the transfer syntax check.
                if (uid != DcmUID.VerificationSOPClass.UID && !uid.StartsWith(StorageSOPClassRoot))
                {
                    reason = DcmAcceptedPresentationContext.eReason.AbstractSyntaxNotSupported;
                }
                else if (ts == null)
                {
                    reason = DcmAcceptedPresentationContext.eReason.TransferSyntaxNotSupported;
                }

                // Rejected contexts are still answered, carrying the abstract syntax and ts, which
                // may be null.
                acceptedPresentationContexts.Add(new DcmAcceptedPresentationContext(context.ID, reason, context.AbstractSyntax, ts));
            }
        }

        #endregion

        #region Public Methods

        public void WriteLog(PduType type)
        {
            StringBuilder builder = new StringBuilder();

            builder.Append(string.Format("[{0}] A-AssociateAC Parameter:", type.ToString()));
            builder.AppendLine();
            builder.AppendLine(string.Format("\tCalling Application Name:{0}", this.callingAE));
            builder.AppendLine(string.Format("\tCalled Application Name:{0}", this.calledAE));
            builder.AppendLine(string.Format("\tPresentation Contexts:   {0}", acceptedPresentationContexts.Count));
            builder.AppendFormat(this.acceptedPresentationContexts.Dump());
            if (userInformation != null)
            {
                builder.AppendFormat(this.userInformation.Dump(""));
            }

            NetworkLogger.Logger.Info(builder.ToString());
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// root of the storage SOP class UIDs
        /// </summary>
        private static readonly string StorageSOPClassRoot = "1.2.840.10008.5.1.4.1.1.";

        /// <summary>
        /// The payload order is protocol version, two reserved bytes, called and calling AE at
        /// fixed width, the reserved block, then the application context, presentation context and
        /// user information items.
        /// </summary>
        private byte[] GetPayload()
        {
            DcmStream stream = Common.GetStream();
            stream.Add(DcmClient.Version);

            Common.SetReservedByte(stream, 2);

            stream.Add(Common.GetStringBytes(calledAE, DcmClient.AELength, 32));
            stream.Add(Common.GetStringBytes(callingAE, DcmClient.AELength, 32));

            Common.SetReservedByte(stream, DcmClient.ReservedBeforeContextLen);

            stream.Add(PduFragmentItem.GetItemBytes(Common.Endian, PduItem.APPLICATION_ID, DcmUID.ApplicationContext.Bytes));

            stream.Add(this.acceptedPresentationContexts.Bytes);
            // User information is required here, so the SCP constructor must be given a non-null
            // res for Bytes to succeed.
            stream.Add(PduFragmentItem.GetItemBytes(Common.Endian, UserInformationItem.USERDATA_ID, this.userInformation.Bytes));

            return stream.Bytes;
        }

        #endregion
    }
}
