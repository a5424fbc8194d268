/*
 * Shows a slice thumbnail with a loading animation while the image is fetched. On load the control
 * takes a SliceViewModel from its DataContext, listens for its "Bitmap" change, and calls
 * UpdateImage. Each UpdateImage call starts a background task that reads the view model's bitmap.
 * A 500 ms DispatcherTimer on the UI thread polls a flag and swaps the animation for the image
 * once the task has finished. A load number lets only the newest request publish its result, and
 * the shared source and flag are guarded by lock(this). Unloading raises the flag and detaches the
 * handler.
 */
namespace Sycorax.Controls
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;
    using Sycorax.ViewModel;
    using System.Drawing.Imaging;
    using System.Drawing.Drawing2D;

    using Themisto.Data;


    using prop = System.ComponentModel.PropertyChangedEventHandler;
    public partial class ThumbnaileImagerControl : UserControl
    {

        /// <summary>
        ///     Drawingオブジェクトを解放するのに使用する一時オブジェクト
        /// </summary>

        private System.Drawing.Bitmap tmpBitmap = null;

        /// <summary>
        ///     表示するのを終了するかどうかを示す値
        ///     終了する場合は、true
        /// </summary>
        private volatile bool bTermimate = false;

        /// <summary>
        ///     最後に始めた読み込みの番号
        ///     先に始めた読み込みの結果は表示しない
        /// </summary>
        private int loadNo = 0;

        /// <summary>
        /// Kept in a field so the same delegate instance can be removed again in
        /// UserControl_Unloaded.
        /// </summary>
        private prop handler;
        private SliceViewModel vm;
        private BitmapSource source;
        public ThumbnaileImagerControl()
        {
            this.InitializeComponent();

            this.handler = new PropertyChangedEventHandler(this.slice_PropertyChanged);

        }

        /// <summary>
        /// Only the "Bitmap" property starts a reload; every other property change is ignored.
        /// </summary>
        void slice_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Bitmap")
            {
                this.UpdateImage();
            }
        }

        /// <summary>
        /// このコントロールが画面上で使用可能になるとすぐ発生させます。
        /// </summary>
        /// <param name="sender">object型のセンダー</param>
        /// <param name="e">RoutedEventArgs型のパラメータ</param>
        /// <remarks>ロードイベントは、すべての子 Control オブジェクト (UIElement オブジェクトではありません) 上でトリガされます</remarks>
        private void MainGrid_Loaded(object sender, RoutedEventArgs e)
        {
            this.vm = this.DataContext as SliceViewModel;
            // DataContext must already be a SliceViewModel when the grid loads; the next line
            // dereferences vm.
            Debug.Assert(this.vm != null);
            this.vm.PropertyChanged += this.handler;
            this.UpdateImage();
            // FrameNo is zero-based, while the display is one-based and padded to four digits:
            // FrameNo 6 shows "0007".
            this.FrameNo.Text = string.Format("{0:d4}", this.vm.FrameNo + 1);
        }

        /// <summary>
        /// ビットマップイメージを作成して、表示する
        /// </summary>
        public void UpdateImage()
        {
            // The same lock is taken in the task's finally block, so the number and flag are never
            // updated halfway from both sides.
            lock (this)
            {
                this.bTermimate = false;
                // Each call takes a new number. If calls 1 and 2 happen in quick succession and
                // task 1 finishes last, it sees no == 1 but loadNo == 2, and its bitmap is
                // discarded.
                int no = ++this.loadNo;

                this.Dcm.Visibility = Visibility.Hidden;
                this.Animation.Visibility = Visibility.Visible;
                this.Animation.Show();


                // Every call creates its own timer. An earlier timer keeps ticking because the
                // flag was reset above, so it stops once the newest task finishes and shows that
                // same newest source.
                DispatcherTimer d = new DispatcherTimer();
                d.Interval = TimeSpan.FromMilliseconds(500);
                d.Tick += (s, a) =>
                    {
                        var timer = s as DispatcherTimer;
                        // The tick runs on the dispatcher thread, which is why Animation and Dcm
                        // can be touched here and not in the task. The image appears up to 500 ms
                        // after the load finishes.
                        if (this.bTermimate)
                        {
                            this.Animation.Stop();
                            this.Animation.Visibility = Visibility.Hidden;
                            // A null source means the read threw or returned null. The error
                            // bitmap is then shown at its natural size instead of stretched.
                            if (this.source == null)
                            {
                                this.source = App.ErrorBitmap;
                                this.Dcm.Stretch = System.Windows.Media.Stretch.None;
                            }
                            this.Dcm.Source = source;
                            this.Dcm.Visibility = Visibility.Visible;
                            timer.Stop();
                        }
                    };
                d.Start();


                Task.Factory.StartNew(() =>
                {
                    BitmapSource bmp = null;
                    try
                    {
                        // The read runs off the UI thread. Any exception is logged and handled
                        // like a null result, so the finally block still publishes.
                        bmp = this.vm.BitmapSouce;
                    }
                    catch (Exception e)
                    {
                        App.Logger.ErrorException(string.Format("ThumbnailImageControl UpdateImage task "), e);

                        bmp = null;
                    }
                    finally
                    {
                        lock (this)
                        {
                            // Stale requests leave source and the flag untouched, so only the
                            // newest request ends the waiting timers.
                            if (no == this.loadNo)
                            {
                                this.source = bmp;
                                this.bTermimate = true;
                            }
                        }
                    }

                });

            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Setting the flag lets a pending timer stop on its next tick instead of polling
            // forever.
            if (!this.bTermimate)
            {
                this.bTermimate = true;
            }


            if (this.tmpBitmap != null)
            {
                this.tmpBitmap.Dispose();
            }
            this.tmpBitmap = null;

            if (this.vm != null)
            {
                // Detaches the handler so the view model no longer calls into this control after
                // it is unloaded.
                this.vm.PropertyChanged -= this.handler;
            }

        }
    }

}
