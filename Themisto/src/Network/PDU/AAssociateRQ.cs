/*
 * Builds and parses the DICOM A-ASSOCIATE-RQ PDU. A client creates one from two AE titles, which
 * seeds a Verification SOP Class context in Implicit VR Little Endian, adds further contexts
 * through Add, and reads Bytes to get the encoded PDU with its header. The stream constructor goes
 * the other way: it takes a payload whose type and length header has already been read, validates
 * the protocol version and application context, and fills the AE titles, presentation contexts and
 * user information. The negotiation settings on the request are forwarded to UserInformation,
 * which holds them.
 */
using System;
using System.IO;
using System.Text;
using Themisto.Common;
using Themisto.IO;
using Themisto.Data;

namespace Themisto.Network.PDU
{
    public class AAssociateRQ : IPDU
    {
        #region Private Member Variables

        private DcmPresentationContexts presentationContexts = new DcmPresentationContexts();
        /// <summary>
        /// Next presentation context ID to hand out; it starts at 1 and only moves in steps of 2,
        /// keeping every assigned ID odd.
        /// </summary>
        private byte id = 0x01;

        #endregion

        #region Public Member Variables

        public readonly string CallingAE;
        public readonly string CalledAE;

        #endregion

        #region IPDU Member

        public byte ID
        {
            get
            {
                return TypeID;
            }
        }

        public static byte TypeID
        {
            get
            {
                return 0x01;
            }
        }

        /// <summary>
        /// Encoded as type 0x01, one reserved byte, the payload length as a uint, then the payload;
        /// the length is taken from the finished payload, so it always matches.
        /// </summary>
        public byte[] Bytes
        {
            get
            {
                DcmStream stream = Common.GetStream();
                stream.Add(TypeID);
                Common.SetReservedByte(stream, 1);

                var payload = GetPayload();
                stream.Add((uint)payload.Length);
                stream.Add(payload);

                return stream.Bytes;
            }
        }

        /// <summary>
        /// MaximumPdu and MaximumPduLength are two names for the same UserInformation value;
        /// setting one changes the other.
        /// </summary>
        public uint MaximumPdu
        {
            get
            {
                return this.UserInformation.MaximumPduLength;
            }
            set
            {
                this.UserInformation.MaximumPduLength = value;
            }
        }

        #endregion

        #region Public Member Variables


        public DcmPresentationContexts PresentationContexts
        {
            get
            {
                return presentationContexts;
            }
        }

        public uint MaximumPduLength
        {
            get
            {
                return this.UserInformation.MaximumPduLength;
            }
            set
            {
                this.UserInformation.MaximumPduLength = value;
            }
        }

        public bool EnableNegotiateAsync
        {
            get
            {
                return this.UserInformation.EnableNegotiateAsync;
            }
            set
            {
                this.UserInformation.EnableNegotiateAsync = value;
            }
        }

        public UInt16 AsyncOpsInvoked
        {
            get
            {
                return this.UserInformation.AsyncOpsInvoked;
            }

            set
            {
                this.UserInformation.AsyncOpsInvoked = value;
            }
        }

        public UInt16 AsyncOpsPerformed
        {
            get
            {
                return this.UserInformation.AsyncOpsPerformed;
            }

            set
            {
                this.UserInformation.AsyncOpsPerformed = value;
            }
        }

