/*
 * Base of the background jobs (local DB, DICOM network, loaders, exporters). Run returns at once
 * and runs Exec on a worker thread; the dialogs that show a job poll IsRunning, StatusString and,
 * afterwards, Result, HasError and ErrorStrings. IsRunning is cleared when Exec ends even if it
 * throws; the exception is then kept in Exception, its message added to the errors and Result set
 * to Fail. A job whose cancellation token is cancelled before the worker starts never runs Exec.
 */
namespace Sycorax.Threads
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    public abstract class Runable : IRunable
    {
        /// <summary>
        /// 実行中に発生したエラーのメッセージ
        /// </summary>
        protected List<string> errors = new List<string>();

        public Runable()
        {
            this.Result = RunResult.None;
            this.StatusString = string.Empty;
        }

        public bool IsRunning { get; protected set; }

        public string[] ErrorStrings
        {
            get
            {
                return this.errors.ToArray();
            }
        }

        public bool HasError
        {
            get
            {
                return this.errors.Count > 0;
            }
        }

        public string StatusString { get; protected set; }

        public RunResult Result { get; protected set; }

        public Exception Exception { get; protected set; }

        public bool EnableCancel { get; protected set; }

        /// <summary>
        /// Exec を別スレッドで開始し、すぐに戻る
        /// </summary>
        public virtual void Run()
        {
            this.IsRunning = true;

            CancellationTokenSource cancelSource = this.GetCancellationToken();

            Thread worker = new Thread(() =>
            {
                try
                {
                    if (cancelSource != null && cancelSource.IsCancellationRequested)
                    {
                        this.Result = RunResult.Canceled;
                        return;
                    }

                    this.Exec();
                }
                catch (Exception e)
                {
                    this.Exception = e;
                    this.errors.Add(e.Message);
                    this.Result = RunResult.Fail;
                }
                finally
                {
                    this.IsRunning = false;
                }
            });
            worker.IsBackground = true;
            // WPF objects that some jobs build need a single-threaded apartment where there is one.
            worker.TrySetApartmentState(ApartmentState.STA);
            worker.Start();
        }

        /// <summary>
        /// 実行中の処理を取り消す
        /// </summary>
        public abstract void Cancel();

        /// <summary>
        /// 別スレッドで実行される処理
        /// </summary>
        protected abstract void Exec();

        protected abstract CancellationTokenSource GetCancellationToken();
    }
}
