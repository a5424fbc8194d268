/*
 * Base for the service providers on one association. GetInstance parses a received command set
 * with the negotiated transfer syntax. It returns a C-ECHO or C-STORE provider by command field,
 * and throws an association exception for any other field. Subclasses get the dataset through
 * OnReceiveDataObject and answer with Send. Send writes each PDV fragment of a DIMSE as its own
 * P-DATA-TF PDU on the TCP stream, flushing after each one.
 */
using System.IO;
using System.Net.Sockets;

using Themisto.Common;
using Themisto.IO;
using Themisto.Data;
using Themisto.Network.PDU;

namespace Themisto.Network.SCP
{
    public abstract class SCP
    {
        public interface ISCPEventReceiver
        {
            /// <summary>
            /// Called by CStoreProvider after a received dataset has been parsed into a DcmFile.
            /// </summary>
            void OnFileReceive(string originatorAE, ushort? originatorMsgID, DcmFile file);
        }

        #region Members
        TcpClient _tcp;
        DcmCommand _command;
        /// <summary>
        /// May be null. CStoreProvider checks it before calling, and CEchoProvider is not given
        /// one.
        /// </summary>
        protected ISCPEventReceiver _IEventReceiver;
        byte _precID;
        uint _scuMaxPduLen;
        #endregion Members

        #region Properties
        protected DcmCommand Command
        {
            get { return _command; }
        }
        protected byte PrecID
        {
            get { return _precID; }
            private set { _precID = value; }
        }
        protected uint ScuMaxPduLen
        {
            get { return _scuMaxPduLen; }
            private set { _scuMaxPduLen = value; }
        }
        #endregion Properties

        #region Constructor
        public static SCP GetInstance(TcpClient tcp, ISCPEventReceiver eventReceiver, byte precID, uint scuMaxPduLen, DcmTransferSyntax syntax, byte[] buffer)
        {
            SCP provider = null;
            DcmCommand command = null;
            using (MemoryStream ms = new MemoryStream(buffer))
            {
                // Exceptions from parsing the command propagate to the caller, since nothing here
                // catches them.
                command = new DcmCommand(syntax, ms);
            }

            switch (command.CommandField)
            {
                case DcmCommand.eCommandField.CEchoRq:
                    command.WriteLog("SCP GetInstance -- C-ECHO SCP");
                    provider = new CEchoProvider(tcp, precID, scuMaxPduLen, command);
                    break;
                case DcmCommand.eCommandField.CStoreRq:
                    command.WriteLog("SCP GetInstance -- C-STORE SCP");
                    provider = new CStoreProvider(tcp, eventReceiver, precID, scuMaxPduLen, command, syntax);
                    break;
                default:
                    // Aborts with source Service_Provider and reason Unrecognized_PDU_Parameter.
                    throw new DcmAssociationException(ErrorCode.UnsupportedCommandField, AAbort.eSource.Service_Provider, AAbort.eReason.Unrecognized_PDU_Parameter, null);
            }

            return provider;
        }

        public SCP(TcpClient tcp, ISCPEventReceiver eventReceiver, byte precID, uint scuMaxPduLen, DcmCommand command)
        {
            _IEventReceiver = eventReceiver;

            _command = command;
            _tcp = tcp;
            _precID = precID;
            ScuMaxPduLen = scuMaxPduLen;
        }
        #endregion Constructor

        #region Public
        /// <summary>
        /// Returns true on success. Any write error propagates, because nothing is caught.
        /// </summary>
        protected bool Send(DcmDimse dimse)
        {
            foreach(PdvFragment fragment in dimse)
            {
                var pdv = new PdvItem(dimse.TransferSyntax, dimse.PrecID, fragment);
                var pdu = new PDataTF(pdv);
                SendPDU(pdu);
            }
            
            return true;
        }

        private void SendPDU(IPDU pdu)
        {
            byte[] buffer = pdu.Bytes;
            // The stream is fetched from the TcpClient on each call and not disposed, so the
            // connection stays open after sending.
            Stream netstream = _tcp.GetStream();
            netstream.Write(buffer, 0, buffer.Length);
            netstream.Flush();
        }

        public abstract void OnReceiveDataObject(byte[] buffer);

        public abstract void OnAbort();
        #endregion Public
    }
}