        /// <summary>
        /// Replacing this object replaces every negotiation setting above at once; the stream
        /// constructor assigns it only when a user information item is present.
        /// </summary>
        public UserInformationItem UserInformation { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// The request always starts with one context, Verification SOP Class with Implicit VR
        /// Little Endian, which receives ID 1 because it is the first Add.
        /// </summary>
        public AAssociateRQ(string callingAE, string calledAE)
        {
            this.CallingAE = callingAE;
            this.CalledAE = calledAE;
            this.presentationContexts = new DcmPresentationContexts();
            this.UserInformation = new UserInformationItem();

            DcmTransferSyntax transferSyntax = DcmTransferSyntax.GetInstance(DcmUID.ImplicitVRLittleEndian.UID);

            DcmPresentationContext context = new DcmPresentationContext(DcmUID.VerificationSOPClass);
            context.TransferSyntaxs.Add(transferSyntax);

            this.Add(context);
        }

        /// <summary>
        /// input must support Length and Position, since the item loop runs until they meet; a
        /// MemoryStream satisfies this.
        /// </summary>
        public AAssociateRQ(Stream input)
        {
            #region Get the bytes

            try
            {
                //Check protocol Version
                UInt16 protocolVersion = DcmStream.GetUShort(input, PduItem.PDU_ENDIAN);

                // A version other than DcmClient.Version is rejected permanently with
                // protocol-version-not-supported.
                if (DcmClient.Version != protocolVersion)
                {
                    throw new DcmAssociationException(ErrorCode.ProtocolVersionError,
                                                      AAssociateRJ.eResult.Permanent,
                                                      AAssociateRJ.eSource.Service_Provider_ACSE,
                                                      AAssociateRJ.eReason.Protocol_Version_Not_Supported,
                                                      null);
                }

                // Skips the two reserved bytes after the version; the AE titles follow, called
                // before calling, in the same order GetPayload writes them.
                Common.SkipBytes(input, 2);

                CalledAE = DcmStream.GetString(input, DcmClient.AELength);
                CallingAE = DcmStream.GetString(input, DcmClient.AELength);

                //Skip resever
                Common.SkipBytes(input, DcmClient.ReservedBeforeContextLen);


                while (input.Length != input.Position)
                {
                    // Items are handled in whatever order they appear; an application context UID
                    // other than the standard one rejects the association.
                    PduFragmentItem item = new PduFragmentItem(PduItem.PDU_ENDIAN, input);

                    if (item.Id == PduItem.APPLICATION_ID)
                    {
                        string uid = item.StringValue;

                        if (uid != DcmUID.ApplicationContext.UID)
                        {
                            throw new DcmAssociationException(ErrorCode.ApplicationContextNameNotSupported,
                                                              AAssociateRJ.eResult.Permanent,
                                                              AAssociateRJ.eSource.Service_User,
                                                              AAssociateRJ.eReason.Application_Context_Name_Not_Supported,
                                                              null);
                        }
                    }
                    else if (item.Id == DcmPresentationContexts.PRESENTATION_RQ_ID)
                    {
                        try
                        {
                            using (MemoryStream ms = new MemoryStream(item.Buffer))
                            {
                                DcmPresentationContext context = new DcmPresentationContext(ms);

                                this.presentationContexts[context.ID] = context;
                            }

                        }
                        catch (Exception ex)
                        {
                            // A presentation context that fails to parse is logged and dropped
                            // while the loop goes on, so one bad context does not reject the whole
                            // request; a repeated ID replaces the earlier context.
                            string msg = string.Format("{0}", ex.Message);
                            NetworkLogger.Logger.Error(msg);
                            continue;
                        }
                    }
                    else //UserInformationItem
                    {
                        if (item.Id == UserInformationItem.USERDATA_ID)
                        {
                            using (MemoryStream ms = new MemoryStream(item.Buffer))
                            {
                                this.UserInformation = new UserInformationItem(ms);
                            }

                        }
                        else
                        {
                            // Any item ID other than application context, presentation context or
                            // user information rejects the request with no reason given.
                            throw new DcmAssociationException(ErrorCode.NoReasonGiven,
                                                              AAssociateRJ.eResult.Permanent,
                                                              AAssociateRJ.eSource.Service_User,
                                                              AAssociateRJ.eReason.No_Reason_Given,
                                                              null);
                        }
                    }

                }
            }
            catch (DcmAssociationException ex)
            {
                string msg = string.Format("{0}", ex.Message);
                NetworkLogger.Logger.Error(msg);
                throw ex;
            }
            catch (DcmException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                // Failures outside the DICOM exception types become an invalid-PDU-parameter
                // exception carrying A-ABORT source and reason values rather than rejection
                // values.
                NetworkLogger.Logger.Error(ex);
                throw new DcmAssociationException(ErrorCode.ReasonNotSpecified,
                                                  AAbort.eSource.Service_Provider,
                                                  AAbort.eReason.Invalid_PDU_Parameter_Value,
                                                  null);
            }
            #endregion
        }

        #endregion

        #region Public Methods

        public void Add(DcmPresentationContext context)
        {
            // Overwrites whatever ID the context carried with the next odd ID, so callers need not
            // number contexts themselves.
            context.ID = GetNewPercID();
            this.presentationContexts.Add(context);
        }

        public void WriteLog(PduType type)
        {
            StringBuilder builder = new StringBuilder();

            builder.Append(string.Format("[{0}] A-AssociateRQ Parameter:", type.ToString()));
            builder.AppendLine();

            builder.AppendLine(string.Format("\tApplication Context Name:{0}", DcmUID.ApplicationContext.UID));
            builder.AppendLine(string.Format("\tCalling Application Name:{0}", this.CallingAE));
            builder.AppendLine(string.Format("\tCalled Application Name:{0}", this.CalledAE));
            builder.AppendLine(string.Format("\tPresentation Contexts:   {0}", presentationContexts.Count));
            builder.AppendFormat(this.presentationContexts.Dump());
            builder.AppendFormat(this.UserInformation.Dump(""));

            NetworkLogger.Logger.Info(builder.ToString());
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Fields follow the fixed A-ASSOCIATE-RQ layout: version, 2 reserved bytes, called AE,
        /// calling AE, 32 reserved bytes, then the application context, presentation context and
        /// user information items, with the called AE first to match the parser.
        /// </summary>
        private byte[] GetPayload()
        {
            DcmStream stream = Common.GetStream();
            stream.Add(DcmClient.Version);

            Common.SetReservedByte(stream, 2);

            stream.Add(Common.GetStringBytes(CalledAE, DcmClient.AELength, 32));
            stream.Add(Common.GetStringBytes(CallingAE, DcmClient.AELength, 32));

            Common.SetReservedByte(stream, DcmClient.ReservedBeforeContextLen);

            stream.Add(PduFragmentItem.GetItemBytes(Common.Endian, PduItem.APPLICATION_ID, DcmUID.ApplicationContext.Bytes));

            stream.Add(this.PresentationContexts.Bytes);
            stream.Add(PduFragmentItem.GetItemBytes(Common.Endian, UserInformationItem.USERDATA_ID, this.UserInformation.Bytes));

            return stream.Bytes;
        }

        /// <summary>
        /// Hands out 1, 3, 5 up to 255; byte arithmetic wraps, so the 129th call yields 1 again.
        /// The lock keeps two concurrent Add calls from getting the same ID.
        /// </summary>
        private byte GetNewPercID()
        {
            byte tmpID;

            lock (this)
            {
                tmpID = this.id;
                this.id += 0x02;
            }

            return tmpID;
        }
        #endregion
    }
}
