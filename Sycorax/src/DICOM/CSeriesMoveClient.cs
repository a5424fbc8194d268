/*
 * Downloads series by issuing one C-MOVE per criterion in turn. Files the archive sends back
 * arrive through a handler registered on the shared SCP server and collect in rcvList. After each
 * successful move the collected files go to the receiver, and the list is cleared before the next
 * move so each batch holds only that move's files. Progress goes to MoveResponseChangeHandle once
 * when each move starts and again on every response the SCU reports. Cancel sets a flag and
 * cancels the running SCU, and every exit path removes the receive handler.
 */
using System.Collections.Generic;
using System.Timers;
using System.Linq;
using Sycorax.Threads;
using System;
using Themisto.Network.SCU;
using Themisto.Network.SCU.Criteria;
using Themisto.IO;
using Themisto.Network.PDU;
using Themisto.Network.SCP;
using Themisto.Network;
using System.Threading;

namespace Sycorax.DICOM
{
    public class CSeriesMoveClient : Sycorax.Threads.Runable
    {
        private Themisto.Network.SCU.CMoveClient.MoveResponseChangeHandler responseChangeHandle;

        private ushort _messageID;
        private Sycorax.Model.NetworkSettingManager.ServerInfo server;
        private string callingAE;
        private ICriteria[] criterias;
        /// <summary>
        /// Cancel sets this flag. Exec clears it when it starts and checks it before each move and
        /// after each move returns.
        /// </summary>
        bool bCancel = false;

        /// <summary>
        /// Holds the one-based index of the move in progress, which is reported with each progress
        /// update.
        /// </summary>
        int seriesPos = 0;

        public delegate void ResponseChangeHandler(SeriesDownloadResult result);
        public ResponseChangeHandler MoveResponseChangeHandle;

        private ScpServer scp;
        private IDcmReceiver receiver;

        public class SeriesDownloadResult
        {
            public Themisto.Network.SCU.CMoveClient.MoveResult? Response { get; set; }
            public int TotalSeriesCount { get; set; }
            public int CompleateSeriesCount { get; set; }

            public SeriesDownloadResult(int totalSeriesCount, int compleateSeriesCount, Themisto.Network.SCU.CMoveClient.MoveResult? result)
            {
                this.TotalSeriesCount = totalSeriesCount;
                this.CompleateSeriesCount = compleateSeriesCount;
                this.Response = result;
            }
        }

        public string CallingAETitle
        {
            get
            {
                return this.callingAE;
            }
        }
        public string CalledAETitle
        {
            get
            {
                return this.server.AETitle;
            }
        }
        public string Host
        {
            get
            {
                return this.server.Host;
            }
        }
        public int Port
        {
            get
            {
                return this.server.Port;
            }
        }

        private Themisto.Network.SCU.CMoveClient scu;

        public string ErrorString { get; private set; }
        List<DcmFile> rcvList = new List<DcmFile>();


        CancellationTokenSource cancelToken = new CancellationTokenSource();

        public CSeriesMoveClient(IDcmReceiver receiver, ScpServer server, ICriteria[] criterias, Sycorax.Model.NetworkSettingManager.ServerInfo pacs, string callingAE)
        {
            this.scp = server;
            // The title is padded with spaces to the AE length so it compares equal to padded
            // titles received from the network.
            this.callingAE = Themisto.Network.Common.GetPaddingString(callingAE, DcmClient.AELength, (byte)' ');
            this.server = pacs;
            this.criterias = criterias;
            this.receiver = receiver;
            this.responseChangeHandle = ScuMoveResponseChangeHandle;
            this.EnableCancel = true;
            this.StatusString = LocalResource.Resource.Downloading;
            this.Result = RunResult.None;
        }

        protected override System.Threading.CancellationTokenSource GetCancellationToken()
        {
            return this.cancelToken;
        }

        public override void Cancel()
        {
            this.bCancel = true;
            if (this.scu != null)
            {
                this.scu.Cancel();
            }
        }

