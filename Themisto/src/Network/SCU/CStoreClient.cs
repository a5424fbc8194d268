/*
 * Sends a list of DICOM files to a peer with C-STORE, one file at a time over one association. Run
 * proposes one presentation context per SOP class found in the files. For each file it then picks
 * the accepted context, sends the request and waits on an AutoResetEvent until the receive handler
 * stores the response in rsp or the abort handler fires. Each file ends as succeed, warning or
 * failed without stopping the loop, and both events report after every file. Cancel only sets a
 * flag that is read before the next file, so a file already sent still gets its answer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Themisto.Common;
using Themisto.Data;
using Themisto.IO;
using Themisto.Network.PDU;

namespace Themisto.Network.SCU
{
    /// <summary>
    /// C-Store Service Class User : sends the files on one association
    /// </summary>
    public class CStoreClient : SCU
    {
        #region Nested Types

        /// <summary>
        /// Outcome of one file, passed to FileStatusChangeHandle after its response or error.
        /// </summary>
        public class StoreItem
        {
            public enum State
            {
                succeed,
                warning,
                failed
            }

            public DcmFile File { get; internal set; }
            public State Status { get; internal set; }
            public string ErrorString { get; internal set; }
        }

        /// <summary>
        /// TotalCount is fixed at the list size, and ResultCount grows by one for each file
        /// handled. With 10 files and a cancel after 4, the last report reads 4 of 10.
        /// </summary>
        public class StoreResult
        {
            /// <summary>
            /// Files done so far
            /// </summary>
            public int ResultCount { get; internal set; }
            public int TotalCount { get; internal set; }
        }

        public delegate void ResultStatusChangeHandler(StoreResult result);
        public delegate void StatusChangeHandler(StoreItem item);

        #endregion Nested Types

        #region Events

        public event ResultStatusChangeHandler ResultStatusChangeHandle;
        public event StatusChangeHandler FileStatusChangeHandle;

        #endregion Events

        #region Private Members

        private List<DcmFile> files;
        /// <summary>
        /// Set by the cancel handler on the thread that calls Cancel, and read by the loop before
        /// each file.
        /// </summary>
        private bool bCancel;

        #endregion Private Members

        #region Constructors

        public CStoreClient(string server, int port, string callingAE, string calledAE, List<DcmFile> files)
            : base(server, port, callingAE, calledAE)
        {
            this.EnableCancel = true;
            this.files = files;
            // A cancel never interrupts a send; it is seen only when the next file starts.
            this.OnCancelHande += new CancelHander(() => { bCancel = true; });
        }

        #endregion Constructors

        #region Private Methods

        protected override void Run()
        {
            Status = State.Running;
            StoreResult result = new StoreResult { TotalCount = files.Count };
            int failed = 0;
            // Shared with the receive handler: it is cleared before each send and filled with the
            // decoded response.
            DcmCommand rsp = null;
            // Each WaitOne consumes one signal. The Reset before each send drops a signal left
            // over from an earlier response.
            AutoResetEvent are = new AutoResetEvent(false);

            try
            {
                using (DcmClient conection = new DcmClient(this.Server, this.Port, GetAssociateRQ()))
                {
                    conection.DimeseRcvHandle += new DcmClient.DimeseRcvHandler(delegate(PdvFragment.HeaderControlTyte type, byte precID, byte[] buffer)
                    {
                        if (type == PdvFragment.HeaderControlTyte.Cmd)
                        {
                            // Responses are decoded with the default syntax, whatever context they
                            // arrived on.
                            rsp = DcmCommand.CreateReqCommnad(DcmTransferSyntax.Default, new MemoryStream(buffer));
                            rsp.WriteLog("CStoreClient OnReceive");
                            are.Set();
                        }
                    });

                    conection.AbortHandle += new DcmClient.AbortHandler(delegate(AAbort.eSource source, AAbort.eReason reason)
                    {
                        // Sets Abort and releases the wait; the loop then stops before the next
                        // file.
                        Status = State.Abort;
                        ErrorString = string.Format("Abort Source:{0} Abort Reason:{1}", source.ToString(), reason.ToString());
                        are.Set();
                    });

                    conection.Connect();
                    // When the association is rejected, no file is tried and no per-file event
                    // fires.
                    if (conection.Result.Status != DcmAssociateResult.eState.Success)
                    {
                        ErrorString = string.Format("Association Fail:{0}", conection.Result.ErrorString);
                        Status = State.Fail;
                        return;
                    }

                    foreach (DcmFile file in files)
                    {
                        if (bCancel || Status == State.Abort)
                            break;

                        StoreItem item = new StoreItem { File = file, Status = StoreItem.State.succeed };
                        try
                        {
                            var context = conection.Result[GetSOPClassUID(file)];
                            if (context == null)
                                throw new DcmException(ErrorCode.InvalidAcceptedPresentationContext, "No accepted presentation context for " + GetSOPClassUID(file));
                            // A file whose syntax differs from the accepted one is still sent when
                            // neither syntax is encapsulated, because CreateDimse re-encodes its
                            // elements. An encapsulated syntax on either side is not converted
                            // this way, so the file fails.
                            if (context.TransferSyntax != file.TransferSyntax
                                && (context.TransferSyntax.Format == DcmTransferSyntax.eFormat.Encapsulated || file.TransferSyntax.Format == DcmTransferSyntax.eFormat.Encapsulated))
                                throw new DcmException(ErrorCode.UnsupportedTransferSyntax, "Transfer syntax not accepted: " + file.TransferSyntax.Uid);

                            rsp = null;
                            are.Reset();
                            // Waits only if Send reported success; otherwise rsp stays null.
                            if (conection.Send(CreateDimse(file, conection.Result.MaxPduLength, context)))
                                are.WaitOne();
                            // No response means the send failed or an abort arrived, and
                            // ErrorString may then carry the abort text.
                            if (rsp == null)
                                throw new DcmException(ErrorCode.AssociationError, ErrorString);

                            var state = DcmCommand.GetStatus(rsp);
                            // Warning counts as stored, and any other non-success status fails the
                            // file. The error text comes from Error Comment (0000,0902) or else
                            // from the status as four hex digits: status 0xA700 gives "C-STORE
                            // Status:A700".
                            if (state == DcmCommand.eState.Warning)
                                item.Status = StoreItem.State.warning;
                            else if (state != DcmCommand.eState.Success)
                            {
                                var errElement = rsp[0, 0x0902];
                                item.ErrorString = (errElement != null && errElement.HasValue) ? errElement.GetString() : string.Format("C-STORE Status:{0}", rsp.Status.ToString("X4"));
                                item.Status = StoreItem.State.failed;
                            }
                        }
                        catch (DcmException ex)
                        {
                            NetworkLogger.Logger.Error(ex);
                            item.ErrorString = ex.Message;
                            item.Status = StoreItem.State.failed;
                        }

                        if (item.Status == StoreItem.State.failed)
                            failed++;
                        result.ResultCount++;

                        if (FileStatusChangeHandle != null)
                            FileStatusChangeHandle(item);
                        if (ResultStatusChangeHandle != null)
                            ResultStatusChangeHandle(result);
                    }

                    // After an abort, Status stays Abort. Otherwise a cancel takes precedence over
                    // failures, and any failed file makes the whole run Fail.
                    if (Status == State.Abort)
                        return;
                    if (bCancel)
                        Status = State.Cancel;
                    else if (failed != 0)
                    {
                        ErrorString = string.Format("Failed to store {0} of {1} files", failed, files.Count);
                        Status = State.Fail;
                    }
                    else
                        Status = State.Success;
                }
            }
            catch (DcmException exDcm)
            {
                ErrorString = exDcm.Message;
                Status = State.Fail;
                NetworkLogger.Logger.Error(exDcm);
            }
            finally
            {
                IsRunnig = false;
            }
        }

        private static string GetSOPClassUID(DcmFile file)
        {
            // Prefers SOP Class UID (0008,0016) from the dataset, then Media Storage SOP Class UID
            // (0002,0002) from the meta header, then an empty string.
            return file.GetStringValue(0x0008, 0x0016, null) ?? file.GetStringValue(0x0002, 0x0002, string.Empty);
        }

        /// <summary>
        /// One presentation context per SOP class : the files' transfer syntaxes and Implicit VR Little Endian
        /// </summary>
        private AAssociateRQ GetAssociateRQ()
        {
            // Distinct keeps each syntax once: files in syntaxes A and B, plus the default D, give
            // the list A, B, D, or A, B when A is the default. With an empty file list the request
            // has no presentation contexts.
            var rq = new AAssociateRQ(CallingAE, CalledAE);
            foreach (var group in files.GroupBy(o => GetSOPClassUID(o)))
            {
                var context = new DcmPresentationContext(group.Key);
                foreach (DcmTransferSyntax ts in group.Select(o => o.TransferSyntax).Concat(new[] { DcmTransferSyntax.Default }).Distinct())
                {
                    context.TransferSyntaxs.Add(ts);
                }
                rq.Add(context);
            }
            return rq;
        }

        private DcmDimse CreateDimse(DcmFile file, UInt32 maxPduLen, DcmAcceptedPresentationContext context)
        {
            // Each file gets a new message ID, sent at medium priority.
            DcmCommand cmd = DcmCommand.CreateReqCommnad(DcmTransferSyntax.Default, GetNewMessageID(), DcmCommand.eCommandField.CStoreRq,
                context.AbstractSyntax, DcmCommand.ePriority.Medium, true);
            cmd.AffectedSOPInstanceUID = file.SOPInstanceUID;
            cmd.WriteLog("CStoreClient CreateDimse");

            byte[] dataset;
            using (MemoryStream stream = new MemoryStream())
            {
                // Elements are written one by one in the accepted syntax, so the sent dataset can
                // be encoded differently from the file.
                foreach (DataElement element in file.Elements)
                {
                    element.Write(stream, context.TransferSyntax);
                }
                dataset = stream.ToArray();
            }
            return new DcmDimse(context.TransferSyntax, maxPduLen, context.ID, cmd.Bytes, dataset);
        }

        #endregion Private Methods
    }
}
