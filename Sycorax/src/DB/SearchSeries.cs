/*
 * Runs a local series search as a cancellable job: Exec passes the stored criteria and the token
 * of cancelToken to App.LocalDB.GetSeries, then records the outcome in Result, Series and
 * ErrorString. Cancel sets Result to Canceled before signalling the token, so a search stopped by
 * cancellation keeps that Result while Exec only clears Series. Enumerating yields each found
 * SeriesInfo, or nothing when Series is null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Sycorax.Model;
using static Sycorax.DB.LocalDB;
using Sycorax.Threads;

namespace Sycorax.DB
{
    public class SearchSeries : Runable, IEnumerable
    {
        private SeriesCriteria criteria = null;

        public string ErrorString { get; private set; }

        public SeriesInfo[] Series { get; private set; }
        private CancellationTokenSource cancelToken = new CancellationTokenSource();
        public SearchSeries(SeriesCriteria criteria) : base()
        {
            this.StatusString = LocalResource.Resource.Searching;
            this.criteria = criteria;
            this.EnableCancel = true;
        }
        protected override CancellationTokenSource GetCancellationToken()
        {
            return this.cancelToken;
        }

        /// <summary>
        /// ローカルの検索はキャンセルが速攻終わるのでキャンセルしたタイミングでResultの値を変えてしまうようにする
        /// </summary>
        public override void Cancel()
        {
            // Result is set here rather than in Exec, because Exec's cancellation catch leaves
            // Result untouched.
            this.Result = RunResult.Canceled;
            this.cancelToken.Cancel();
        }

        public IEnumerator GetEnumerator()
        {
            if (Series != null)
            {
                foreach (var series in this.Series)
                {
                    yield return series;
                }
            }
        }

        protected override void Exec()
        {
            // IsRunning is cleared only after Result, Series and ErrorString are written, so a
            // caller polling it sees final values once it reads false.
            this.IsRunning = true;
            try
            {
                this.Series = App.LocalDB.GetSeries(this.criteria, this.cancelToken.Token);
                this.Result = RunResult.Success;
            }
            catch (OperationCanceledException)
            {
                this.Series = null;
            }
            catch (Exception e)
            {
                // Any other failure keeps whatever Series held before and exposes only the
                // exception message.
                this.Result = RunResult.Fail;
                this.ErrorString = e.Message;
            }
            this.IsRunning = false;
        }

    }
}