        /// <summary>
        /// Result ends as the outcome of the last move, or as Canceled. A failed move does not stop
        /// the loop; it only sets ErrorString.
        /// </summary>
        protected override void Exec()
        {

            this.IsRunning = true;
            this.seriesPos = 0;
            this.bCancel = false;

            ScpServer.SCPEventHander.DcmFileReceiveHandle receiveDatasetHandle = OnReceiveDataset;
            scp.AddHandler(receiveDatasetHandle);

            foreach (var c in this.criterias)
            {
                if (this.bCancel)
                {
                    this.Result = RunResult.Canceled;
                    this.scp.RemoveHandler(receiveDatasetHandle);
                    this.IsRunning = false;
                    return;
                }
                this.StatusString = LocalResource.Resource.Downloading;

                // Reports the start of the move before any response arrives. With three criteria
                // the start reports read (3,1), (3,2) and (3,3). The handler is invoked here
                // without a null check, so it must be assigned before Exec runs.
                SeriesDownloadResult res = new SeriesDownloadResult(this.criterias.Count(), this.seriesPos = this.seriesPos + 1, null);
                MoveResponseChangeHandle(res);
                rcvList.Clear();
                this.scu = null;
                this.scu = new CMoveClient(this.Host, this.Port, this.CallingAETitle, this.CalledAETitle, c);
                // The handler is subscribed for each new client and unsubscribed after Run
                // returns.
                this.scu.MoveResponseChangeHandle += this.responseChangeHandle;
                this._messageID = this.scu.MessageID;

                NetworkLogger.Logger.Info("CSeriesMoveClient Run Start");
                // Files sent during the move arrive through OnReceiveDataset and are gathered in
                // rcvList.
                this.scu.Run(true);
                this.Result = this.scu.Status == SCU.State.Success ? RunResult.Success : RunResult.Fail;
                if (this.Result != RunResult.Success)
                {
                    ErrorString = this.scu.ErrorString;
                }
                NetworkLogger.Logger.Info(string.Format("CSeriesMoveClient Run Finish Error:[{0}]", ErrorString));

                this.scu.MoveResponseChangeHandle -= this.responseChangeHandle;
                if (this.bCancel)
                {
                    this.Result = RunResult.Canceled;
                    this.IsRunning = false;
                    this.rcvList.Clear();
                    this.scp.RemoveHandler(receiveDatasetHandle);
                    NetworkLogger.Logger.Info("CSeriesMoveClient Canceled");
                    return;
                }
                // Only a successful move passes its files on. The partial files of a failed move
                // are discarded when the list is cleared for the next criterion.
                if (this.scu.Status == SCU.State.Success)
                {
                    this.StatusString = this.receiver.StatuString;
                    NetworkLogger.Logger.Info("CSeriesMoveClient start receiver.OnReceiveFiles");
                    this.receiver.OnReceiveFiles(rcvList);
                }
            }
            this.scu = null;
            this.rcvList.Clear();

            this.scp.RemoveHandler(receiveDatasetHandle);
            this.IsRunning = false;
        }

        void ScuMoveResponseChangeHandle(Themisto.Network.SCU.CMoveClient.MoveResult response)
        {
            if (this.MoveResponseChangeHandle != null)
            {
                // Tags each SCU response with the current one-based position. Unlike the start
                // report, this report is skipped when no handler is set.
                var result = new SeriesDownloadResult(this.criterias.Count(), this.seriesPos, response);
                MoveResponseChangeHandle(result);
            }
        }

        /// <summary>
        /// Collects every file the SCP delivers while this handler is registered; the originator
        /// values are only logged.
        /// </summary>
        void OnReceiveDataset(string originatorAE, Nullable<ushort> originatorMsgID, DcmFile file)
        {
            NetworkLogger.Logger.Info(string.Format("OnReceiveDataset CallingAETitle:[{0}] OriginatorMsgID:[{1}] MessageID:[{2}]",
                originatorAE, originatorMsgID, _messageID));

            this.rcvList.Add(file);
            NetworkLogger.Logger.Info(string.Format("Add to rcvList count:{0}", this.rcvList.Count()));
        }

        /// <summary>
        /// A file counts as a match when the originator AE, padded the same way as CallingAETitle,
        /// matches and its originator message ID equals the current move's ID. With a different AE,
        /// the given message ID alone must equal it. A matching AE with no originator ID is never a
        /// match.
        /// </summary>
        bool IsTargetMessage(string originatorAE, ushort? originatorMsgID, ushort mesageID)
        {
            bool isTargetData = false;
            if (Themisto.Network.Common.GetPaddingString(originatorAE, DcmClient.AELength, (byte)' ') == CallingAETitle)
            {
                // immediate response
                if (originatorMsgID != null)
                {
                    isTargetData = _messageID == originatorMsgID.Value;
                }
            }
            else
            {
                // delayed response
                if (mesageID == _messageID)
                {
                    isTargetData = true;
                }
            }
            return isTargetData;
        }

    }
}
