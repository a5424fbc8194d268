/*
 * Runs one DICOM C-MOVE request on its own association and follows the move until the peer ends
 * it. Run builds an association request that holds only the C-MOVE SOP class, connects, sends the
 * request with the criteria as its dataset, then blocks on a ManualResetEvent. Three callbacks
 * share that event and the _response counters. The receive handler copies the sub-operation counts
 * from each response and releases the wait on the first non-pending one, the abort handler
 * releases it on an A-ABORT, and the cancel handler sends a C-CANCEL and releases it. Subscribers
 * to MoveResponseChangeHandle see every response, pending ones included.
 */
using System;
using System.Threading;
using Themisto.Data;
using Themisto.Common;
using Themisto.Network.SCU.Criteria;
using Themisto.Network.PDU;

namespace Themisto.Network.SCU
{
    public class CMoveClient : SCU
    {
        /// <summary>
        /// Returns a copy of the counters, since MoveResult is a struct, so later responses do not
        /// change a copy that was already read.
        /// </summary>
        public MoveResult Result
        {
            get { return _response; }
        }
        /// <summary>
        /// Sub-operation counters of the last response. Total sums all four counts and Done leaves
        /// out the remaining ones: Remaining 3, Completed 5, Failed 1 and Warning 1 give Total 10
        /// and Done 7.
        /// </summary>
        public struct MoveResult
        {
            public int Remaining { get; set; }
            public int Completed { get; set; }
            public int Failed { get; set; }
            public int Warning { get; set; }
            public ushort Status { get; set; }
            public int Total { get { return Remaining + Completed + Failed + Warning; } }
            public int Done { get { return Total - Remaining; } }
        }

        /// <summary>
        /// Written only by the receive handler. Each response overwrites the four counts unless its
        /// status is Failure, so a failure keeps the counts of the previous response.
        /// </summary>
        private MoveResult _response = new MoveResult();
        /// <summary>
        /// Taken once per client and used both in the C-MOVE request and in a C-CANCEL, so the
        /// cancel names the same request.
        /// </summary>
        public ushort MessageID { get; private set; }
        public delegate void MoveResponseChangeHandler(MoveResult response);
        public event MoveResponseChangeHandler MoveResponseChangeHandle;
        private ICriteria _criteria;
        /// <summary>
        /// Move destination AE title written into the request; the peer sends the matched instances
        /// to that AE.
        /// </summary>
        private string _destinationAE;

        /// <summary>
        /// Makes the calling AE title the move destination, so the instances come back to this same
        /// AE title.
        /// </summary>
        public CMoveClient(string server, int port, string callingAE, string calledAE, ICriteria criteria)
            :base(server, port, callingAE, calledAE)
        {
            this.EnableCancel = true;
            _criteria = criteria;
            _destinationAE = callingAE;
            this.MessageID = GetNewMessageID();
        }

        /// <summary>
        /// Sends the instances to destAE instead of to the calling AE.
        /// </summary>
        public CMoveClient(string server, int port, string callingAE, string calledAE, string destAE, ICriteria criteria)
            : base(server, port, callingAE, calledAE)
        {
            this.EnableCancel = true;
            _criteria = criteria;
            _destinationAE = destAE;
            this.MessageID = GetNewMessageID();
        }

