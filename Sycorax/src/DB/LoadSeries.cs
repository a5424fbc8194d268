/*
 * Loads each listed series from the local database into SeriesViewModel instances as a background
 * Runable, adding each to SeriesVM as soon as it is built so callers see partial results while
 * loading continues. Progress has two levels: the parent count is the number of series, and the
 * child values are reset for each series and then driven by OnLoadingStateChange, which is handed
 * to GetDataset as its loading callback. Cancel both flags Result and cancels the token passed to
 * GetDataset. A cancellation that surfaces as OperationCanceledException clears SeriesVM, while
 * one noticed at the top of the loop keeps what was already loaded.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Windows;
using System.Threading;
using Sycorax.ViewModel;
using Sycorax.Threads;
using Sycorax.Model;
using LocalResource;
using Themisto.IO;
using Themisto.Data;
using static Sycorax.DB.LocalDB;

namespace Sycorax.DB
{
    /// <summary>
    /// DBからデータセットを非同期で読み込む
    /// </summary>
    /// <remarks>
    /// バックグラウンドで読み込まれる間も、
    /// <see cref="LoadSeries.SeriesVM"/> で取得できるInstanceには、
    /// 読み込まれ次第新しいデータが追加されます。
    /// </remarks>
    public class LoadSeries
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
        /// SeriesVM is created here, so it is non-null for enumeration even before Exec runs. The
        /// ID array is kept as given.
        /// </summary>
        public LoadSeries(int[] seriesID)
        {
            this.SeriesVM = new List<SeriesViewModel>();
            StatusString = Resource.Loading;
            this.seriesID = seriesID;
            this.EnableCancel = true;
        }

        #endregion

        #region プロパティ

        public string ErrorString { get; private set; }
        public List<SeriesViewModel> SeriesVM { get; private set; }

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
            // Result is set before the token is cancelled, so the loop check and the
            // OperationCanceledException path both see Canceled.
            this.Result = RunResult.Canceled;
            this.token.Cancel();
        }


        #endregion

        #region 列挙子実装
        public IEnumerator GetEnumerator()
        {
            if (this.SeriesVM != null)
            {
                foreach (var vm in this.SeriesVM)
                {
                    yield return vm;
                }
            }
        }

        #endregion

        protected override void Exec()
        {

            IsRunning = true;
            // ChildCount starts at zero and takes its real value from OnLoadingStateChange once a
            // dataset load reports its total.
            this.state.ParentCount = this.seriesID.Length; 
            this.state.ChildCount = 0;
            if (this.eve != null)
                this.eve(this.state);

            //ローカルDBからデータを引っ張ってくる
            LoadingEventDelegate loadingEvent = new LoadingEventDelegate(OnLoadingStateChange);

            try
            {
                foreach (var seriesID in this.seriesID)
                {
                    if (this.Result == RunResult.Canceled)
                        break;

                    // Resets child progress for each series so that progress for one dataset does
                    // not carry over into the next.
                    this.state.ChildCount = 0;
                    this.state.ChildCompleted = 0;

                    if (this.eve != null)
                        this.eve(this.state);

                    SeriesInfo series = App.LocalDB.GetSeries(seriesID);
                    AnnotationManager annotations = new AnnotationManager(App.LocalDB.GetAnnotation(seriesID));
                    // Passing the token lets Cancel interrupt a dataset that is still loading,
                    // rather than only stopping between series.
                    var dcms = App.LocalDB.GetDataset(seriesID, this.token.Token, loadingEvent);

                    //何事もなくデータセット取得
                    if (dcms != null
                        && dcms.Count() != 0)
                    {   //データセットをViewモデルに格納
                        var vm = new SeriesViewModel(new DcmSeries(dcms), annotations, series.DisplayStatus);
                        // Keeps the database ID on the view model, which SaveSeries later uses to
                        // choose Update over Save.
                        vm.DBSeriesID = seriesID;
                        this.SeriesVM.Add(vm);
                    }

                    this.state.ParentCompleted += 1;
                    if (this.eve != null)
                        this.eve(this.state);
                }

                if (this.Result != RunResult.Canceled)
                    this.Result = RunResult.Success;
                }
            catch (OperationCanceledException)
            {
                // Everything loaded so far is discarded. Result is not changed here, so it stays
                // at whatever Cancel set.
                this.SeriesVM.Clear();
            }
            catch (Exception e)
            {
                // Series loaded before the failure stay in SeriesVM.
                this.Result = RunResult.Fail;
                this.ErrorString = e.Message;
            }

            IsRunning = false;
        }

        /// <summary>
        /// Copies the callback counts into the child progress, so a LoadingStateArg with Total 120
        /// and Loaded 30 gives ChildCount 120 and ChildCompleted 30. Without a subscriber the state
        /// is left at its reset values.
        /// </summary>
        private void OnLoadingStateChange(LoadingStateArg arg)
        {
            if (this.eve != null)
            {
                state.ChildCount = arg.Total;
                state.ChildCompleted = arg.Loaded;
                this.eve(this.state);
            }
        }
    }
}
