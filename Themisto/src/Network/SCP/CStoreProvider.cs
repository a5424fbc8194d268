/*
 * Handles one C-STORE request. The constructor reads the optional move originator AE title and
 * message ID from the command, and keeps the affected SOP class and instance UIDs.
 * OnReceiveDataObject parses the received dataset into a DcmFile whose meta info is built from
 * those UIDs, the negotiated transfer syntax and the Implementation values. It passes the file to
 * the event receiver, then sends a C-STORE response whose status is Failure if parsing or the
 * callback threw, and Success otherwise. Errors while sending the response are logged and not
 * rethrown.
 */
using System;
using System.Text;
using System.IO;
using System.Net.Sockets;

using Themisto.Common;
using Themisto.IO;
using Themisto.Data;

namespace Themisto.Network.SCP
{
    public class CStoreProvider:SCP
    {
        public string OriginatorAE { get; private set; }
        public ushort? OriginatorMessageID { get; private set; }
        string strSOPClassUID;
        string strSOPInstanceUID;
        DcmTransferSyntax dataTransferSyntax;

        public CStoreProvider(TcpClient tcp, ISCPEventReceiver eventReceiver, byte precID, uint maxPduLen, DcmCommand cmd, DcmTransferSyntax transferSyntax):base(tcp, eventReceiver, precID, maxPduLen, cmd)
        {
            dataTransferSyntax = transferSyntax;

            DataElement element = null;
            // Command tags (0000,1030) and (0000,1031) are the move originator AE title and
            // message ID. When they are absent, the properties stay null.
            element = cmd[0x0000, 0x1030];
            if (element != null)
            {
                OriginatorAE = element.GetString();
            }

            element = cmd[0x0000, 0x1031];
            if (element != null)
            {
                OriginatorMessageID = element.GetUShort();
            }
            
            strSOPClassUID = cmd.AffectedSOPClassUID;
            strSOPInstanceUID = cmd.AffectedSOPInstanceUID;
        }


        #region Public
        public override void OnAbort()
        {
        }

        public override void OnReceiveDataObject(byte[] buffer)
        {
            // Stays Success unless something below throws, including the receiver's callback.
            DcmCommand.eState state = DcmCommand.eState.Success;
            try
            {
                using(MemoryStream stream = new MemoryStream(buffer))
                {
                    DcmDictionary.Instance();
                    var meta = new FileMetaInfo(dataTransferSyntax, strSOPClassUID, strSOPInstanceUID, Implementation.ClassUID, Implementation.Version);
                    var file = new DcmFile(meta);

                    // The meta info is built from the command, not read from the stream, because
                    // the received buffer holds only the dataset.
                    file.Load(stream);
                    NetworkLogger.Logger.Info(string.Format("Receive Dicom file SOPInstanceUID:{0}", file.SOPInstanceUID));

                    if (_IEventReceiver != null)
                    {
                        _IEventReceiver.OnFileReceive(OriginatorAE, OriginatorMessageID, file);
                    }

                    file = null;
                }
            }
            catch (DcmException e)
            {
                NetworkLogger.Logger.Error(e);
                state = DcmCommand.eState.Failure;
            }
            catch (Exception e)
            {
                NetworkLogger.Logger.Error(e);
                state = DcmCommand.eState.Failure;
            }

            // The response is attempted even after a failure, so the sender still gets a status.
            try
            {
                var dimse = CreateDimse(Command, strSOPInstanceUID, ScuMaxPduLen, PrecID, DcmCommand.GetStatusValue(state));
                Send(dimse);
            }
            catch(DcmException e)
            {
                NetworkLogger.Logger.Error(e);
            }
            catch(Exception e)
            {
                NetworkLogger.Logger.Error(e);
            }
        }
        #endregion Public

        #region Private
        /// <summary>
        /// The response echoes the request's message ID as ResMessageID so the requester can match
        /// it. DatasetType is DCM_NULL and no data bytes are passed, so the response is a command
        /// only.
        /// </summary>
        private DcmDimse CreateDimse(DcmCommand rcvCommand, string sopInstanceUID,uint maxPduLen, byte precID, ushort status)
        {
            var cmd = new DcmCommand(rcvCommand.TransferSyntax);
            cmd.AffectedSOPClassUID = rcvCommand.AffectedSOPClassUID;
            cmd.CommandField = DcmCommand.eCommandField.CStoreRs;
            cmd.ResMessageID = rcvCommand.ReqMessageID;
            cmd.DatasetType = DcmCommand.DCM_NULL;
            cmd.AffectedSOPInstanceUID = sopInstanceUID;
            cmd.Status = status;
            cmd.WriteLog("CStoreProvider CreateDimse");

            return new DcmDimse(rcvCommand.TransferSyntax, maxPduLen, precID, cmd.Bytes, null);
        }
        #endregion Private
    }
}
