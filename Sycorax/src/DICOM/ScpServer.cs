/*
 * Wraps a Themisto DcmServer that receives DICOM files and routes each file through an inner
 * receiver to handlers. The constructor registers an optional default handler and status callback.
 * Callers then Start on a port and later Stop, and AddHandler and RemoveHandler manage the primary
 * handlers.
 */
using System;
using Themisto.IO;
using Themisto.Network.SCP;

namespace Sycorax.DICOM
{
    public class ScpServer
    {
        public class SCPEventHander : SCP.ISCPEventReceiver
        {
            public delegate void DcmFileReceiveHandle(string originatorAE, UInt16? originatorMsgID, DcmFile file);
            public event DcmFileReceiveHandle DcmFileReceiveHandler;
            public event DcmFileReceiveHandle DefaulteReceiveHandler;

            /// <summary>
            /// Primary handlers take precedence: if any was added through AddHandler, the default
            /// handler is not called, and once all are removed, files fall back to the default.
            /// </summary>
            public void OnFileReceive(string originatorAE, UInt16? originatorMsgID, DcmFile file)
            {
                if (this.DcmFileReceiveHandler != null)
                {
                    DcmFileReceiveHandler(originatorAE, originatorMsgID, file);
                }
                else if (this.DefaulteReceiveHandler != null)
                {
                    DefaulteReceiveHandler(originatorAE, originatorMsgID, file);
                }
            }
        }

        private SCPEventHander ScpEventHandler = new SCPEventHander();
        private DcmServer dcmServer;

        public DcmServer.ServerState Status
        {
            get { return this.dcmServer.Status; }
        }

        /// <summary>
        /// Both arguments may be null, and the default handler is attached before the server is
        /// built around the receiver.
        /// </summary>
        public ScpServer(SCPEventHander.DcmFileReceiveHandle defaultHandler, DcmServer.ServerStatusChangeHandler StatusChangeHandler)
        {
            if (defaultHandler != null) this.ScpEventHandler.DefaulteReceiveHandler += defaultHandler;
            this.dcmServer = new DcmServer(ScpEventHandler);
            if (StatusChangeHandler != null) this.dcmServer.ServerStatusChangeHandle += StatusChangeHandler;
        }

        public void Start(int port)
        {
            this.dcmServer.Start(port, null);
        }

        public void Stop()
        {
            this.dcmServer.Stop();
        }

        public void AddHandler(SCPEventHander.DcmFileReceiveHandle handler)
        {
            this.ScpEventHandler.DcmFileReceiveHandler += handler;
        }

        public void RemoveHandler(SCPEventHander.DcmFileReceiveHandle handler)
        {
            this.ScpEventHandler.DcmFileReceiveHandler -= handler;
        }
    }
}
