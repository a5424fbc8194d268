/*
 * Runs a DICOM C-ECHO as an SCU. It associates with the server, sends one C-ECHO request on the
 * Verification context, and blocks until a response or an abort arrives. The receive and abort
 * handlers set Status and ErrorString and then release the waiting Run through a ManualResetEvent.
 * Failures outside the handlers are recorded the same way and rethrown as DcmException.
 */
using System;
using System.Threading;
using Themisto.Common;
using Themisto.Data;
using Themisto.Network.PDU;

namespace Themisto.Network.SCU
{
    public class CEchoClient : SCU
    {
        public CEchoClient(string server, int port, string callingAE, string calledAE)
            : base(server, port, callingAE, calledAE)
        {
            // Cancelling is turned off for the echo.
            EnableCancel = false;
        }

        protected override void Run()
        {
            Status = SCU.State.Running;
            AAssociateRQ rq = new AAssociateRQ(CallingAE, CalledAE);
            // The event starts unsignalled. Only the response or abort handler sets it, and Run
            // waits on it after sending.
            ManualResetEvent mre = new ManualResetEvent(false);

            try
            {
                
                using (var client = new DcmClient(Server, Port, rq))
                {
                    // The cancel handler is empty, so a cancel request has no effect on the echo.
                    this.OnCancelHande += new CancelHander(() => { });

                    client.DimeseRcvHandle += (PdvFragment.HeaderControlTyte type, byte precID, byte[] buffer) =>
                    {
                        var res = client.Result;
                        // The response is decoded with the transfer syntax negotiated for the
                        // context it arrived on.
                        var rsp = DcmCommand.CreateReqCommnad(res.GeTransferSyntax(precID), 
                            new System.IO.MemoryStream(buffer));
                        rsp.WriteLog("CEchoClient OnReceive");

                        // Any status other than Success counts as failure and is reported in hex;
                        // for example, 0x0110 gives "C-ECHO Status:0110".
                        if (DcmCommand.GetStatus(rsp) == DcmCommand.eState.Success)
                            this.Status = SCU.State.Success;
                        else
                        {
                            this.Status = SCU.State.Fail;
                            this.ErrorString = string.Format("C-ECHO Status:{0}", rsp.Status.ToString("X4"));
                        }
                        // Wakes Run, which is blocked in WaitOne.
                        mre.Set();
                    };

                    client.AbortHandle += (AAbort.eSource source, AAbort.eReason reason) =>
                    {
                        Status = State.Abort;
                        this.ErrorString = string.Format("Abort Source:{0} Abort Reason:{1}",
                            source.ToString(), reason.ToString());
                        mre.Set();
                    };

                    client.Connect();
                    // After Connect, client.Result holds the association outcome. On failure
                    // nothing is sent and Run does not wait.
                    if (client.Result.Status == DcmAssociateResult.eState.Success)
                    {
                        var dimse = CreateDimse(this.GetNewMessageID(), client.Result.MaxPduLength, client.Result[DcmUID.VerificationSOPClass.UID]);
                        client.Send(dimse);
                        // Blocks until either handler calls Set.
                        mre.WaitOne();
                    }
                    else
                    {
                        this.ErrorString = string.Format("Association Fail:{0}", client.Result.ErrorString);
                        Status = State.Fail;
                    }
                }

            }
            catch (DcmException ex)
            {
                Status = State.Fail;
                this.ErrorString = ex.Message;
                // DcmExceptions are rethrown as they are. Other exceptions get the same
                // bookkeeping and are then wrapped as GeneralException.
                throw;
            }
            catch (Exception ex)
            {
                Status = State.Fail;
                this.ErrorString = ex.Message;
                throw new DcmException(ErrorCode.GeneralException, ex);
            }
            finally
            {
                // Cleared on every exit path, including rethrown exceptions.
                this.IsRunnig = false;
            }
        }

        private DcmDimse CreateDimse(UInt16 messageID, UInt32 maxPduLen, DcmAcceptedPresentationContext context)
        {
            // The command itself is encoded in the default transfer syntax, independent of the
            // negotiated one.
            DcmCommand cmdReq = DcmCommand.CreateReqCommnad(DcmTransferSyntax.Default, messageID,
                                                                DcmCommand.eCommandField.CEchoRq, DcmUID.VerificationSOPClass,
                                                                DcmCommand.ePriority.Medium, false);
            cmdReq.WriteLog("CEchoClient CreateDimse");
            // C-ECHO carries no data set, so only the command bytes are sent, on the context and
            // transfer syntax the server accepted.
            return new DcmDimse(context.TransferSyntax, maxPduLen, context.ID, cmdReq.Bytes, null);
        }
    }
}
