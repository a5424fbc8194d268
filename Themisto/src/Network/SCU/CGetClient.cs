/*
 * Runs a C-GET as a service class user over one association. Run proposes a C-GET context plus MR
 * and CT image storage contexts with the SCP role for both, then sends a C-GET request carrying
 * the criteria. Each incoming C-STORE sub-operation is answered by saving its data set under
 * storeFolder and replying with a C-STORE response. The receive handler and Run share storeRq,
 * which holds a C-STORE request until its data set arrives, and an event that the final
 * non-pending response or an abort sets to release Run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

using Themisto.Common;
using Themisto.Network.PDU;
using Themisto.Data;
using Themisto.IO;
using Themisto.Network.SCU.Criteria;

namespace Themisto.Network.SCU
{
    /// <summary>
    /// CGet Service Class User Service
    /// </summary>
    public class CGetClient : SCU
    {
        #region Public Properties

        /// <summary>
        /// Assigned once in the constructor, so every Run of this instance sends the same message
        /// ID.
        /// </summary>
        public ushort MessageID { get; private set; }

        /// <summary>
        /// Collects the elements of every stored instance. It is created only in the constructor,
        /// so repeated runs append to the same list.
        /// </summary>
        public List<DcmDataset> Response { get; private set; }

        #endregion Public Properties

        #region Private Members

        private ICriteria criteria;
        private string storeFolder;

        #endregion Private Members

        #region Constructors

        public CGetClient(string server, int port, string callingAE, string calledAE, ICriteria criteria, string storeFolder)
            : base(server, port, callingAE, calledAE)
        {
            this.criteria = criteria;
            this.storeFolder = storeFolder;

            MessageID = GetNewMessageID();

            Response = new List<DcmDataset>();
        }

        #endregion Constructors

        #region Private Methods

        /// <summary>
        /// 別スレッドで実行されるメソッド。
        /// </summary>
        protected override void Run()
        {
            Status = Themisto.Network.SCU.SCU.State.Running;
            AAssociateRQ rq = GetAssociateRQ();

            try
            {
                // Once the request is sent, Run blocks on this event with no timeout until the
                // response handler or the abort handler sets it.
                ManualResetEvent mre = new ManualResetEvent(false);
                // A sub-operation's command and data set arrive in separate handler calls, and
                // this field holds the command between them.
                DcmCommand storeRq = null;
                using (DcmClient conection = new DcmClient(this.Server, this.Port, rq))
                {
                    criteria.WriteLog();
                    conection.DimeseRcvHandle += new DcmClient.DimeseRcvHandler(delegate(PdvFragment.HeaderControlTyte type, byte precID, byte[] buffer)
                    {
                        if (type == PdvFragment.HeaderControlTyte.Cmd)
                        {
                            var res = conection.Result;
                            // Each fragment is decoded with the transfer syntax accepted for the
                            // presentation context it arrived on.
                            var ts = res.GeTransferSyntax(precID);

                            var cmd = DcmCommand.CreateReqCommnad(ts, new MemoryStream(buffer));
                            cmd.WriteLog("!!!!!");

                            // Pending C-GET responses match neither branch and are ignored, so
                            // only a non-pending status ends the wait.
                            if (cmd.CommandField == DcmCommand.eCommandField.CStoreRq)
                            {
                                // C-STORE sub-operation : the data set follows
                                storeRq = cmd;
                            }
                            else if (DcmCommand.GetStatus(cmd) != DcmCommand.eState.Pending)
                            {
                                // final C-GET response
                                var state = DcmCommand.GetStatus(cmd);
                                // Success and Warning map directly. Every other final status is a
                                // failure whose code is written as four hex digits, so 0xC000
                                // gives C-GET Status:C000.
                                if (state == DcmCommand.eState.Success)
                                    Status = Themisto.Network.SCU.SCU.State.Success;
                                else if (state == DcmCommand.eState.Warning)
                                    Status = Themisto.Network.SCU.SCU.State.Warning;
                                else
                                {
                                    Status = Themisto.Network.SCU.SCU.State.Fail;
                                    this.ErrorString = string.Format("C-GET Status:{0}", cmd.Status.ToString("X4"));
                                }
                                mre.Set();
                            }
                        }
                        else if (storeRq != null)
                        {
                            // Reached only while a C-STORE request is held; data arriving without
                            // one is dropped.
                            var res = conection.Result;
                            var ts = res.GeTransferSyntax(precID);

                            // store the instance in storeFolder and answer the sub-operation
                            ushort status = DcmCommand.GetStatusValue(DcmCommand.eState.Success);
                            // A failure to load or save is logged and reported back as a Failure
                            // status rather than ending the association, and the response is sent
                            // either way.
                            try
                            {
                                using (MemoryStream stream = new MemoryStream(buffer))
                                {
                                    // File meta information is rebuilt from the context's transfer
                                    // syntax and the held request's UIDs, and the saved name is
                                    // the SOP Instance UID plus .dcm.
                                    DcmFile file = new DcmFile(new FileMetaInfo(ts, storeRq.AffectedSOPClassUID, storeRq.AffectedSOPInstanceUID, Implementation.ClassUID, Implementation.Version));
                                    file.Load(stream);
                                    // CreateDirectory does nothing when the folder already exists.
                                    Directory.CreateDirectory(storeFolder);
                                    file.Save(Path.Combine(storeFolder, storeRq.AffectedSOPInstanceUID + ".dcm"));
                                    Response.Add(file.Elements);
                                }
                            }
                            catch (Exception ex)
                            {
                                NetworkLogger.Logger.Error(ex);
                                status = DcmCommand.GetStatusValue(DcmCommand.eState.Failure);
                            }
                            conection.Send(CreateStoreRsp(storeRq, res.MaxPduLength, precID, status));
                            // Clearing storeRq makes the next data set wait for a new C-STORE
                            // request.
                            storeRq = null;
                        }
                    });

                    // An A-ABORT also releases the wait, with Status set to Abort and the source
                    // and reason recorded.
                    conection.AbortHandle += new DcmClient.AbortHandler(delegate(AAbort.eSource source, AAbort.eReason reason)
                    {
                        Status = Themisto.Network.SCU.SCU.State.Abort;
                        this.ErrorString = string.Format("Abort Source:{0} Abort Reason:{1}", source.ToString(), reason.ToString());
                        mre.Set();
                    });

                    conection.Connect();

                    if (conection.Result.Status == DcmAssociateResult.eState.Success)
                    {
                        // Without an accepted C-GET context, Status becomes Fail, no ErrorString
                        // is set, and nothing is sent.
                        var ctx = conection.Result[DcmUID.CGetSOP.UID];
                        if (ctx != null)
                        {
                            // The accepted transfer syntax is given to the criteria before
                            // CreateDimse reads criteria.Bytes.
                            criteria.TransferSyntax = ctx.TransferSyntax;
                            DcmDimse dimse = CreateDimse(MessageID, conection.Result.MaxPduLength, ctx);

                            conection.Send(dimse);
                            mre.WaitOne();
                        }
                        else
                            Status = Themisto.Network.SCU.SCU.State.Fail;
                    }
                    else
                    {
                        this.ErrorString = string.Format("Association Fail:{0}", conection.Result.ErrorString);
                        Status = Themisto.Network.SCU.SCU.State.Fail;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception marks the run as failed and is rethrown; the finally block clears
                // IsRunnig whether the try succeeded or threw.
                Status = Themisto.Network.SCU.SCU.State.Fail;
                throw ex;
            }
            finally
            {
                this.IsRunnig = false;
            }
        }

        /// <summary>
        /// Each of the three contexts offers implicit VR little endian, explicit VR big endian and
        /// explicit VR little endian. MR and CT image storage are the only storage classes proposed
        /// and given the SCP role for the sub-operations.
        /// </summary>
        private AAssociateRQ GetAssociateRQ()
        {
            AAssociateRQ rq = new AAssociateRQ(this.CallingAE, this.CalledAE);

            DcmPresentationContext getContext = new DcmPresentationContext(DcmUID.CGetSOP);
            getContext.TransferSyntaxs.Add(DcmTransferSyntax.GetInstance(DcmUID.ImplicitVRLittleEndian.UID));
            getContext.TransferSyntaxs.Add(DcmTransferSyntax.GetInstance(DcmUID.ExplicitVRBigEndian.UID));
            getContext.TransferSyntaxs.Add(DcmTransferSyntax.GetInstance(DcmUID.ExplicitVRLittleEndian.UID));
            rq.Add(getContext);

            DcmPresentationContext mrContext = new DcmPresentationContext(DcmUID.MRImageStrage);
            mrContext.TransferSyntaxs.Add(DcmTransferSyntax.GetInstance(DcmUID.ImplicitVRLittleEndian.UID));
            mrContext.TransferSyntaxs.Add(DcmTransferSyntax.GetInstance(DcmUID.ExplicitVRBigEndian.UID));
            mrContext.TransferSyntaxs.Add(DcmTransferSyntax.GetInstance(DcmUID.ExplicitVRLittleEndian.UID));
            rq.Add(mrContext);

            DcmPresentationContext ctContext = new DcmPresentationContext(DcmUID.CTImageStrage);
            ctContext.TransferSyntaxs.Add(DcmTransferSyntax.GetInstance(DcmUID.ImplicitVRLittleEndian.UID));
            ctContext.TransferSyntaxs.Add(DcmTransferSyntax.GetInstance(DcmUID.ExplicitVRBigEndian.UID));
            ctContext.TransferSyntaxs.Add(DcmTransferSyntax.GetInstance(DcmUID.ExplicitVRLittleEndian.UID));
            rq.Add(ctContext);

            // the storage sub-operations come back on this association : propose the SCP role
            rq.UserInformation.ScpRoleSOPClasses.Add(DcmUID.MRImageStrage.UID);
            rq.UserInformation.ScpRoleSOPClasses.Add(DcmUID.CTImageStrage.UID);

            return rq;
        }

        /// <summary>
        /// The command is encoded with DcmTransferSyntax.Default. The DIMSE goes out on the
        /// accepted context's ID with that context's transfer syntax, with the criteria bytes as
        /// its data set.
        /// </summary>
        private DcmDimse CreateDimse(ushort messageID, UInt32 maxPduLen, DcmAcceptedPresentationContext context)
        {
            DcmCommand cmd = DcmCommand.CreateReqCommnad(DcmTransferSyntax.Default, messageID, DcmCommand.eCommandField.CGetRq, DcmUID.CGetSOP, DcmCommand.ePriority.Medium, true);

            cmd.WriteLog("!!!!");
            return new DcmDimse(context.TransferSyntax, maxPduLen, context.ID, cmd.Bytes, criteria.Bytes);
        }

        /// <summary>
        /// Answers a held C-STORE request by echoing its SOP class and instance UIDs and taking its
        /// message ID as ResMessageID. DatasetType marks that no data set follows, and null data
        /// set bytes are passed. The response goes out on precID, the context the data set arrived
        /// on.
        /// </summary>
        private DcmDimse CreateStoreRsp(DcmCommand rcvCommand, UInt32 maxPduLen, byte precID, ushort status)
        {
            DcmCommand cmd = new DcmCommand(DcmTransferSyntax.Default);
            cmd.AffectedSOPClassUID = rcvCommand.AffectedSOPClassUID;
            cmd.CommandField = DcmCommand.eCommandField.CStoreRs;
            cmd.ResMessageID = rcvCommand.ReqMessageID;
            cmd.DatasetType = DcmCommand.DCM_NULL;
            cmd.AffectedSOPInstanceUID = rcvCommand.AffectedSOPInstanceUID;
            cmd.Status = status;
            cmd.WriteLog("CGetClient C-STORE-RSP");

            return new DcmDimse(DcmTransferSyntax.Default, maxPduLen, precID, cmd.Bytes, null);
        }

        #endregion Private Methods
    }
}
