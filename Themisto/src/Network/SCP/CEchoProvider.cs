/*
 * Answers a C-ECHO verification request. The constructor immediately builds a C-ECHO response from
 * the received command and sends it through the base SCP. No dataset is ever exchanged, so the
 * abort and data-object callbacks do nothing. Failures surface from the constructor as a
 * DcmException.
 */
using System;

namespace Themisto.Network.SCP
{
    public class CEchoProvider : SCP
    {
        public CEchoProvider(System.Net.Sockets.TcpClient tcp, byte precID, uint scuMaxPduLen, DcmCommand cmd)
            : base(tcp, null, precID, scuMaxPduLen, cmd)
        {
            // DcmException passes through unchanged; any other exception is wrapped under
            // ErrorCode.GeneralException, so callers only need to catch DcmException.
            try
            {
                DcmDimse dimse = CreateDimse(Command, ScuMaxPduLen, precID);
                Send(dimse);
            }
            catch (Themisto.Common.DcmException er)
            {
                throw er;
            }
            catch (System.Exception er)
            {
                throw new Themisto.Common.DcmException(Themisto.Common.ErrorCode.GeneralException, er);
            }
        }

        public override void OnAbort()
        {
        }

        public override void OnReceiveDataObject(byte[] buffer)
        {
        }


        #region PRIVATE
        DcmDimse CreateDimse(DcmCommand rcvCommand, uint maxPduLen, byte precID)
        {
            DcmCommand cmd                  = new DcmCommand(rcvCommand.TransferSyntax);
            cmd.AffectedSOPClassUID         = rcvCommand.AffectedSOPClassUID;
            cmd.CommandField                = DcmCommand.eCommandField.CEchoRs;
            // Echoing the request's message ID lets the requester match this response to its
            // C-ECHO request.
            cmd.ResMessageID                = rcvCommand.ReqMessageID;
            // Marks that no dataset follows, which agrees with the null data handed to DcmDimse
            // below.
            cmd.DatasetType                 = DcmCommand.DCM_NULL;
            cmd.Priority                    = DcmCommand.ePriority.High;
            // The response always reports success; nothing in the request is checked first.
            cmd.Status                      = DcmCommand.GetStatusValue(DcmCommand.eState.Success);
            cmd.WriteLog("CEchoProvider CreateDimse");

            // Reuses the request's transfer syntax and the same presentation context ID, and
            // limits PDUs to the size the requester declared.
            return new DcmDimse(rcvCommand.TransferSyntax, maxPduLen, precID, cmd.Bytes, null);
        }
        #endregion
    }
}
