/*
 * Client side of a DICOM upper-layer association over IDcmSocket. Connect sends the
 * A-ASSOCIATE-RQ, reads one reply and, on success, starts a background task that reads PDUs until
 * the socket closes and dispatches them through OnReceivePDU. Incoming P-DATA-TF fragments are
 * collected per presentation context in separate command and data buffers, and DimeseRcvHandle
 * fires with the reassembled bytes on each last fragment. Send and Cancel transmit only while
 * Status is STA_ASS_ESTABLISHED, and Close or Dispose release the association and wait for the
 * receive task. Status is written by the caller's thread and the receive task alike.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using Themisto.Common;
using Themisto.Data;
using Themisto.IO;
using Themisto.Network.PDU;

namespace Themisto.Network 
{
    public class DcmClient : IDisposable
    {
        #region Public Member Variables

        /// <summary>
        /// Protocol version written into every A-ASSOCIATE-RQ and required of incoming ones by
        /// AAssociateRQ's stream constructor.
        /// </summary>
        public static ushort Version = 0x0001;
        /// <summary>
        /// Fixed byte width of the called and calling AE title fields in the association request.
        /// </summary>
        public static ushort AELength = 16;
        /// <summary>
        /// Count of reserved bytes between the AE titles and the first variable item of the
        /// association request.
        /// </summary>
        public static ushort ReservedBeforeContextLen = 32;

        #endregion

        #region Delegates for Events
        public delegate void DimeseRcvHandler(PdvFragment.HeaderControlTyte type, byte precID, byte[] buffer);
        public delegate void AbortHandler(AAbort.eSource source, AAbort.eReason reason);
        #endregion

        #region Receive Buffers

        /// <summary>
        /// Reassembly buffers keyed by presentation context ID; commands and data sets are kept
        /// apart so fragments of a command and a data set on the same context do not mix.
        /// </summary>
        private Dictionary<byte,RcvBuffer> cmdRcvBuffer = new Dictionary<byte, RcvBuffer>();
        private Dictionary<byte, RcvBuffer> dataRcvBuffer = new Dictionary<byte, RcvBuffer>();

        #endregion

        #region Properties and Events

        public DcmStatus Status { get; private set; }
        public DcmAssociateResult Result { get; private set; }

        public event DimeseRcvHandler DimeseRcvHandle;

        public event AbortHandler AbortHandle;

        #endregion

        #region Private Member variables

        private IDcmSocket socket;
        private System.Threading.Tasks.Task rcvTask;
        private AAssociateRQ Request;

        #endregion

        #region Constructors

        public DcmClient(string server, int port, AAssociateRQ request)
        {
            Status = DcmStatus.STA_IDLE;

            socket = new DcmSocket(server, port);
            Request = request;
           
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns a result instead of throwing: any exception, including the one raised for a null
        /// first reply, closes the client and is wrapped in the returned DcmAssociateResult.
        /// </summary>
        public DcmAssociateResult Connect()
        {
            try
            {
                NetworkLogger.Logger.Info("Association Start => host:{0}, port:{1}", socket.Host, socket.Port);

                #region Send A-Associate-RQ

                Status = DcmStatus.STA_AWAITING_SND_ASS_RQ;
                Request.WriteLog(PduType.Client);
                socket.Connect();
                SendPDU(Request);

                #endregion

                #region Receive A-Associate-AC or AU

                Status = DcmStatus.STA_AWAITING_RCV_ASS_RP;
                var rcv = GetPDU();

                if (rcv == null)
                {
                    throw new DcmException(ErrorCode.AssociationError, "Wating A-Associate-RQ error");
                }
                else if (rcv.ID == AAssociateAC.TypeID)
                {
                    // GetPDU passes Result to the P-DATA-TF parser, so Result must be set here
                    // before the receive task starts.
                    Result = new DcmAssociateResult(Request, rcv as AAssociateAC);
                    Status = DcmStatus.STA_ASS_ESTABLISHED;
                }
                else if (rcv.ID == AAssociateRJ.TypeID)
                {
                    Result = new DcmAssociateResult(rcv as AAssociateRJ);
                    Status = DcmStatus.STA_IDLE;
                }
                else if (rcv.ID == AAbort.TypeID)
                {
                    AAbort abort = rcv as AAbort;
                    Result = new DcmAssociateResult(new DcmAssociationException(ErrorCode.AssociationError, abort.Source, abort.Reason));
                    if (AbortHandle != null)
                        AbortHandle(abort.Source, abort.Reason);
                    Status = DcmStatus.STA_IDLE;
                }

                rcv.WriteLog(PduType.Client);

                #endregion

                #region Start recieve task

                // The receive task exists only for an accepted association; Connect returns at
                // once without waiting for it.
                if (Result.Status == DcmAssociateResult.eState.Success)
                {

                    rcvTask = System.Threading.Tasks.Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            while (socket.Connected)
                            {
                                // Null means the stream ended mid-read or carried a type GetPDU
                                // does not build; either ends the loop.
                                var pdu = GetPDU();
                                if (pdu == null)
                                {
                                    break;
                                }
                               
                                OnReceivePDU(pdu);
                            }
                        }
                        catch (DcmException ex)
                        {
                            // GetPDU wraps every failure in DcmException, so read errors land here
                            // and the socket is closed.
                            NetworkLogger.Logger.Error(ex);
                            socket.Close();
                        }

                        // the connection ended without A-RELEASE or A-ABORT : A-P-ABORT
                        if (Status == DcmStatus.STA_ASS_ESTABLISHED && AbortHandle != null)
                            AbortHandle(AAbort.eSource.Service_Provider, AAbort.eReason.Reason_Not_Specified);
                        // Reached after a normal loop exit or a logged DcmException, leaving the
                        // client idle either way.
                        Status = DcmStatus.STA_IDLE;
                    });
                }

                #endregion

                return Result;

            }
            catch (DcmException dex)
            {
                this.Close();
                this.Result = new DcmAssociateResult(dex);

                NetworkLogger.Logger.Error(dex);

                return Result;
            }
            catch (Exception ex)
            {
                this.Close();
                this.Result = new DcmAssociateResult(ex);

                NetworkLogger.Logger.Error(ex);

                return Result;
            }
        }

        public void Close()
        {
            // The lock keeps two Close calls from both sending a release; the prior state is
            // captured first because Status is overwritten with terminating right away.
            lock (this)
            {
                bool established = Status == DcmStatus.STA_ASS_ESTABLISHED;
                Status = DcmStatus.STA_ASS_TERMINATING;

                // With no live connection there is nothing to release; the handlers are dropped so
                // no further callbacks reach subscribers.
                if (socket == null || !socket.Connected)
                {
                    this.Status = DcmStatus.STA_IDLE;

                    this.DimeseRcvHandle = null;
                    this.AbortHandle = null;

                    return;
                }


                try
                {
                    #region Send A-Release-RQ
                    if (established)
                    {
                        IPDU pdu = new AReleaseRQ();
                        pdu.WriteLog(PduType.Client);
                        SendPDU(pdu);
                        this.Status = DcmStatus.STA_AWAITING_RCV_REL_RP;

                        // The receive task ends when it reads the A-RELEASE-RP and OnReceivePDU
                        // closes the socket. Waiting from inside that task would wait on itself
                        // forever, hence the CurrentId check, which also covers Close being called
                        // from an event handler running on the receive task.
                        if (this.rcvTask != null && System.Threading.Tasks.Task.CurrentId != this.rcvTask.Id)
                        {
                            this.rcvTask.Wait();                            
                        }
                    }
                    socket.Close();

                    this.DimeseRcvHandle = null;
                    this.Status = DcmStatus.STA_IDLE;
                    #endregion
                }
                catch (DcmException dex)
                {
                    NetworkLogger.Logger.Error(dex);
                    throw dex;
                }
                catch (Exception ex)
                {
                    NetworkLogger.Logger.Error(ex);
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Sends a C-CANCEL-RQ whose responded-to message ID names the operation being cancelled;
        /// the command has no data set and is handed to DcmDimse with pduLen and precID. Returns
        /// false without sending when no association is established.
        /// </summary>
        public bool Cancel(ushort msgID, uint pduLen, byte precID)
        {
            NetworkLogger.Logger.Info("Process Canceled");
            DcmCommand command = new DcmCommand(DcmTransferSyntax.Default);
            command.CommandField = DcmCommand.eCommandField.CCancelRq;
            command.ResMessageID = msgID;
            command.DatasetType = DcmCommand.DCM_NULL;
            command.WriteLog("DcmClient Cancel");
            return this.Send(new DcmDimse(DcmTransferSyntax.Default, pduLen, precID, command.Bytes, null));
        }

        #endregion

        #region IDisposable Member

        public void Dispose()
        {
            this.Close();
        }

        #endregion

        #region Public Send Methods

        /// <summary>
        /// Each fragment the DcmDimse yields becomes its own P-DATA-TF PDU carrying one PDV item
        /// tagged with the message's presentation context ID; fragments go out in enumeration order
        /// on the caller's thread.
        /// </summary>
        public bool Send(DcmDimse dimse)
        {
            if (this.Status != DcmStatus.STA_ASS_ESTABLISHED)
            {
                return false;
            }

            foreach (PdvFragment frag in dimse)
            {
                PdvItem pdvItem = new PdvItem(dimse.TransferSyntax, dimse.PrecID, frag);
                PDataTF pdu = new PDataTF(pdvItem);
                this.SendPDU(pdu);
            }

            return true;
        }

        #endregion

        #region Private Methods

        private void OnReceivePDU(IPDU pdu)
        {
            if (pdu == null)
                return;

            pdu.WriteLog(PduType.Client);

            //Receive A-Release-RP
            if (pdu.ID == AReleaseRP.TypeID)
            {
                // Marking terminating before closing keeps the receive task from reporting an
                // abort once the loop sees the closed socket; Close is waiting on that loop to
                // end.
                this.Status = DcmStatus.STA_ASS_TERMINATING;
                socket.Close();

                return;
            }

            if (pdu.ID == AAbort.TypeID)
            {
                AAbort abort = pdu as AAbort;
                // Status changes before the callback, so the end-of-loop check in the receive task
                // does not raise a second, provider-side abort for the same connection.
                this.Status = DcmStatus.STA_ASS_TERMINATING;
                socket.Close();
                if (AbortHandle != null)
                    AbortHandle(abort.Source, abort.Reason);

                return;
            }

            //Receive P-Data-TF
            if (pdu.ID == PDataTF.TypeID)
            {
                PDataTF P_Data_TF = pdu as PDataTF;

                // PDV items arrive grouped by presentation context ID; each fragment is appended
                // to its context's command or data buffer, and DimeseRcvHandle receives the whole
                // buffer only when SetPdvFragment reports the last fragment.
                foreach (KeyValuePair<byte, List<PdvItem>> kvp in P_Data_TF.PdvItems)
                {
                    foreach (PdvItem pdvItem in kvp.Value)
                    {
                        PdvFragment frag = pdvItem.Fragment;
                        
                        RcvBuffer buf = null;
                        if (frag.IsCommnad)
                        {
                            buf = RcvBuffer.SetPdvFragment(cmdRcvBuffer, pdvItem);
                        }
                        else
                        {
                            buf = RcvBuffer.SetPdvFragment(dataRcvBuffer, pdvItem);
                        }

                        PdvFragment.HeaderControlTyte type = frag.IsCommnad ? PdvFragment.HeaderControlTyte.Cmd : PdvFragment.HeaderControlTyte.Data;
                        if (buf.IsLast && DimeseRcvHandle != null)
                            DimeseRcvHandle(type, pdvItem.PreConID, buf.Bytes);
                    }
                }
            }
        }

        private void SendPDU(IPDU pdu)
        {
            byte[] pduBuffer = pdu.Bytes;

            Stream output = socket.GetStream();
            output.Write(pduBuffer, 0, pduBuffer.Length);
            output.Flush();
            output.Close();
        }

        /// <summary>
        /// Reads one PDU: a type byte, one reserved byte, a length in PduItem.PDU_ENDIAN order,
        /// then exactly that many body bytes, which are decoded by type. Returns null at end of
        /// stream or on a short body.
        /// </summary>
        private IPDU GetPDU()
        {
            NetworkStream input = null;
            try
            {
                IPDU pdu = null;

                input = socket.GetStream();

                if (input == null)
                {
                    return null;
                }

                //get pdu type
                int first = input.ReadByte();
                if (first < 0)
                {
                    return null;
                }
                byte pduType = (byte)first;

                if (!PduItem.IsPduItem(pduType))
                {
                    throw new DcmAssociationException(ErrorCode.UnrecognizedPduType,
                                                      AAbort.eSource.Service_Provider,
                                                      AAbort.eReason.Unrecognized_PDU,
                                                      null);
                }


                //Skip 1 bytes
                Common.SkipBytes(input, 1);

                int length = DcmStream.GetInteger(input, PduItem.PDU_ENDIAN, PduItem.BUFFER_LENGTH_SIZE);

                if (length < 0)
                {
                    throw new DcmAssociationException(ErrorCode.ReasonNotSpecified,
                                                      AAbort.eSource.Service_Provider,
                                                      AAbort.eReason.Invalid_PDU_Parameter_Value,
                                                      null);
                }

                byte[] bufferPdu;

                using (MemoryStream received = new MemoryStream())
                {
                    // The body is read in chunks of at most 65536 bytes: a 100000-byte PDU takes a
                    // read of up to 65536 and then one of up to 34464, repeating until exactly
                    // length bytes are in, because Read may return fewer bytes than asked.
                    byte[] chunk = new byte[Math.Min(length, 65536)];

                    int bufferReadCount = 0;
                    int readCount = 0;
                    do
                    {
                        readCount = input.Read(chunk, 0, Math.Min(chunk.Length, length - bufferReadCount));

                        // A zero read means the peer closed before the body was complete; a length
                        // of 0 also lands here on the first pass, because the read asks for zero
                        // bytes.
                        if (readCount == 0)
                        {
                            return null;
                        }

                        received.Write(chunk, 0, readCount);
                        bufferReadCount += readCount;
                    } while (bufferReadCount != length);

                    bufferPdu = received.ToArray();
                }

                using (MemoryStream ms = new MemoryStream(bufferPdu))
                {
                    // A-ASSOCIATE-AC is decoded against the request's presentation contexts and
                    // P-DATA-TF against Result; any other type that passed IsPduItem leaves pdu
                    // null.
                    if (pduType == AAssociateAC.TypeID)
                    {
                        pdu = new AAssociateAC(ms, Request.PresentationContexts);

                    }
                    else if (pduType == AAssociateRJ.TypeID)
                    {
                        pdu = new AAssociateRJ(ms);
                    }
                    else if (pduType == AReleaseRP.TypeID)
                    {
                        pdu = new AReleaseRP(ms);
                    }
                    else if (pduType == AAbort.TypeID)
                    {
                        pdu = new AAbort(ms);
                    }
                    else if (pduType == PDataTF.TypeID)
                    {
                        pdu = new PDataTF(ms, this.Result);
                    }
                }

                return pdu;
            }
            catch (DcmException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw new DcmException(ErrorCode.GeneralException, ex);
            }
            finally
            {
                if (input != null)
                {
                    input.Close();
                }
            }
        }


        #endregion
    }
}
