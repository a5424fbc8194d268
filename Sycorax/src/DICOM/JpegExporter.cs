/*
 * Writes each slice image of a DICOM series as a numbered JPEG into one folder, running as a
 * cancellable background job. Exec reports progress through the shared ProgressState and the
 * status event, checks the Result flag set by Cancel before each slice, and records each failing
 * slice without stopping the loop.
 */
namespace Sycorax.DICOM
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Sycorax.Model;
    using Sycorax.Threads;
    using Themisto.Data;
    using Themisto.Imaging;
    using Themisto.Util;

    public class JpegExporter : Runable, Sycorax.Model.IProgress
    {
        public event Model.ProgressState.StatusChangeEvent StatusChangeEventHandler;
        public ProgressState Status { get { return state; } }

        #region field

        ProgressState state = new ProgressState();

        #endregion

        System.Threading.CancellationTokenSource cancelToken = new System.Threading.CancellationTokenSource();

        public JpegExporter(string folder, IEnumerable<DcmSeries.DcmSlice> slices, DcmDisplayInfo param)
        {
            this.IsRunning = true;
            this.EnableCancel = true;
            this.slices = slices;
            this.param = param;
            this.targetFolder = folder;

        }

        protected override System.Threading.CancellationTokenSource GetCancellationToken()
        {
            return this.cancelToken;
        }

        /// <summary>
        /// Only marks the result; Exec sees it at the start of the next slice, so the slice being
        /// saved still finishes.
        /// </summary>
        public override void Cancel()
        {
            this.Result = RunResult.Canceled;
        }


        DcmDisplayInfo param;
        IEnumerable<DcmSeries.DcmSlice> slices;
        /// <summary>
        /// 保存先フォルダ
        /// </summary>
        string targetFolder;

        protected override void Exec()
        {
            this.IsRunning = true;
            this.state.ParentCount = 1;
            // Count() enumerates the slices here, and the loop below enumerates them again.
            this.state.ChildCount = this.slices.Count();
            this.state.ChildCompleted = 0;

            if (this.StatusChangeEventHandler != null)
            {
                this.StatusChangeEventHandler(this.state);
            }

            string saveFolder = null;
            foreach (var item in slices)
            {

                if (this.Result == RunResult.Canceled)
                {
                    break;
                }
                try
                {
                    // The folder is resolved from the first slice that reaches this point and
                    // reused for all later ones; if resolving throws, it stays empty and the next
                    // slice tries again.
                    if (string.IsNullOrEmpty(saveFolder))
                    {
                        saveFolder = DcmUtil.GetTartgetFolder(this.targetFolder, item.File);
                    }

                    // The frame number is padded to four digits, so frame 7 becomes 0007.jpg
                    // inside saveFolder.
                    var name = string.Format("{0}\\{1:d4}.{2}", saveFolder, item.FrameNo, "jpg");
                    Sycorax.Common.ImagingUtil.Save(item.Image, name);

                    this.state.ChildCompleted += 1;
                    if (this.StatusChangeEventHandler != null)
                    {
                        this.StatusChangeEventHandler.Invoke(this.state);
                    }

                }
                catch (Exception e)
                {
                    // A failed slice is logged and its message kept, but ChildCompleted is not
                    // raised, so the completed count can end below ChildCount.
                    App.Logger.ErrorException("JpegExporter Exec ", e);
                    this.errors.Add(e.Message);

                }
            }
            // A canceled run keeps Canceled; any other run ends as Success even if some slices
            // failed.
            if (this.Result != RunResult.Canceled)
                this.Result = RunResult.Success;
            this.IsRunning = false;
        }
    }
}
