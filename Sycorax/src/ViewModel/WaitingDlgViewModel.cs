/*
 * Drives a wait dialog for a background job: Start launches the IRunable, then a half-second
 * dispatcher timer polls the job's status text and running flag, animating trailing dots until the
 * job stops. CancelCommand marks the model as canceled and asks the job to stop, after which the
 * status shows a canceling message instead of the job's own text. Once the job is no longer
 * running, DialogResult becomes true for normal completion or false after a cancel, which a bound
 * view can use to close.
 */
using System;
using System.Windows.Threading;
using Sycorax.Common;
using Sycorax.Threads;

namespace Sycorax.ViewModel
{
    public class WaitingDlgViewModel : ViewModelBase
    {
        IRunable runable;
        public bool EnableCancel { get { return runable.EnableCancel; } }
        private bool canceled = false;
        public bool IsCanceled
        {
            get { return this.canceled; }
            set
            {
                if (this.IsCanceled != value)
                {
                    this.canceled = value;
                    this.RaisePropertyChanged("IsCanceled");
                }
            }
        }

        private string status = string.Empty;
        public string Status
        {
            get { return this.status; }
            set
            {
                if (this.status != value)
                {
                    this.status = value;
                    this.RaisePropertyChanged("Status");
                }
            }
        }

        /// <summary>
        /// Stays null while the job runs; the timer in Start sets it when the job stops.
        /// </summary>
        private Boolean? result = null;
        public Boolean? DialogResult
        {
            get { return this.result; }
            set
            {
                this.result = value;
                this.RaisePropertyChanged("DialogResult");
            }
        }

        public DelegateCommand CancelCommand { get; private set; }

        public WaitingDlgViewModel(IRunable target)
        {
            this.runable = target;
            // Enabled only before the first cancel and only while the job allows canceling.
            this.CancelCommand = new DelegateCommand(() =>
            {
                this.IsCanceled = true;
                this.runable.Cancel();
            },
            () => { return !IsCanceled && runable.EnableCancel; });
        }

        public void Start(object sender, EventArgs e)
        {
            if (this.runable == null)
            {
                return;
            }
            this.runable.Run();

            var updateTimer = new System.Windows.Threading.DispatcherTimer();
            updateTimer.Interval = TimeSpan.FromMilliseconds(500);
            int cnt = 0;
            updateTimer.Tick += (s, a) =>
            {
                var timer = s as DispatcherTimer;
                // cnt cycles 1, 2, 3, 4, 0, so the status shows one to four dots and then none,
                // repeating every 2.5 seconds.
                cnt = ++cnt % 5;
                string dots = string.Empty;
                for (int idx = 0; idx < cnt; idx++) dots += ". ";

                var str = !this.IsCanceled ? runable.StatusString : LocalResource.Resource.MSG_CANCELING;
                Status = string.Format("{0}  {1}", str, dots);

                // Checked after the status update, so the last text is shown before the result is
                // set.
                if (!runable.IsRunning)
                {
                    timer.Stop();
                    this.DialogResult = !this.IsCanceled;
                }
            };
            updateTimer.Start();
        }
    }
}
