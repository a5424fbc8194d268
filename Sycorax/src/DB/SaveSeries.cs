/*
 * Writes series view models to the local SQLite database as a cancellable background Runable,
 * using one connection and one transaction per series and raising progress events. A view model
 * whose DBSeriesID is -1 is new: Save inserts a series row built from first-frame DICOM
 * attributes, then every dataset, then its annotations, and assigns the new ID only at the end.
 * Any other ID goes through Update, which rewrites annotations and the display status. Exec
 * decides whether to commit from DBSeriesID after the call, so a Save stopped by Cancel leaves -1
 * and its transaction is disposed without commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using System.Windows;
using System.Threading;
using Sycorax.ViewModel;
using Sycorax.Threads;
using Sycorax.Model;
using Themisto.IO;
using static Sycorax.DB.LocalDB;

namespace Sycorax.DB
{
    /// <summary>
    /// データセットをDBに保存する
    /// </summary>
    public class SaveSeries
        : Runable
        , IProgress
    {
        #region フィールド

        private ProgressState.StatusChangeEvent eve = null;
        private ProgressState state = new Model.ProgressState();

        private CancellationTokenSource token = new CancellationTokenSource();
        private IEnumerable<SeriesViewModel> series = null;

        #endregion

        #region コンストラクタ

        /// <summary>
        /// The sequence is enumerated twice in Exec, once by Count() and once by foreach, so it
        /// must yield the same items both times.
        /// </summary>
        public SaveSeries(IEnumerable<SeriesViewModel> series)
        {
            StatusString = LocalResource.Resource.Saving;
            this.series = series;
            this.EnableCancel = true;
        }

        /// <summary>
        /// Wraps a single view model in a one-element array so Exec handles both constructors the
        /// same way.
        /// </summary>
        public SaveSeries(SeriesViewModel series)
        {
            StatusString = LocalResource.Resource.Saving;
            this.series = new SeriesViewModel[] {series};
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
        /// <summary>
        /// Only sets Result. Save checks it after each dataset, and Exec checks it before each
        /// series.
        /// </summary>
        public override void Cancel()
        {
            this.Result = RunResult.Canceled;
        }

        #endregion

        protected override void Exec()
        {

            IsRunning = true;
            // Enumerates the sequence once just to size the parent progress.
            this.state.ParentCount = this.series.Count();
            if (this.eve != null)
                this.eve(this.state);

            try
            {
                foreach (var seriesVM in this.series)
                {
                    if (this.Result == RunResult.Canceled)
                        break;

                    //1シリーズを保存
                    using (var conn = App.LocalDB.GetConnection())
                    {
                        conn.Open();
                        using (var transaction = conn.BeginTransaction())
                        {
                            //保存済み(登録済み)
                            if (seriesVM.DBSeriesID != -1)
                                Update(conn, seriesVM);
                            //初回
                            else
                                Save(conn, seriesVM);

                            // A series whose save was cancelled has no DBSeriesID: roll it back.
                            if (seriesVM.DBSeriesID != -1)
                                transaction.Commit();
                        }
                        conn.Close();
                    }

                    // Advances per-series progress through ProgressState's increment operator.
                    this.state++;
                    if (this.eve != null)
                        this.eve(this.state);
                }
            }
            catch (Exception e)
            {
                // An exception stops the remaining series and records the message, but Result
                // still becomes Success below unless the run was cancelled.
                errors.Add(e.Message);
            }

            IsRunning = false;
            if (this.Result != RunResult.Canceled)
                this.Result = RunResult.Success;
        }

        /// <summary>
        /// アノテーションの更新を行う
        /// </summary>
        private void Update(SQLiteConnection conn, SeriesViewModel seriesVM)
        {
            // The list is built for the stored series ID. An empty list skips the annotation
            // write, but the display status is written either way.
            var ary = seriesVM.Annotations.GetAnnotationsList(seriesVM.DBSeriesID);

            //アノテーションの更新を行う
            if (ary.Count != 0)
                App.LocalDB.UpdateAnnotation(conn, ary);

            //表示状態を保存
            SeriesInfo info = new SeriesInfo();
            info.SeriesID = seriesVM.DBSeriesID;
            info.DisplayStatus = seriesVM.DisplayStatus;

            App.LocalDB.UpdateSeries(conn, info);
        }

        private void Save(SQLiteConnection conn, SeriesViewModel seriesVM)
        {
            //保存する対象を選択
            var file = seriesVM.Series.FirstFrameFile;
            // Reads DICOM attributes from the first frame by group and element tag, passing null
            // as the fallback value.
            SeriesInfo series = new SeriesInfo(file.GetStringValue(0x0010, 0x0010, null),
                                        file.GetStringValue(0x0010, 0x0020, null),
                                        file.GetDateTimeValue(0x0010, 0x0030, null),
                                        file.GetStringValue(0x0008, 0x0050, null),
                                        file.GetStringValue(0x0020, 0x0010, null),
                                        file.GetDateTimeValue(0x0008, 0x0020, null),
                                        file.GetStringValue(0x0008, 0x1030, null),
                                        file.GetStringValue(0x0020, 0x0011, null),
                                        file.GetStringValue(0x0008, 0x103e, null),
                                        seriesVM.DisplayStatus);

            //シリーズ情報を保存してから…
            var dcms = seriesVM.Series.DcmFiles;
            // Sets child progress to the number of datasets, so a 10-file series runs from 0 to
            // 10.
            state.ChildCount = dcms.Count();
            if (this.eve != null)
                this.eve(this.state);
            // The returned ID links every dataset and annotation row inserted below to this series
            // row.
            int seriesID = App.LocalDB.AddNewSeries(conn, series);

            //データセットを保存 (^^;;
            foreach (DcmFile f in dcms)
            {
                App.LocalDB.AddNewDataset(conn, seriesID, f);
                state.ChildCompleted += 1;
                if (this.eve != null)
                    this.eve(this.state);

                // The check comes after each write, so at least one dataset is inserted before a
                // cancelled save returns. Returning skips the ID assignment, so Exec rolls the
                // series back.
                if (this.Result == RunResult.Canceled)
                    return;
            }

            //アノテーションを保存
            var ary = seriesVM.Annotations.GetAnnotationsList(seriesID);
            if (ary.Count != 0)
                App.LocalDB.UpdateAnnotation(conn, ary);
            // Assigned last so that a non-(-1) ID means every insert in this call completed, which
            // is the condition Exec uses to commit.
            seriesVM.DBSeriesID = seriesID;

        }


    }
}
