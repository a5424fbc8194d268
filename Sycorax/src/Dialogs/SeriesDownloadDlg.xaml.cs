/*
 * Progress window for a CSeriesMoveClient download, with its view model. The window subscribes to
 * the client's MoveResponseChangeHandle and hands each SeriesDownloadResult to the view model's
 * Progress setter, which turns the counts into bound strings and 0–1 ratios. A 300 ms fade-in ends
 * by calling the view model's Start, which runs the client and polls it every 500 ms for an
 * animated status line. When the client reports it is no longer running, the timer stops and
 * TerminateCommand fades the window out, removes the handler and closes it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Sycorax.DICOM;
using System.Windows.Media.Animation;
using Sycorax.Common;
using Sycorax.ViewModel;
using Sycorax.Threads;

namespace Sycorax.Dialogs
{
    public class SeriesDownloadViewModel : ViewModelBase
    {
        public double SeriesProgressValue { get; set; }
        public string SeriesProgress { get; set; }
        public double FileProgressValue { get; set; }
        public string FileProgress { get; set; }

        public string Completed { get; set; }

        public string Failed { get; set; }

        public string Warning { get; set; }


        public string Remaining { get; set; }

        /// <summary>
        /// Set to true by CancelCommand; it both disables a second cancel and swaps the status text
        /// for the canceling message.
        /// </summary>
        private bool canceling = false;
        public bool IsCanceling
        {
            get
            {
                return this.canceling;
            }
            set
            {
                // PropertyChanged is raised only on a real change, so repeated sets of the same
                // value stay silent.
                if (this.IsCanceling != value)
                {
                    this.canceling = value;
                    this.RaisePropertyChanged("IsCanceling");
                }
            }
        }

        public string StatuString { get; set; }
        /// <summary>
        /// Write-only; a result with no Response resets every field to "-" or "-/-" and both ratios
        /// to 0.
        /// </summary>
        public CSeriesMoveClient.SeriesDownloadResult Progress
        {
            set
            {
                if (value.Response == null)
                {
                    Completed = "-";
                    Failed = "-";
                    Warning = "-";
                    Remaining = "-";
                    SeriesProgress = "-/-";
                    FileProgress = "-/-";

                    this.SeriesProgressValue = 0;
                    this.FileProgressValue = 0;
                }
                else
                {

                    // Response is a nullable value, so .Value is read only after null has been
                    // ruled out above.
                    Completed = value.Response.Value.Completed.ToString();
                    Failed = value.Response.Value.Failed.ToString();
                    Warning = value.Response.Value.Warning.ToString();
                    Remaining = value.Response.Value.Remaining.ToString();

                    //取得済みシリーズ数/全シリーズ数
                    SeriesProgress = string.Format("{0}/{1}", value.CompleateSeriesCount, value.TotalSeriesCount);
                    // Example: 2 of 5 series done gives "2/5" and a ratio of 0.4 for the bound
                    // progress bar.
                    this.SeriesProgressValue = ((double)value.CompleateSeriesCount) / ((double)value.TotalSeriesCount);
                    //現シリーズの取得済みイメージ数／イメージ数
                    FileProgress = string.Format("{0}/{1}", value.Response.Value.Done, value.Response.Value.Total);
                    this.FileProgressValue = ((double)value.Response.Value.Done) / ((double)value.Response.Value.Total);
                }
                // Every property is raised in both branches because the auto properties above
                // raise nothing when set.
                this.RaisePropertyChanged("Completed");
                this.RaisePropertyChanged("Failed");
                this.RaisePropertyChanged("Warning");
                this.RaisePropertyChanged("Remaining");
                this.RaisePropertyChanged("SeriesProgress");
                this.RaisePropertyChanged("FileProgress");
                this.RaisePropertyChanged("SeriesProgressValue");
                this.RaisePropertyChanged("FileProgressValue");
            }
        }

        /// <summary>
        /// Supplied by the owning dialog after construction; Start's timer calls it, so it must be
        /// set before the target stops running.
        /// </summary>
        public DelegateCommand TerminateCommand { get; set; }
        public DelegateCommand CancelCommand { get; private set; }

        private IRunable target;
        public SeriesDownloadViewModel(IRunable target)
        {
            this.target = target;
            this.Completed = "-";
            this.Failed = "-";
            this.Warning = "-";
            this.Remaining = "-";
            this.SeriesProgress = "-/-";
            this.FileProgress = "-/-";

            this.SeriesProgressValue = 0;
            this.FileProgressValue = 0;

            this.CancelCommand = new DelegateCommand(() =>
            {
                this.IsCanceling = true;
                this.target.Cancel();
            }, () =>
            {
                // Cancel is offered only while not already canceling and while the target allows
                // it.
                return !this.IsCanceling && this.target.EnableCancel;
            });
        }

        /// <summary>
        /// Has the EventHandler signature so it can be attached to the fade-in animation's
        /// Completed event; with no target it starts neither the job nor the timer.
        /// </summary>
        public void Start(object sender, EventArgs e)
        {
            if (this.target == null)
            {
                return;
            }

            this.target.Run();

            System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(500);
            int cnt = 0;
            timer.Tick += (s, a) =>
            {
                var t = s as System.Windows.Threading.DispatcherTimer;
                // cnt runs 1, 2, 3, 4, 0 and repeats, so the status gets ". " up to ". . . . " and
                // then no dots.
                cnt = (cnt + 1) % 5;
                string dots = string.Empty;
                for (int i = 0; i < cnt; i++)
                {
                    dots += ". ";
                }
                var status = this.IsCanceling ? LocalResource.Resource.MSG_CANCELING : this.target.StatusString;
                this.StatuString = string.Format("{0}  {1}", status, dots);
                this.RaisePropertyChanged("StatuString");

                if (!this.target.IsRunning)
                {
                    // The timer is stopped before TerminateCommand runs so later ticks cannot
                    // start the fade-out again.
                    t.Stop();
                    this.TerminateCommand.Execute();

                }
            };

            timer.Start();
        }
    }

    /// <summary>
    /// SeriesDownloadDlg.xaml の相互作用ロジック
    /// </summary>
    public partial class SeriesDownloadDlg : Window
    {
        /// <summary>
        /// Kept in a field so the very same delegate instance can be removed from the client in
        /// CloseWiondow.
        /// </summary>
        CSeriesMoveClient.ResponseChangeHandler handler;
        CSeriesMoveClient client;
        SeriesDownloadViewModel vm;

        public SeriesDownloadDlg(CSeriesMoveClient client)
        {
            InitializeComponent();
            this.client = client;
            this.handler = new CSeriesMoveClient.ResponseChangeHandler(OnResponseChange);
            client.MoveResponseChangeHandle += this.handler;
            this.vm = new SeriesDownloadViewModel(client);
            this.vm.TerminateCommand = new DelegateCommand(() =>
            {
                // Fades opacity from 1 to 0 over 300 ms and closes the window only when the
                // animation completes.
                DoubleAnimation doubleAnimation = new DoubleAnimation();
                doubleAnimation.From = 1;
                doubleAnimation.To = 0;
                doubleAnimation.Duration = new Duration(TimeSpan.FromMilliseconds(300));
                doubleAnimation.AutoReverse = false;
                doubleAnimation.Completed += new EventHandler(CloseWiondow);
                this.BeginAnimation(Window.OpacityProperty, doubleAnimation);
            }, () => 
            {
                return true;
            });
            this.DataContext = this.vm;

            // The download starts only after this fade-in completes, through vm.Start on
            // Completed.
            DoubleAnimation animation = new DoubleAnimation();
            animation.From = 0;
            animation.To = 1;
            animation.Duration = new Duration(TimeSpan.FromMilliseconds(300));
            animation.AutoReverse = false;
            animation.Completed += new EventHandler(this.vm.Start);
            this.BeginAnimation(Window.OpacityProperty, animation);
        }

        private void CloseWiondow(object sender, EventArgs e)
        {
            // Unsubscribing before closing stops the client from pushing progress into this closed
            // window's view model.
            this.client.MoveResponseChangeHandle -= this.handler;
            this.Close();
        }

        private void OnResponseChange(CSeriesMoveClient.SeriesDownloadResult result)
        {
            this.vm.Progress = result;
        }

        private void ThisWindow_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Lets the window be dragged by holding the left mouse button anywhere on it.
            this.DragMove();
        }
    }
}
