/*
 * Drives a single-level progress dialog (ProgressDlg) for an IProgress job, the one-bar sibling of
 * MultiProgressViewModel. Start subscribes to the job's status events, runs the job, then polls it
 * on a half-second dispatcher timer that rebuilds the animated status text. The jobs report their
 * steps as the child counters of ProgressState, which Count, Completed and Progress show. Once the
 * job stops running, DialogResult becomes true, or false after a cancel. Cancel is offered only when
 * the job allows it.
 */
using System;
using System.Windows.Threading;
using Sycorax.Common;
using Sycorax.Model;

namespace Sycorax.ViewModel
{
    public class ProgressViewModel : ViewModelBase
    {
        private IProgress iprogress;

        private bool? result;
        public bool? DialogResult
        {
            get
            {
                return result;
            }
            set
            {
                result = value;
                RaisePropertyChanged("DialogResult");
            }
        }

        private ProgressState status;
        private ProgressState Status
        {
            get
            {
                return status;
            }
            set
            {
                this.status = value;

                RaisePropertyChanged("Count");
                RaisePropertyChanged("Completed");
                RaisePropertyChanged("Progress");
            }
        }

        public int Count { get { return status.ChildCount; } }
        public int Completed { get { return status.ChildCompleted; } }
        public double Progress { get { return status.ChildProgress; } }

        public string Title { get; private set; }

        private bool canceled;
        public bool IsCanceled
        {
            get
            {
                return canceled;
            }
            set
            {
                if (IsCanceled != value)
                {
                    canceled = value;
                    RaisePropertyChanged("IsCanceled");
                }
            }
        }

        public bool EnableCancel { get; private set; }

        public string StatuString { get; set; }
        public DelegateCommand CancelCommand { get; private set; }

        public ProgressViewModel(string title, IProgress iprogress)
        {
            this.iprogress = iprogress;
            this.Title = title;
            this.StatuString = iprogress.StatusString;
            this.EnableCancel = iprogress.EnableCancel;
            this.CancelCommand = new DelegateCommand(
                        () =>
                        {
                            this.IsCanceled = true;
                            iprogress.Cancel();
                            this.CancelCommand.RaiseCanExecuteChanged();
                        },
                        () => { return !IsCanceled && iprogress.EnableCancel; });
        }

        /// <summary>
        /// ジョブを開始し、終了するまで状態を監視する
        /// </summary>
        public void Start(object sender, EventArgs e)
        {
            if (iprogress == null) return;

            ProgressState.StatusChangeEvent statusHandler = new ProgressState.StatusChangeEvent(OnStatusChange);
            iprogress.StatusChangeEventHandler += statusHandler;
            iprogress.Run();

            DispatcherTimer updateTimer = new DispatcherTimer();
            updateTimer.Interval = TimeSpan.FromMilliseconds(500);
            int cnt = 0;
            updateTimer.Tick += delegate(object s, EventArgs a)
            {
                DispatcherTimer timer = s as DispatcherTimer;

                cnt = (cnt + 1) % 5;
                string dots = string.Empty;
                for (int i = 0; i < cnt; i++)
                {
                    dots = dots + ". ";
                }

                string msg = IsCanceled ? LocalResource.Resource.MSG_CANCELING : iprogress.StatusString;

                StatuString = string.Format("{0}  {1}", msg, dots);
                RaisePropertyChanged("StatuString");

                if (iprogress.IsRunning == false)
                {
                    timer.Stop();
                    iprogress.StatusChangeEventHandler -= statusHandler;
                    iprogress = null;

                    DialogResult = !IsCanceled;
                }
            };
            updateTimer.Start();
        }

        private void OnStatusChange(ProgressState status)
        {
            Status = status;
        }
    }
}