        protected override void Run()
        {
            Status = State.Running;
            try
            {
                _criteria.WriteLog();
                // Only one presentation context is offered: the C-MOVE SOP class with Implicit VR
                // Little Endian.
                var associateRQ = GetAssociateRQ();
                // Released by the final response, an abort, a cancel or a decoding error. Run
                // waits on it only after the request has been sent.
                ManualResetEvent mre = new ManualResetEvent(false);

                using (DcmClient conection = new DcmClient(this.Server, this.Port, associateRQ))
                {
                    // Runs on the thread that calls Cancel. It does nothing unless the association
                    // was accepted with a C-MOVE context; otherwise the wait goes on until a
                    // response or an abort releases it.
                    CancelHander cancelHandler = delegate()
                    {
                        try
                        {
                            if (conection != null)
                            {
                                var res     =   conection.Result;
                                if(res != null && res.Status == DcmAssociateResult.eState.Success)
                                {
                                    var context = conection.Result[DcmUID.CMoveSOP.UID];
                                    if (context != null)
                                    {
                                        conection.Cancel(MessageID,res.MaxPduLength, context.ID);
                                        conection.Close();
                                        mre.Set();
                                    }
                                }
                            }
                        }
                        catch(Exception e)
                        {
                            // Errors while cancelling are only logged, so they do not reach the
                            // caller of Cancel.
                            NetworkLogger.Logger.Info(e);
                        }
                    };
                    base.OnCancelHande += cancelHandler;

                    // Only command fragments are read; dataset fragments are ignored.
                    DcmClient.DimeseRcvHandler receiveHandler = delegate(PdvFragment.HeaderControlTyte type, byte precID, byte[] buffer)
                    {
                        if (type == PdvFragment.HeaderControlTyte.Cmd)
                        {
                            try
                            {
                                var associateResult = conection.Result;
                                // Each response is decoded with the transfer syntax accepted for
                                // the presentation context it arrived on.
                                var transferSyntax = associateResult.GeTransferSyntax(precID);
                                var cmd = DcmCommand.CreateReqCommnad(transferSyntax, new System.IO.MemoryStream(buffer));
                                cmd.WriteLog("CMoveClient OnReceive");
                                var state = DcmCommand.GetStatus(cmd);
                                // Counters are taken from every response whose status is not
                                // Failure, and a missing counter reads as 0.
                                if(state != DcmCommand.eState.Failure)
                                {
                                    _response.Remaining = GetResultNumber(cmd, 0x1020);
                                    _response.Completed = GetResultNumber(cmd, 0x1021);
                                    _response.Failed = GetResultNumber(cmd, 0x1022);
                                    _response.Warning = GetResultNumber(cmd, 0x1023);
                                }
                                _response.Status = cmd.Status;
                                if(MoveResponseChangeHandle !=null)
                                {
                                    // Called on the receiving thread with a copy of _response, for
                                    // pending and final responses alike.
                                    MoveResponseChangeHandle(_response);
                                }
                                // Pending responses keep the wait going, and any other status ends
                                // the move and maps onto State. For example, a Warning response
                                // sets Status to Warning and still releases Run.
                                if(state !=DcmCommand.eState.Pending)
                                {
                                    if (state == DcmCommand.eState.Success)
                                        Status = State.Success;
                                    else if (state == DcmCommand.eState.Failure)
                                    {
                                        Status = State.Fail;
                                        var errElement = cmd[0, 0x0902];
                                        if (errElement != null && errElement.HasValue)
                                        {
                                            // Error Comment
                                            ErrorString = errElement.GetString();
                                        }
                                    }
                                    else if (state == DcmCommand.eState.Warning)
                                        Status = State.Warning;
                                    else
                                        Status = State.Fail;
                                    mre.Set();
                                }
                            }catch(Exception e)
                            {
                                // A response that cannot be decoded ends the move as failed
                                // instead of leaving Run waiting.
                                Status = State.Fail;
                                this.ErrorString = e.Message;
                                mre.Set();
                            }
                        }
                    };
                    conection.DimeseRcvHandle += receiveHandler;
                    DcmClient.AbortHandler abortHandler = delegate(AAbort.eSource source, AAbort.eReason reason)
                    {
                        // An abort from either side ends the move; the abort source and reason go
                        // into ErrorString.
                        Status = State.Abort;
                        ErrorString = string.Format("Abort Source:{0} Abort Reason:{1}", source.ToString(), reason.ToString());
                        mre.Set();
                    };
                    conection.AbortHandle += abortHandler;
                    conection.Connect();
                    // The outcome of Connect is read from conection.Result right after it returns.
                    if (conection.Result.Status == DcmAssociateResult.eState.Success)
                    {
                        // The peer may accept the association but reject the C-MOVE context. That
                        // case throws and ends as Fail in the DcmException catch below.
                        var context = conection.Result[DcmUID.CMoveSOP.UID];
                        if (context == null)
                            throw new DcmAssociationException(ErrorCode.InvalidAcceptedPresentationContext, "No valid presentation contexts found");
                        // Set before CreateDimse reads the criteria bytes, so the criteria are
                        // encoded in the syntax the peer accepted.
                        _criteria.TransferSyntax = context.TransferSyntax;
                        var dimse = CreateDimse(MessageID, conection.Result.MaxPduLength, context);
                        conection.Send(dimse);
                        // Blocks until one of the handlers sets the event; the using block keeps
                        // the connection open for that whole time.
                        mre.WaitOne();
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
                // DICOM errors end the run as Fail without rethrowing.
                ErrorString = exDcm.Message;
                Status = State.Fail;
                NetworkLogger.Logger.Error(exDcm);
            }
            catch (Exception ex)
            {
                ErrorString = ex.Message;
                Status = State.Fail;
                // Other errors are rethrown wrapped. The base Run catches them and keeps this Fail
                // status, because Status is no longer Running.
                throw new DcmException(ErrorCode.InvalidData, ex);
            }
            finally
            {
                IsRunnig = false;
            }
        }

        /// <summary>
        /// Reads a group 0000 counter as an unsigned 16-bit value, so the result lies between 0 and
        /// 65535; a missing or empty element counts as 0.
        /// </summary>
        private int GetResultNumber(DcmCommand cmd,UInt16 type)
        {
            var element = cmd[0, type];
            if (element == null || !element.HasValue)
                return 0;
            return element.GetUShort();
        }

        private AAssociateRQ GetAssociateRQ()
        {
            var rq = new AAssociateRQ(CallingAE, CalledAE);
            var ts = DcmTransferSyntax.GetInstance(DcmUID.ImplicitVRLittleEndian.UID);
            var context = new DcmPresentationContext(DcmUID.CMoveSOP);
            context.TransferSyntaxs.Add(ts);
            rq.Add(context);
            return rq;
        }

        /// <summary>
        /// Builds the C-MOVE request at high priority, adds Move Destination (0000,0600), and packs
        /// the command and the criteria bytes for the accepted context, sized by maxPduLen.
        /// </summary>
        private DcmDimse CreateDimse(UInt16 messageID,UInt32 maxPduLen,DcmAcceptedPresentationContext context)
        {
            var cmd = DcmCommand.CreateReqCommnad( DcmTransferSyntax.Default,messageID, DcmCommand.eCommandField.CMoveRq,
                DcmUID.CMoveSOP, DcmCommand.ePriority.High, true);
            cmd.Add(new DataElement(0x0000, 0x0600, DcmTransferSyntax.Default, this._destinationAE));
            cmd.WriteLog("CMoveClient CreateDimse");
            return new DcmDimse(context.TransferSyntax, maxPduLen, context.ID, cmd.Bytes, _criteria.Bytes);
        }
    }
}
