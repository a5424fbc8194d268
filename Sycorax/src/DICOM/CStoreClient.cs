/*
 * Sends each series' files to the configured server with Themisto's store client, using one client
 * per series and running them in turn from Exec. Progress lives in a ProgressState: ParentCount is
 * the number of series, ChildCount is the number of files in the current series, and
 * ChildCompleted comes from the client's result callback. The increment after each series advances
 * the parent step, and every change is raised through StatusChangeEventHandler. Failures of whole
 * series and of single files are gathered in errors, and a failed series sets Result to Fail. Cancel
 * and Exec share a lock on this instance, so Cancel never sees a client whose handlers are still
 * being attached.
 */
using System.Threading;

using System.Collections.Generic;
using System.Linq;

using Themisto;
using Themisto.IO;
using Themisto.Data;
using Themisto.Network.SCU;
using Themisto.Common;

using Sycorax.Model;
using Sycorax.Threads;

namespace Sycorax.DICOM
{
    public class CStoreClient : Runable, IProgress
    {
        public event ProgressState.StatusChangeEvent StatusChangeEventHandler;

        public ProgressState Status { get { return status; } }

        public string CallingAETitle { get { return callingAE; } }
        public string CalledAETitle { get { return server.AETitle; } }
        public string Host { get { return server.Host; } }
        public int Port { get { return server.Port; } }

        protected override CancellationTokenSource GetCancellationToken() { return cancelToken; }
        private ProgressState status = new ProgressState();
        private CancellationTokenSource cancelToken = new CancellationTokenSource();

        NetworkSettingManager.ServerInfo server;
        string callingAE = null;
        Themisto.Network.SCU.CStoreClient scu;
        /// <summary>
        /// This is enumerated twice, once to count and once to send, so it must give the same
        /// series both times.
        /// </summary>
        IEnumerable<DcmSeries> series;

        public CStoreClient(NetworkSettingManager.ServerInfo pacs, string callingAE, IEnumerable<DcmSeries> series)
        {
            this.callingAE = callingAE;
            server = pacs;
            this.series = series;

            this.EnableCancel = true;
            this.StatusString = LocalResource.Resource.Sending;

            this.Result = RunResult.None;
        }   // end of constructor

        public override void Cancel()
        {
            lock (this)
            {
                Result = RunResult.Canceled;
                // Only a client that is still executing is cancelled; Result is marked Canceled in
                // any case.
                if (scu != null && scu.Status == SCU.State.Running)
                {
                    scu.Cancel();
                }
            }   // end of lock
        }   // end of Cancel

        protected override void Exec()
        {
            IsRunning = true;
            try
            {
                // With no series the count is 0 and the loop below never runs.
                status.ParentCount = series.Count();

                if (StatusChangeEventHandler != null)
                    StatusChangeEventHandler(status);

                // Each delegate is built once, so the same instances can be removed after every
                // series.
                Themisto.Network.SCU.CStoreClient.ResultStatusChangeHandler resultHandler = new Themisto.Network.SCU.CStoreClient.ResultStatusChangeHandler(OnStoreResultChange);
                Themisto.Network.SCU.CStoreClient.StatusChangeHandler itemHandler = new Themisto.Network.SCU.CStoreClient.StatusChangeHandler(OnFileStatusChange);

                foreach (DcmSeries dcmSeries in series)
                {
                    List<DcmFile> fileList = new List<DcmFile>();
                    foreach (DcmFile file in dcmSeries.DcmFiles)
                    {
                        fileList.Add(file);
                    }
                    status.ChildCount = fileList.Count();

                    if (StatusChangeEventHandler != null)
                        StatusChangeEventHandler(status);

                    lock (this)
                    {
                        // A cancel stops the series not yet started as well.
                        if (Result == RunResult.Canceled)
                            break;
                        scu = new Themisto.Network.SCU.CStoreClient(Host, Port, CallingAETitle, CalledAETitle, fileList);
                        scu.ResultStatusChangeHandle += resultHandler;
                        scu.FileStatusChangeHandle += itemHandler;
                    }

                    scu.Run(true);
                    // A cancelled series is not recorded as an error; a failed one also marks the
                    // send as failed, unless it was cancelled meanwhile.
                    if (scu.Status != SCU.State.Success && scu.Status != SCU.State.Cancel)
                    {
                        errors.Add(scu.ErrorString);
                        lock (this)
                        {
                            if (Result != RunResult.Canceled)
                                Result = RunResult.Fail;
                        }
                    }

                    // Detaching keeps a finished client from updating status after the next one
                    // takes over.
                    scu.ResultStatusChangeHandle -= resultHandler;
                    scu.FileStatusChangeHandle -= itemHandler;

                    status++;

                    if (StatusChangeEventHandler != null)
                        StatusChangeEventHandler(status);
                }   // end of foreach in series
            }
            catch (DcmException e)
            {
                // Any exception stops the remaining series; it is logged and recorded as an error.
                App.Logger.ErrorException("CStoreClient Exec ", e);
                errors.Add(e.Message);
                Result = RunResult.Fail;
            }
            catch (System.Exception e)
            {
                App.Logger.ErrorException("CStoreClient Exec ", e);
                errors.Add(e.Message);
                Result = RunResult.Fail;
            }
            finally
            {
                IsRunning = false;
            }
        }   // end of Exec

        void OnFileStatusChange(Themisto.Network.SCU.CStoreClient.StoreItem item)
        {
            // Per-file failures are added on top of any error the series as a whole reports.
            if (item.Status == Themisto.Network.SCU.CStoreClient.StoreItem.State.failed)
            {
                errors.Add(item.ErrorString);
            }
        }   // end of OnFileStatusChange

        void OnStoreResultChange(Themisto.Network.SCU.CStoreClient.StoreResult result)
        {
            // The result count replaces ChildCompleted rather than adding to it.
            status.ChildCompleted = result.ResultCount;

            if (StatusChangeEventHandler != null)
                StatusChangeEventHandler(status);
        }   // end of OnStoreResultChange
    }   // end of CStoreClient
}   // end of Sycorax.DICOM
