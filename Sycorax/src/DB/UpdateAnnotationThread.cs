/*
 * Saves the annotations of one or more series to the local SQLite database as a cancellable
 * background job, reporting progress through a ProgressState and its change event. Exec walks the
 * series in order; for each one it fetches the annotation list, opens a connection and a
 * transaction, writes the annotations one at a time and commits. Cancel only sets Result to
 * Canceled, which Exec checks before each series and after each annotation. A failure in one
 * series adds its message to errors, and the loop moves on to the next series.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static Sycorax.DB.LocalDB;
using System.Data.SQLite;
using System.Windows;
using System.Threading;
using Sycorax.ViewModel;
using Sycorax.Threads;
using Sycorax.Model;
using Themisto.IO;

namespace Sycorax.DB
{
    public class UpdateAnnotationThread
        : Runable
        , IProgress
    {
        #region フィールド

        /// <summary>
        /// Handlers added through StatusChangeEventHandler; after each progress change they are
        /// invoked with the shared state object.
        /// </summary>
        private ProgressState.StatusChangeEvent eve = null;
        private ProgressState state = new Model.ProgressState();

        private CancellationTokenSource token = new CancellationTokenSource();
        private IEnumerable<SeriesViewModel> series = null;

        #endregion

        #region コンストラクタ

        public UpdateAnnotationThread(IEnumerable<SeriesViewModel> series)
        {
            StatusString = LocalResource.Resource.Saving;
            this.series = series;
            this.EnableCancel = true;
        }

        public UpdateAnnotationThread(SeriesViewModel series)
        {
            StatusString = LocalResource.Resource.Saving;
            this.series = new SeriesViewModel[] { series };
            this.EnableCancel = true;
        }

        #endregion

        #region プロパティ

        public string ErrorString { get; private set; }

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
        public override void Cancel()
        {
            this.Result = RunResult.Canceled;
        }

        #endregion

        protected override void Exec()
        {

            IsRunning = true;
            // Count() walks the sequence once here, and the loop below enumerates it again.
            this.state.ParentCount = this.series.Count();
            if (this.eve != null)
                this.eve(this.state);

            SQLiteConnection conn = null;
            foreach (var seriesVM in this.series)
            {
                if (this.Result == RunResult.Canceled)
                    break;

                try
                {
                    //アノテーションの配列を得る
                    var annotations = seriesVM.Annotations.GetAnnotationsList(seriesVM.DBSeriesID).ToArray();
                    state.ChildCount = annotations.Count();
                    if (this.eve != null)
                        this.eve(this.state);

                    //1シリーズを保存
                    using (conn = App.LocalDB.GetConnection())
                    {
                        conn.Open();
                        using (var transaction = conn.BeginTransaction())
                        {
                            foreach (var annotation in annotations)
                            {
                                // Each annotation is passed on its own, inside the transaction
                                // opened for this series.
                                App.LocalDB.UpdateAnnotation(conn, new AnnotationInfo[] { annotation });

                                state.ChildCompleted += 1;
                                if (this.eve != null)
                                    this.eve(this.state);
                                // Breaking here still reaches Commit, so the annotations already
                                // written for this series are kept.
                                if (this.Result == RunResult.Canceled)
                                    break;
                            }

                            transaction.Commit();
                        }
                        conn.Close();
                    }

                    // The ProgressState increment marks one series as done before the event is
                    // raised again.
                    this.state++;
                    if (this.eve != null)
                        this.eve(this.state);
                }
                catch (Exception e)
                {
                    // When the exception comes before Commit, disposing the transaction rolls back
                    // the writes already made for this series.
                    errors.Add(e.Message);
                }
                finally
                {
                    if (conn != null)
                        conn.Dispose();
                    conn = null;
                }
            }
            IsRunning = false;
            // Result becomes Success even when some series failed; those failures appear only in
            // errors.
            if (this.Result != RunResult.Canceled)
                this.Result = RunResult.Success;
        }
    }
}
