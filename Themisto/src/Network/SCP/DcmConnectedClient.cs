/*
 * Serves one accepted TCP connection on a background task that reads PDUs until the peer closes,
 * releases or aborts. An association request is accepted and the SCU's user information is kept.
 * P-DATA fragments are reassembled separately for commands and data sets: a completed command
 * creates a new SCP through SCP.GetInstance, and a completed data set goes to that SCP.
 * Association errors raised while reading are answered with an A-ASSOCIATE-RJ or A-ABORT before
 * the socket closes. Status follows the association state throughout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;

using Themisto.Network.PDU;

using Themisto.Common;
using Themisto.IO;

namespace Themisto.Network.SCP
{
    /// <summary>
    /// 接続されたクライアントクラス
    /// </summary>
    public class DcmConnectedClient
    {
        private SCP.ISCPEventReceiver _IEventReceiver;

        private TcpClient tcp;

        private Task task;

        private SCP scp;

        private UserInformationItem _ScuUserInformation;

        /// <summary>
        /// Reads the task's Id, so it throws NullReferenceException until Run has started the task;
        /// GetInstance always starts it.
        /// </summary>
        public int ThreadID
        {
            get { return task.Id; }
        }

        public DcmStatus Status { get; private set; }

        /// <summary>
        /// 処理の結果
        /// </summary>
        protected DcmAssociateResult Result { get; private set; }

        /// <summary>
        /// Creates the client and starts its receive task before returning, so the caller gets an
        /// instance already awaiting an A-ASSOCIATE-RQ.
        /// </summary>
        public static DcmConnectedClient GetInstance(TcpClient tcp, SCP.ISCPEventReceiver eventReceiver)
        {
            DcmConnectedClient client = new DcmConnectedClient(tcp, eventReceiver);
            client.Run();
            return client;
        }

        internal DcmConnectedClient(TcpClient tcp, SCP.ISCPEventReceiver eventReceiver)
        {
            _IEventReceiver = eventReceiver;
            this.tcp = tcp;
            this.Status = DcmStatus.STA_IDLE;
        }

        #region Public Methods

        /// <summary>
        /// 通信を終了する
        /// </summary>
        public void Terminate()
        {
            // The abort is sent only while the socket is still connected. Any failure while
            // sending or closing is swallowed, so the wait below still runs.
            if (tcp.Connected)
            {
                try
                {
                    SendPDU(new AAbort(AAbort.eSource.Service_Provider, AAbort.eReason.Reason_Not_Specified));
                    tcp.Close();
                }
                catch (Exception)
                {
                }
            }

            if (task != null)
            {
                try
                {
                    // Blocks until the receive task has finished.
                    task.Wait();
                }
                catch (AggregateException)
                {
                    // the task ended with an error already logged
                }
            }
        }

        #endregion Public Methods

        #region Private Members

        /// <summary>
        /// Partial command and data PDV fragments live in separate dictionaries keyed by a byte, so
        /// a command and a data set can be assembled side by side. RcvBuffer.SetPdvFragment adds
        /// each fragment to the matching dictionary.
        /// </summary>
        private Dictionary<byte, RcvBuffer> _CmdRcvBuffer = new Dictionary<byte, RcvBuffer>();
        private Dictionary<byte, RcvBuffer> _DataRcvBuffer = new Dictionary<byte, RcvBuffer>();
        #endregion Private Members


        private void Run()
        {
            //AAssociateRQの待機をする
            this.Status = DcmStatus.STA_AWAITING_RCV_ASS_RQ;

            task = Task.Factory.StartNew(() =>
            {
                try
                {
                    // The loop ends when the socket is no longer connected, when GetPDU returns
                    // null (closed stream or IOException), or after a release.
                    while (this.tcp.Connected)
                    {
                        IPDU pdu = GetPDU();

                        if (pdu == null)
                            break;

                        #region Write Log

                        pdu.WriteLog(PduType.Server);
                        #endregion Write Log

                        //Association
                        if (pdu.ID == AAssociateRQ.TypeID)
                        {
                            // The response is sent before Status changes to established, so a
                            // failure while sending leaves the earlier state in place.
                            SendAssociateRes((AAssociateRQ)pdu);
                            this.Status = DcmStatus.STA_ASS_ESTABLISHED;
                        }
                        //切断
                        else if (pdu.ID == AReleaseRQ.TypeID)
                        {
                            // Status steps through awaiting-response and terminating around the
                            // A-RELEASE-RP. The loop then stops, and the finally block closes the
                            // socket and returns to idle.
                            this.Status = DcmStatus.STA_AWAITING_SND_ASS_RP;
                            SendReleaseRes();
                            this.Status = DcmStatus.STA_ASS_TERMINATING;
                            break;
                        }
                        else if (pdu.ID == AAbort.TypeID)
                        {
                            // scp exists only after at least one complete command has arrived.
                            // Closing the socket also ends the loop, because Connected becomes
                            // false.
                            if (scp != null)
                                scp.OnAbort();

                            tcp.Close();
                            this.Status = DcmStatus.STA_IDLE;
                        }
                        else if (pdu.ID == PDataTF.TypeID)
                        {
                            PDataTF pdt = (PDataTF)pdu;
                            foreach (var items in pdt.PdvItems)
                            {
                                foreach (PdvItem item in items.Value)
                                {
                                    var fragment = item.Fragment;
                                    RcvBuffer buffer = null;
                                    // Command and data fragments go to their own buffers, and a
                                    // buffer's bytes are used only once it reports IsLast.
                                    if (fragment.IsCommnad)
                                        buffer = RcvBuffer.SetPdvFragment(this._CmdRcvBuffer, item);
                                    else
                                        buffer = RcvBuffer.SetPdvFragment(this._DataRcvBuffer, item);

                                    if (buffer.IsLast)
                                    {
                                        // A complete command replaces scp with a new SCP built
                                        // from the stored SCU maximum PDU length, so an
                                        // A-ASSOCIATE-RQ must be handled before any command
                                        // arrives. A complete data set goes to the SCP made from
                                        // the latest command.
                                        if (fragment.IsCommnad)
                                            scp = SCP.GetInstance(tcp, _IEventReceiver, item.PreConID, _ScuUserInformation.MaximumPduLength, item.TransferSyntax, buffer.Bytes);
                                        else
                                            scp.OnReceiveDataObject(buffer.Bytes);
                                    }
                                }
                            }
                        }
                    }
                    this.Status = DcmStatus.STA_IDLE;
                }
                catch (DcmAssociationException association)
                {
                    if (tcp.Connected)
                    {
                        IPDU errorPDU = null;

                        // The exception's Type picks the reply: the A-ASSOCIATE-RJ type sends a
                        // rejection with its result, source and reason, and any other type sends
                        // an A-ABORT with its source and reason.
                        if (association.Type == AAssociateRJ.TypeID)
                            errorPDU = new AAssociateRJ(association.RejctResult, association.RejctSource, association.RejctReason);
                        else
                            errorPDU = new AAbort(association.AbortSource, association.AbortReason);

                        SendPDU(errorPDU);
                        tcp.Close();
                    }
                }
                catch (SocketException se)
                {
                    //NOTE; 切断処理が来たときは無視する。
                    if (se.SocketErrorCode != SocketError.Interrupted)
                        NetworkLogger.Logger.Error(se);
                }
                finally
                {
                    // the association has ended, whatever the way
                    tcp.Close();
                    this.Status = DcmStatus.STA_IDLE;
                }
            });
        }

        /// <summary>
        /// Association応答を返す
        /// </summary>
        /// <param name="req"></param>
        private void SendAssociateRes(AAssociateRQ req)
        {
            //Userinformation
            _ScuUserInformation = new UserInformationItem(req.UserInformation);

            // The response carries an empty user information item. The request's item is kept in
            // _ScuUserInformation, whose maximum PDU length is later passed to each SCP created.
            UserInformationItem res = new UserInformationItem { };

            //REQを元に応答メッセージを作る。
            AAssociateAC ac = new AAssociateAC(req.CalledAE, req.CallingAE, req, res);
            // Result pairs the request with the accept and is handed to every PDataTF parsed
            // afterwards in GetPDU.
            Result = new DcmAssociateResult(req, ac);

            //PDUを送信する。
            ac.WriteLog(PduType.Server);
            SendPDU(ac);
        }

        private void SendReleaseRes()
        {
            AReleaseRP rp = new AReleaseRP();

            rp.WriteLog(PduType.Server);
            SendPDU(rp);
        }

        /// <summary>
        /// Writes the whole encoded PDU and flushes it; stream exceptions reach the caller.
        /// </summary>
        private void SendPDU(IPDU pdu)
        {
            byte[] bytes = pdu.Bytes;
            var stream = tcp.GetStream();
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        /// <summary>
        /// Reads one PDU: a type byte, one reserved byte, a length field read with PduItem's byte
        /// order and size, then exactly that many body bytes, which are parsed by type. Null means
        /// the stream ended or raised an IOException. Other failures become a
        /// DcmAssociationException asking for an A-ABORT.
        /// </summary>
        private IPDU GetPDU()
        {
            NetworkStream stream = null;

            try
            {
                IPDU res = null;

                stream = tcp.GetStream();

                //1byte目はPDUのタイプ
                int first = stream.ReadByte();

                //受信データがない時は切断されたと判断して終了
                if (first < 0)
                {
                    stream.Close();
                    return null;
                }

                byte pdu_type = (byte)first;

                // Types rejected by PduItem.IsPduItem end the association with an unrecognized-PDU
                // abort before the body is read.
                if (!PduItem.IsPduItem(pdu_type))
                    throw new DcmAssociationException(ErrorCode.UnrecognizedPduType, AAbort.eSource.Service_Provider, AAbort.eReason.Unrecognized_PDU, null);

                //2byte目は予備、次の4バイトからPDU長がかかれている。
                Common.SkipBytes(stream, 1);
                int buffer_length = DcmStream.GetInteger(stream, PduItem.PDU_ENDIAN, PduItem.BUFFER_LENGTH_SIZE);
                // A negative length is rejected with an unspecified-reason abort.
                if (buffer_length < 0)
                    throw new DcmAssociationException(ErrorCode.ReasonNotSpecified, AAbort.eSource.Service_Provider, AAbort.eReason.Reason_Not_Specified, null);

                byte[] bytes;

                //NOTE: 複数に分割して送られてくることがあるので、PDU長に達するまで、
                // Readをループさせる必要があります。
                // 実際に受信した分だけバッファを確保します。

                int offset = 0;
                int len = 0;

                using (MemoryStream received = new MemoryStream())
                {
                    // Chunks hold at most 64 KiB, so a 200000-byte PDU takes at least four reads
                    // of up to 65536 bytes, and short reads simply loop. A length of 0 makes the
                    // first Read ask for 0 bytes and get 0, which is handled as a closed stream.
                    byte[] chunk = new byte[Math.Min(buffer_length, 65536)];

                    do
                    {
                        //ストリームから読み込む
                        len = stream.Read(chunk, 0, Math.Min(chunk.Length, buffer_length - offset));

                        //受信データがない時は切断されたと判断して終了
                        if (len == 0)
                        {
                            stream.Close();
                            return null;
                        }
                        received.Write(chunk, 0, len);
                        offset += len;
                    } while (offset != buffer_length);

                    bytes = received.ToArray();
                }

                using (MemoryStream ms = new MemoryStream(bytes))
                {
                    // Only association request, release request, abort and data-transfer PDUs are
                    // parsed; any other type accepted by IsPduItem leaves res null.
                    if (pdu_type == AAssociateRQ.TypeID)
                        res = new AAssociateRQ(ms);
                    else if (pdu_type == AReleaseRQ.TypeID)
                        res = new AReleaseRQ();
                    else if (pdu_type == AAbort.TypeID)
                        res = new AAbort(ms);
                    else if (pdu_type == PDataTF.TypeID)
                        res = new PDataTF(ms, Result);
                }

                //pdu_typeが不明のとき
                if (res == null)
                    throw new DcmAssociationException(ErrorCode.UnrecognizedPduType, AAbort.eSource.Service_Provider, AAbort.eReason.Unrecognized_PDU, null);

                return res;
            }
            catch (DcmAssociationException dae)
            {
                // Rethrown unchanged so the receive loop can answer with the rejection or abort
                // the exception describes.
                throw dae;
            }
            catch (IOException)
            {
                //streamが切られたとき
                return null;
            }
            catch (Exception ex)
            {
                NetworkLogger.Logger.Error(ex);
                throw new DcmAssociationException(ErrorCode.ReasonNotSpecified, AAbort.eSource.Service_Provider, AAbort.eReason.Reason_Not_Specified, null);
            }
        }
    }
}
