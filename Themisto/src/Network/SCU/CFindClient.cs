/*
 * Runs a Study Root C-FIND as an SCU. Run associates proposing only Implicit VR Little Endian for
 * the find SOP class, sends one request built from the criteria, and blocks until the final
 * response or an abort. Matching data sets are collected into Response up to criteria.MaxResult.
 * Reaching that limit, or a user cancel, sends one C-CANCEL. The cancel handler can fire while Run
 * is active, so the flags and the connection are shared between Run, the receive callback and
 * SendCancel, and the send and the cancel are serialised by lock(this).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Themisto.Common;
using Themisto.Data;
using Themisto.Network.PDU;
using Themisto.Network.SCU.Criteria;

namespace Themisto.Network.SCU
{
    /// <summary>
    /// C-Find Service Class User (Study Root)
    /// </summary>
    public class CFindClient : SCU
    {
        #region Public Properties

        /// <summary>
        /// Taken once in the constructor; the request and its C-CANCEL both use it.
        /// </summary>
        public ushort MessageID { get; private set; }

        /// <summary>
        /// One data set per match, at most criteria.MaxResult
        /// </summary>
        public List<DcmDataset> Response { get; private set; }

        #endregion Public Properties

        #region Private Members

        private ICriteria criteria;
        /// <summary>
        /// Set in Run and read by SendCancel, which treats null as nothing to cancel.
        /// </summary>
        private DcmClient conection;
        /// <summary>
        /// Set by a user cancel. It makes the final status Cancel whatever the server answers, and
        /// if set before sending, it stops the request from being sent.
        /// </summary>
        private bool bCancel;
        /// <summary>
        /// True once the request is sent; SendCancel acts only after that.
        /// </summary>
        private bool bSent;
        /// <summary>
        /// Ensures C-CANCEL goes out at most once, whether triggered by the user or by MaxResult.
        /// </summary>
        private bool bCancelSent;

        #endregion Private Members

        #region Constructors

        public CFindClient(string server, int port, string callingAE, string calledAE, ICriteria criteria)
            : base(server, port, callingAE, calledAE)
        {
            this.EnableCancel = true;
            this.criteria = criteria;
            this.MessageID = GetNewMessageID();
            this.Response = new List<DcmDataset>();
            this.OnCancelHande += new CancelHander(() =>
            {
                // The flag is set before SendCancel. A cancel arriving before the request is sent
                // is then seen by Run under the lock, and the request is skipped.
                bCancel = true;
                SendCancel();
            });
        }

        #endregion Constructors

        #region Private Methods

        protected override void Run()
        {
            Status = State.Running;
            ManualResetEvent mre = new ManualResetEvent(false);

            try
            {
                criteria.WriteLog();
                using (conection = new DcmClient(this.Server, this.Port, GetAssociateRQ()))
                {
                    conection.DimeseRcvHandle += new DcmClient.DimeseRcvHandler(delegate(PdvFragment.HeaderControlTyte type, byte precID, byte[] buffer)
                    {
                        var ts = conection.Result.GeTransferSyntax(precID);
                        // Command fragments carry the responses; other fragments carry matching
                        // data sets.
                        if (type == PdvFragment.HeaderControlTyte.Cmd)
                        {
                            var cmd = DcmCommand.CreateReqCommnad(ts, new MemoryStream(buffer));
                            cmd.WriteLog("CFindClient OnReceive");
                            var state = DcmCommand.GetStatus(cmd);
                            // Pending responses accompany the matches, so only a non-pending
                            // status ends the query.
                            if (state != DcmCommand.eState.Pending)
                            {
                                // A user cancel takes precedence. A Cancel status answering the
                                // MaxResult stop counts as Success.
                                if (bCancel)
                                    Status = State.Cancel;
                                else if (state == DcmCommand.eState.Success || state == DcmCommand.eState.Cancel)
                                    Status = State.Success;
                                else if (state == DcmCommand.eState.Warning)
                                    Status = State.Warning;
                                else
                                {
                                    Status = State.Fail;
                                    // Element (0000,0902), the Error Comment, is preferred over
                                    // the bare status code when it has a value.
                                    var errElement = cmd[0, 0x0902];
                                    ErrorString = (errElement != null && errElement.HasValue) ? errElement.GetString() : string.Format("C-FIND Status:{0}", cmd.Status.ToString("X4"));
                                }
                                mre.Set();
                            }
                        }
                        else if (Response.Count < criteria.MaxResult)
                        {
                            using (MemoryStream stream = new MemoryStream(buffer))
                                Response.Add(new DcmDataset(ts, stream));

                            // enough matches : stop the query
                            if (Response.Count == criteria.MaxResult)
                                SendCancel();
                        }
                    });

                    // An abort also wakes Run.
                    conection.AbortHandle += new DcmClient.AbortHandler(delegate(AAbort.eSource source, AAbort.eReason reason)
                    {
                        Status = State.Abort;
                        ErrorString = string.Format("Abort Source:{0} Abort Reason:{1}", source.ToString(), reason.ToString());
                        mre.Set();
                    });

                    conection.Connect();
                    if (conection.Result.Status == DcmAssociateResult.eState.Success)
                    {
                        var context = conection.Result[DcmUID.CFindSOP.UID];
                        if (context == null)
                            throw new DcmAssociationException(ErrorCode.InvalidAcceptedPresentationContext, "No valid presentation contexts found");
                        // The criteria are encoded in the transfer syntax the server accepted.
                        criteria.TransferSyntax = context.TransferSyntax;
                        // The lock makes checking bCancel, sending and setting bSent one step. A
                        // concurrent cancel either prevents the send, or sees bSent true and sends
                        // C-CANCEL.
                        lock (this)
                        {
                            if (!bCancel)
                            {
                                DcmCommand cmd = DcmCommand.CreateReqCommnad(DcmTransferSyntax.Default, MessageID, DcmCommand.eCommandField.CFindRq,
                                    DcmUID.CFindSOP, DcmCommand.ePriority.Medium, true);
                                cmd.WriteLog("CFindClient CreateDimse");
                                conection.Send(new DcmDimse(context.TransferSyntax, conection.Result.MaxPduLength, context.ID, cmd.Bytes, criteria.Bytes));
                                bSent = true;
                            }
                        }
                        // If the query was cancelled before sending, nothing is awaited and the
                        // status becomes Cancel.
                        if (bSent)
                            mre.WaitOne();
                        else
                            Status = State.Cancel;
                    }
                    else
                    {
                        ErrorString = string.Format("Association Fail:{0}", conection.Result.ErrorString);
                        Status = State.Fail;
                    }
                }
            }
            catch (DcmException exDcm)
            {
                ErrorString = exDcm.Message;
                Status = State.Fail;
                NetworkLogger.Logger.Error(exDcm);
            }
            finally
            {
                // Cleared on every exit path.
                IsRunnig = false;
            }
        }

        /// <summary>
        /// C-CANCEL of the query, once it has been sent
        /// </summary>
        private void SendCancel()
        {
            lock (this)
            {
                var res = conection == null ? null : conection.Result;
                // A cancel is sent only after a successful association and a sent request, and
                // only once.
                if (bSent && !bCancelSent && res != null && res.Status == DcmAssociateResult.eState.Success)
                {
                    var context = res[DcmUID.CFindSOP.UID];
                    conection.Cancel(MessageID, res.MaxPduLength, context.ID);
                    bCancelSent = true;
                }
            }
        }

        private AAssociateRQ GetAssociateRQ()
        {
            var rq = new AAssociateRQ(CallingAE, CalledAE);
            var context = new DcmPresentationContext(DcmUID.CFindSOP);
            // Only Implicit VR Little Endian is proposed for the find SOP class.
            context.TransferSyntaxs.Add(DcmTransferSyntax.GetInstance(DcmUID.ImplicitVRLittleEndian.UID));
            rq.Add(context);
            return rq;
        }

        #endregion Private Methods
    }
}
