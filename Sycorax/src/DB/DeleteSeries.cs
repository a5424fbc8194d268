/*
 * Removes each listed series ID from the local database as a background Runable, reporting
 * progress through the status event and exposing the IDs it removed through enumeration. Exec sets
 * one parent step with one child per ID and raises the event before the loop and after each
 * removal. Result is checked for Canceled only between removals, so a cancelled run still
 * publishes the IDs already deleted. DeletedID is assigned only after the loop ends without an
 * exception, so on failure GetEnumerator yields nothing unless an earlier run set it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Threading;
using Sycorax.ViewModel;
using Sycorax.Threads;
using Sycorax.Model;
using LocalResource;
using Themisto.IO;

namespace Sycorax.DB
{
    /// <summary>
    /// DBから指定したSeriesを削除する
    /// </summary>
    public class DeleteSeries
        : Runable, IEnumerable, IProgress
    {
        #region フィールド

        private ProgressState.StatusChangeEvent eve = null;
        private ProgressState state = new Model.ProgressState();

        private CancellationTokenSource token = new CancellationTokenSource();
        private int[] seriesID = null;

        #endregion

        #region コンストラクタ

        /// <summary>
        /// The array is stored as given, not copied, and Exec reads its Length, so it must be
        /// non-null by the time Exec runs.
        /// </summary>
        public DeleteSeries(int[] seriesID)
        {
            StatusString = Resource.Deleting;
            this.seriesID = seriesID;
            this.EnableCancel = true;
        }

        #endregion

        #region プロパティ

        public string ErrorString { get; private set; }
        public int[] DeletedID { get; private set; }

        #endregion


        #region オーバーライド メンバ

        public ProgressState Status
        {
            get { return this.state; }
        }

        public event ProgressState.StatusChangeEvent StatusChangeEventHandler
        {
            add { this.eve += value; }
            remove { this.eve -= value; }
        }

        protected override CancellationTokenSource GetCancellationToken()
        {
            return this.token;
        }

        /// <summary>
        /// Only sets Result and does not cancel the token, so Exec stops at its next loop check,
        /// after the current Remove has finished.
        /// </summary>
        public override void Cancel()
        {
            Result = RunResult.Canceled;
        }

        #endregion
        protected override void Exec()
        {

            IsRunning = true;
            this.state.ParentCount = 1;
            this.state.ChildCount = seriesID.Length;
            if (this.eve != null)
                this.eve(this.state);

            try
            {
                List<int> deletedID = new List<int>();

                // The loop variable shadows the field of the same name, so inside the loop it is a
                // single ID.
                foreach (var seriesID in this.seriesID)
                {
                    if (this.Result == RunResult.Canceled)
                        break;

                    //DBからデータを削除
                    App.LocalDB.Remove(seriesID);
                    deletedID.Add(seriesID);

                    this.state.ChildCompleted += 1;
                    if (this.eve != null)
                        this.eve(this.state);
                }

                // A cancelled run keeps Canceled here, yet DeletedID below is still filled with
                // the IDs removed before the stop.
                if (this.Result != RunResult.Canceled)
                    Result = RunResult.Success;
                this.DeletedID = deletedID.ToArray();
            }
            catch (Exception e)
            {
                // Only the exception message is kept, and IDs removed before the failure are not
                // reported through DeletedID.
                Result = RunResult.Fail;
                ErrorString = e.Message;
            }

            IsRunning = false;
        }

        /// <summary>
        /// Yields each ID boxed as an object, and yields nothing before Exec has completed.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            if (this.DeletedID != null)
            {
                foreach (var id in this.DeletedID)
                {
                    yield return id;
                }
            }
        }
    }
}
