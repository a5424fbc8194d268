/*
 * Drives a two-level progress dialog for a long-running IProgress job. Start subscribes to the
 * job's status events, runs the job, then polls it on a half-second dispatcher timer. Each status
 * event replaces the shared ProgressState and refreshes the parent and child counters and
 * fractions that the view reads. The timer rebuilds the animated status text. Once the job stops
 * running, it unsubscribes, drops the job and sets DialogResult. Cancelling sets IsCanceled and
 * asks the job to stop, so the dialog result then comes out false.
 */
using System;
using System.Windows.Threading;
using Sycorax.Common;
using Sycorax.Model;

namespace Sycorax.ViewModel
{
    public class MultiProgressViewModel : ViewModelBase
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
        /// <summary>
        /// Every assignment re-raises all six counter properties, because each of them reads from
        /// this one state object.
        /// </summary>
        private ProgressState Status
        {
            get
            {
                return status;
            }
            set
            {
                this.status = value;

                RaisePropertyChanged("ParentCount");
                RaisePropertyChanged("ParentCompleted");
                RaisePropertyChanged("ParentProgress");
                RaisePropertyChanged("ChildCount");
                RaisePropertyChanged("ChildCompleted");
                RaisePropertyChanged("ChildProgress");
            }
        }

        public int ParentCount { get { return status.ParentCount; } }
        public int ParentCompleted { get { return status.ParentCompleted; } }
        public double ParentProgress { get { return status.ParentProgress; } }
        public int ChildCount { get { return status.ChildCount; } }
        public int ChildCompleted { get { return status.ChildCompleted; } }
        public double ChildProgress { get { return status.ChildProgress; } }

        public string ParentTitle { get; private set; }
        public string ChildTitle { get; private set; }

        private bool canceled;
        public bool IsCanceled
        {
            get
            {
                return canceled;
            }
            set
            {
                // Raises a notification only on a real change, so setting true twice raises one
                // event.
                if (IsCanceled != value)
                {
                    canceled = value;
                    RaisePropertyChanged("IsCanceled");
                }
            }
        }

        public string StatuString { get; set; }
        public DelegateCommand CancelCommand { get; private set; }

        public MultiProgressViewModel(string parentTitle, string childTitle, IProgress iprogress)
        {
            this.iprogress = iprogress;
            this.StatuString = iprogress.StatusString;
            this.ParentTitle = parentTitle;
            this.ChildTitle = childTitle;
            // The lambda uses the constructor parameter, not the field, so it still reaches the
            // job after Start clears the field. IsCanceled is set first so the next tick already
            // shows the cancelling message.
            this.CancelCommand = new DelegateCommand(
                        () =>
                        {
                            this.IsCanceled = true;
                            iprogress.Cancel();
                        },
                        () => { return true; });
        }

        /// <summary>
        /// Takes an event-handler signature so it can be attached directly to an event. With no job
        /// it returns at once.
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

                // Cycles 1, 2, 3, 4, 0 across ticks and gives that many ". " pairs, e.g. 3 gives
                // ". . . ", so the text pulses over 2.5 seconds.
                cnt = (cnt+1)%5;
                string dots = string.Empty;

                for( int i = 0; i < cnt; i++)
                {
                    dots = dots + ". ";
                }

                string msg = string.Empty;

                if ( IsCanceled )
                {
                    msg = LocalResource.Resource.MSG_CANCELING;
                }
                else
                {
                    msg = iprogress.StatusString;
                }

                StatuString = string.Format("{0}  {1}", msg, dots);
                // StatuString is a plain auto-property, so the view sees the new text only through
                // this explicit notification.
                RaisePropertyChanged("StatuString");
                if ( iprogress.IsRunning == false )
                {
                    timer.Stop();
                    iprogress.StatusChangeEventHandler -= statusHandler;
                    iprogress = null;

                    // Completion is found by polling, not by an event. True means the job finished
                    // without a cancel request.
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
