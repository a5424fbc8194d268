using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

using Sycorax.Common;
using Sycorax.ViewModel;
using ctrl = Sycorax.Controls;
using Sycorax.Model;
namespace Sycorax.Controls
{
    /// <summary>
    /// DcmImageControl.xaml の相互作用ロジック
    /// </summary>
    public partial class DcmImageControl : UserControl
    {

        /// <summary>
        /// Maps a bool to an opacity: true gives 1.0 and false gives 0.4.
        /// </summary>
        public class ActiveOpacityConverter : System.Windows.Data.IValueConverter
        {
            # region IValueConverter メンバ

            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // The value must be a boxed bool: another type throws InvalidCastException, and
                // null throws NullReferenceException when it is unboxed.
                bool bActive = (bool)value;
                return bActive ? 1.0 : 0.4;
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // Bindings that use this converter must be one-way, because a value pushed back
                // from the target throws here.
                throw new NotSupportedException();
            }

            #endregion
        }

        #region DependencyProperty

        // 四隅の色つきボーダー
        public static readonly DependencyProperty BorderColorProperty;

        /// <summary>
        /// Registered in the static constructor with the default "Transparent". The callback writes
        /// the new value back into the property that already holds it, so WPF raises no further
        /// change.
        /// </summary>
        private static void BorderColor_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            DcmImageControl ctrl = (DcmImageControl)o;
            ctrl.BorderColor = (String)e.NewValue;
        }
        

        public string BorderColor
        {
            get
            {
                return (string)GetValue(BorderColorProperty);
            }
            set
            {
                SetValue(BorderColorProperty, value);
            }
        }

        // リファレンスラインY軸の色
        public static readonly DependencyProperty RefLineYColorProperty;
            
        /// <summary>
        /// Default "Blue". Like the other color callbacks, it only echoes the new value back into
        /// the property.
        /// </summary>
        private static void RefLineYColor_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            DcmImageControl ctrl = (DcmImageControl)o;
            ctrl.RefLineYColor = (String)e.NewValue;
        }

        public string RefLineYColor
        {
            get
            {
                return (string)GetValue(RefLineYColorProperty);
            }
            set
            {
                SetValue(RefLineYColorProperty, value);
            }
        }

        //リファレンスラインx軸の色
        public static readonly DependencyProperty RefLineXColorProperty;
            
        private static void RefLineXColor_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            DcmImageControl ctrl = (DcmImageControl)o;
            ctrl.RefLineXColor = (String)e.NewValue;
        }
        public string RefLineXColor
        {
            get
            {
                return (string)GetValue(RefLineXColorProperty);
            }
            set
            {
                SetValue(RefLineXColorProperty, value);
            }
        }

        //  ラインの位を画像サイズ1としたときの割合で指定
        public static readonly DependencyProperty RefLinePostionXProperty;

        /// <summary>
        /// Besides storing the fraction, redraws both lines through UpdateRefLine. That call does
        /// nothing until Loaded has given the canvas a Width and Height.
        /// </summary>
        private static void PositionX_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            DcmImageControl ctrl = (DcmImageControl)o;
            ctrl.RefLinePostionX = (Double)e.NewValue;
            ctrl.UpdateRefLine();
        }
        /// <summary>
        /// Fraction of the reference canvas width where the vertical line RefLineY sits: the
        /// default 0.5 on a 512-wide canvas gives x = 256. Only the drag code in
        /// ImageCanvas_MouseMove clamps it to 0..1.
        /// </summary>
        public double RefLinePostionX
        {
            get
            {
                return (double)GetValue(RefLinePostionXProperty);
            }
            set
            {
                SetValue(RefLinePostionXProperty, value);
            }
        }

        //  ラインの位を画像サイズ1としたときの割合で指定
        public static readonly DependencyProperty RefLinePostionYProperty;
            
        private static void PositionY_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            DcmImageControl ctrl = (DcmImageControl)o;
            ctrl.RefLinePostionY = (Double)e.NewValue;
            ctrl.UpdateRefLine();
        }
        /// <summary>
        /// Fraction of the canvas height for the horizontal line RefLineX: 0.25 on a 400-high
        /// canvas gives y = 100.
        /// </summary>
        public double RefLinePostionY
        {
            get
            {
                return (double)GetValue(RefLinePostionYProperty);
            }
            set
            {
                SetValue(RefLinePostionYProperty, value);
            }
        }

        //  ラインの表示／非表示
        public static readonly DependencyProperty RefLineVisibilityProperty;

        /// <summary>
        /// Default Visible. Besides visibility, it gates hit testing in GetHitLineType and the
        /// stroke update in OnScaleChangeEvent.
        /// </summary>
        private static void RefLineVisibility_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            DcmImageControl ctrl = (DcmImageControl)o;
            ctrl.RefLineVisibility = (Visibility)e.NewValue;
        }
        public Visibility RefLineVisibility
        {
            get
            {
                return (Visibility)GetValue(RefLineVisibilityProperty);
            }
            set
            {
                SetValue(RefLineVisibilityProperty, value);
            }
        }

        public static readonly DependencyProperty CineModeProperty;


        /// <summary>
        /// Resets lastRender so that, after cine is switched on, the first frame step waits a full
        /// renderInterval instead of firing at once from an old timestamp.
        /// </summary>
        private static void CineModeProperty_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            DcmImageControl ctrl = (DcmImageControl)o;
            ctrl.lastRender = DateTime.Now;
            ctrl.SetCurrentValue(CineModeProperty, (bool)e.NewValue);
        }

        public bool CineMode
        {
            get { return (bool)GetValue(CineModeProperty); }
            set { SetValue(CineModeProperty, value); }
        }

        public static readonly DependencyProperty CineSpeedProperty;

        private static void CineSpeedProperty_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            DcmImageControl ctrl = (DcmImageControl)o;
            ctrl.SetCurrentValue(CineSpeedProperty, (double)e.NewValue);
            // Maps CineSpeed linearly onto a delay between CineMinSpeed (100 ms at speed 0) and
            // CineMaxSpeed (10 ms at speed 1). Speed 0.5 gives 100 - 0.5 * 90 = 55 ms and speed
            // 0.8 gives 100 - 72 = 28 ms. Values outside 0..1 are not clamped.
            ctrl.renderInterval = (int)(CineMinSpeed - ctrl.CineSpeed * (CineMinSpeed - CineMaxSpeed));
        }

        public double CineSpeed
        {
            get { return (double)GetValue(CineSpeedProperty); }
            set { SetValue(CineSpeedProperty, value); }
        }

        /// <summary>
        /// Each access returns a new converter. The converter keeps no state, so instances are
        /// interchangeable.
        /// </summary>
        public static ActiveOpacityConverter Converter
        {
            get
            {
                return new ActiveOpacityConverter();
            }
        }

        #endregion

        #region field

        /// <summary>
        /// Static command that the static constructor gives Ctrl+C. The instance constructor binds
        /// a separate per-control command with the same gesture to the copy handler.
        /// </summary>
        public static RoutedCommand CopyToClipbordCommand;
        /// <summary>
        /// Handlers are kept in fields so that UserControl_Unloaded removes the very delegate
        /// instances Loaded added. The same holds for VmPropertyChangeHandler,
        /// scaleChangeEventHandler and renderingHandler.
        /// </summary>
        PropertyChangedEventHandler _MouseSatatuChangeHandler;
        PropertyChangedEventHandler VmPropertyChangeHandler;
        /// <summary>
        /// Created in UserControl_Loaded. IsMouseSetting and every forwarding handler dereference
        /// it, so they rely on Loaded having run.
        /// </summary>
        private MouseEvenManager mouseEventManager;
        private System.Drawing.Bitmap currentBmp;
        /// <summary>
        /// Set from DataContext in UserControl_Loaded and read by most handlers. It keeps pointing
        /// at the previous view model until Loaded runs again.
        /// </summary>
        private ImageViewModelBase vm;
        /// <summary>
        /// Cine delay bounds in milliseconds, set to 100 and 10 in the static constructor.
        /// CineMinSpeed holds the longer delay, so speed 0 maps to it.
        /// </summary>
        private static double CineMinSpeed;
        private static double CineMaxSpeed;
        /// <summary>
        /// Reference line width in screen pixels. OnScaleChangeEvent divides it by the zoom so the
        /// lines keep this on-screen width at any scale.
        /// </summary>
        public static double ReflineThickness = 2;
        /// <summary>
        /// Delay for the default CineSpeed of 0.5. The static constructor has already set both
        /// bounds, so this is 100 - 0.5 * 90 = 55 ms.
        /// </summary>
        int renderInterval = (int)(CineMinSpeed - 0.5 * (CineMinSpeed - CineMaxSpeed));
        private DateTime lastRender = DateTime.Now;
        #endregion

        /// <summary>
        /// Attached to CompositionTarget.Rendering in Loaded, so it runs once per rendered frame
        /// and playback is limited by the render rate as well as by renderInterval. If renders
        /// arrive every 16 ms and the delay is 55 ms, the image advances on every fourth render.
        /// </summary>
        private void CompositionTarget_Rendering(object sender, EventArgs e)
        {
            if (CineMode)
            {
                DateTime now = DateTime.Now;
                if ((now - lastRender).TotalMilliseconds > renderInterval)
                {
                    // MoveFrame(1) wraps from the last slice to frame 0, so playback loops until
                    // cine is switched off.
                    MoveFrame(1);
                    lastRender = now;
                }
            }
        }

        public DcmImageControl()
        {
            InitializeComponent();
            
            // The command is bound in this control's CommandBindings, so Ctrl+C copies this view
            // while focus is inside it.
            RoutedCommand SeriesCopyCommand = new RoutedCommand();
            SeriesCopyCommand.InputGestures.Add(new KeyGesture(Key.C, ModifierKeys.Control));
            CommandBindings.Add(
                new CommandBinding(SeriesCopyCommand, CopyToClipbordCommand_Executed)
                );
            
            _MouseSatatuChangeHandler = new PropertyChangedEventHandler(MouseStatus_PropertyChanged);
            Loupe.Visibility = Visibility.Hidden;
            VmPropertyChangeHandler = new PropertyChangedEventHandler(vm_PropertyChanged);
            scaleChangeEventHandler = new EventHandler(OnScaleChangeEvent);
            
            // The cursors are static and only the first instance loads them; later instances reuse
            // them.
            if (HoriLineOverCursor == null)
            {
                HoriLineOverCursor = Util.GetCursor("HO_LINE_OVER");
            }
            
            if (HoriLineGrabCursor == null)
            {
                HoriLineGrabCursor = Util.GetCursor("HO_LINE_MOVE");
            }
            
            if (VerLineOverCursor == null)
            {
                VerLineOverCursor = Util.GetCursor("VE_LINE_OVER");
            }
            
            if (VerLineGrabCursor == null)
            {
                VerLineGrabCursor = Util.GetCursor("VE_LINE_MOVE");
            }
            
            if (CrossLineOverCursor == null)
            {
                CrossLineOverCursor = Util.GetCursor("CROSS_LINE_OVER");
            }
            
            if (CrossLineGrabCursor == null)
            {
                CrossLineGrabCursor = Util.GetCursor("CROSS_LINE_MOVE");
            }
            // Kept in a field so that Unloaded detaches exactly the delegate Loaded attached.
            renderingHandler = new EventHandler(CompositionTarget_Rendering);

            // A host that keeps this control for another view model (a tab control does) sets it
            // up again for the new one.
            DataContextChanged += (s, e) =>
            {
                // A non-null vm means Loaded has run for the old view model. Calling Unloaded
                // first removes the handlers still registered on that old vm.
                if (IsLoaded && vm != null && e.NewValue is ImageViewModelBase)
                {
                    UserControl_Unloaded(this, null);
                    // Loaded sets the canvases' rotation and flip only when the new view has one
                    DrawingCanvas.RenderTransform = ReflineCanvas.RenderTransform = Transform.Identity;
                    // the image takes the new view model after this event: set up once it is laid out
                    Dispatcher.BeginInvoke(new Action(() => { if (IsLoaded && DataContext == e.NewValue) UserControl_Loaded(this, null); }),
                        System.Windows.Threading.DispatcherPriority.Loaded);
                }
            };
        }


        /// <summary>
        /// Runs before any instance exists, so CineMinSpeed and CineMaxSpeed are set before the
        /// instance initializer of renderInterval reads them.
        /// </summary>
        static DcmImageControl()
        {
            BorderColorProperty =
                DependencyProperty.Register("BorderColor", typeof(string),
                typeof(DcmImageControl),
                new PropertyMetadata("Transparent", new PropertyChangedCallback(BorderColor_PropertyChanged)));
            RefLineYColorProperty =
                DependencyProperty.Register("RefLineYColor", typeof(string),
                typeof(DcmImageControl),
                new PropertyMetadata("Blue", new PropertyChangedCallback(RefLineYColor_PropertyChanged)));
            RefLineXColorProperty =
                DependencyProperty.Register("RefLineXColor", typeof(string),
                typeof(DcmImageControl),
                new PropertyMetadata("Green", new PropertyChangedCallback(RefLineXColor_PropertyChanged)));
            // Both position defaults of 0.5 put the reference lines through the centre of the
            // image.
            RefLinePostionXProperty =
                DependencyProperty.Register("RefLinePostionX", typeof(double),
                typeof(DcmImageControl),
                new PropertyMetadata(0.5, new PropertyChangedCallback(PositionX_PropertyChanged)));
            RefLinePostionYProperty =
                DependencyProperty.Register("RefLinePostionY", typeof(double),
                typeof(DcmImageControl),
                new PropertyMetadata(0.5, new PropertyChangedCallback(PositionY_PropertyChanged)));
            RefLineVisibilityProperty =
                DependencyProperty.Register("RefLineVisibility", typeof(Visibility),
                typeof(DcmImageControl),
                new PropertyMetadata(Visibility.Visible, new PropertyChangedCallback(RefLineVisibility_PropertyChanged))); 

                CineModeProperty =
                DependencyProperty.Register("CineMode", typeof(bool), typeof(DcmImageControl),
                new PropertyMetadata(false, new PropertyChangedCallback(CineModeProperty_PropertyChanged)));
            CineSpeedProperty =
                DependencyProperty.Register("CineSpeed", typeof(double), typeof(DcmImageControl),
                new PropertyMetadata(0.5, new PropertyChangedCallback(CineSpeedProperty_PropertyChanged)));
            CopyToClipbordCommand = new RoutedCommand();

            CineMinSpeed = 100;
            CineMaxSpeed = 10;
            CopyToClipbordCommand.InputGestures.Add(new KeyGesture(Key.C, ModifierKeys.Control));
                                
        }
        
        /// <summary>
        /// Last pointer position on ReflineCanvas during a line drag. Each MouseMove measures its
        /// step from here and then stores the new point.
        /// </summary>
        Point LineDownPosition = new Point();
        
        /// <summary>
        /// Reports mouseEventManager.IsSetting. While it is true, the move and left-button handlers
        /// pass input straight to the manager and the keyboard shortcuts below are skipped.
        /// </summary>
        private bool IsMouseSetting()
        {
            return mouseEventManager.IsSetting;
        }
        
        private void OnKeyDownEvent(object sender, KeyEventArgs e)
        {
            // Alt arrives as a system key, so it is read from SystemKey. The loupe opens only when
            // no setting is in progress, the pointer is over the image, the loupe is hidden and
            // cine is off.
            if (e.SystemKey == Key.RightAlt || e.SystemKey == Key.LeftAlt)
            {
                if (!IsMouseSetting() && bMouseInside &&
                    Loupe.Visibility == System.Windows.Visibility.Hidden)
                {
                    if (CineMode == false)
                    {
                        ShowLoupeImage(ImageViewModelBase.LoupeMagnificationValue);
                        Loupe.Visibility = System.Windows.Visibility.Visible;
                    }
                }
                return;
            }

            // ImeProcessedKey catches Space while an input method editor is handling the
            // keystroke.
            if (e.Key == Key.Space || e.ImeProcessedKey == Key.Space)
            {
                if (IsMouseSetting() || Loupe.Visibility == System.Windows.Visibility.Visible || CineMode)
                    return;

                // A single press moves one frame and auto-repeat jumps MousePaging.SkipFrameValue
                // frames; Shift reverses the direction.
                int skip = 1;
                if (e.IsRepeat)
                    skip = MousePaging.SkipFrameValue;
                
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                    MoveFrame(-skip);
                else
                    MoveFrame(skip);
            }
            
            else if (e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Up || e.Key == Key.Down)
            {
                if (IsMouseSetting() || Loupe.Visibility == System.Windows.Visibility.Visible || CineMode)
                    return;
                
                // Each arrow key moves the content offset by 1. The new offset goes to vm.Offset,
                // which Loaded restores when the view is shown again.
                if (e.Key == Key.Up)
                    this.Viewer.ContentOffsetY += 1;
                else if (e.Key == Key.Down)
                    this.Viewer.ContentOffsetY -= 1;
                else if (e.Key == Key.Right)
                    this.Viewer.ContentOffsetX -= 1;
                else if (e.Key == Key.Left)
                    this.Viewer.ContentOffsetX += 1;
                
                vm.Offset = new Point(Viewer.ContentOffsetX, Viewer.ContentOffsetY);
            }
            
            else if (e.Key == Key.OemPlus || e.Key == Key.OemMinus)
            {
                if (IsMouseSetting() || Loupe.Visibility == System.Windows.Visibility.Visible || CineMode)
                    return;

                // Zooms by 10% of the current scale: 2.0 becomes 2.2 with plus and 1.8 with minus.
                // The steps are not symmetric, so minus then plus from 2.0 ends at 1.98.
                double magni = (e.Key == Key.OemPlus) ?
                    this.Viewer.ContentScale + 0.1 * this.Viewer.ContentScale :
                    this.Viewer.ContentScale - 0.1 * this.Viewer.ContentScale;

                this.Viewer.ZoomTo(magni);
            }
            
            else if (e.Key == Key.Delete)
            {
                // Delete removes only the last entry of vm.Annotations. All elements leave the
                // canvas first, so the removed annotation's element goes too; the rest are then
                // drawn again at the current scale and transformation.
                if (!IsMouseSetting() && vm.HasAnnotation == true)
                {
                    foreach (IAnnotation a in vm.Annotations)
                    {
                        a.RemoveElement(this.DrawingCanvas);
                    }
                
                    // 最新のデータを削除
                    vm.Annotations.RemoveLast();
                
                    // 再表示
                    foreach (IAnnotation a in vm.Annotations)
                    {
                        a.AddElement(this.DrawingCanvas, Viewer.ContentScale, vm.Transformation, true);
                    }
                }
            }
            else if (e.Key == Key.Escape)
            {
                // Escape only cancels a setting the manager has in progress; otherwise it does
                // nothing.
                if (IsMouseSetting())
                {
                    mouseEventManager.Reset();
                }
            }
            else if (e.Key == Key.P)
            {
                // P toggles cine even while the loupe is visible or a setting is in progress.
                this.CineMode = !this.CineMode;
            }
        }
        
        private void OnKeyUpEvent(object sender, KeyEventArgs e)
        {
            if (e.SystemKey == Key.RightAlt || e.SystemKey == Key.LeftAlt)
            {
                // Releasing Alt closes the loupe unless the canvas holds mouse capture.
                if (!this.ImageCanvas.IsMouseCaptured &&
                    Loupe.Visibility == System.Windows.Visibility.Visible)
                {
                    HideLoupe();
                }
            }
        }
        
        EventHandler scaleChangeEventHandler;
        
        /// <summary>
        /// Pushes the viewer's scale to all four rulers and keeps the reference lines
        /// ReflineThickness screen pixels wide: at scale 4 the stroke becomes 2 / 4 = 0.5 canvas
        /// units. vm.Scale is written only when it differs.
        /// </summary>
        private void OnScaleChangeEvent(object sender, EventArgs e)
        {
            double scale = Viewer.ContentScale;
            TopRuler.Scale = scale;
            BottomRuler.Scale = scale;
            LeftRuler.Scale = scale;
            RightRuler.Scale = scale;
            if (RefLineVisibility == Visibility.Visible)
            {
                this.RefLineX.StrokeThickness = ReflineThickness / scale;
                this.RefLineY.StrokeThickness = ReflineThickness / scale;
            }
            if (vm.Scale != scale)
                vm.Scale = scale;

        }
        /// <summary>
        /// Set by MouseEnter and MouseLeave, so that Alt opens the loupe only while the pointer is
        /// over the image.
        /// </summary>
        private bool bMouseInside;
        static Cursor HoriLineOverCursor = null;
        static Cursor HoriLineGrabCursor = null;
        static Cursor VerLineOverCursor = null;
        static Cursor VerLineGrabCursor = null;
        static Cursor CrossLineOverCursor = null;
        static Cursor CrossLineGrabCursor = null;

        /// <summary>
        /// Order of checks: cine ignores moves, a held Alt moves the loupe, and a released Alt
        /// hides it. After that, a grabbed reference line is dragged, or the cursor shows a hovered
        /// line, or the move goes to mouseEventManager.
        /// </summary>
        private void ImageCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (CineMode)
            {
                return;
            }
            if (!IsMouseSetting() && 
                (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt)))
            {
                // Focus goes to the canvas so that following key events, including the Alt
                // release, are delivered there.
                Keyboard.Focus(ImageCanvas);
                ShowLoupeImage(ImageViewModelBase.LoupeMagnificationValue);
                return;
            }

            if (!Keyboard.IsKeyDown(Key.LeftAlt) && !Keyboard.IsKeyDown(Key.RightAlt) &&
                Loupe.Visibility == System.Windows.Visibility.Visible)
            {
                HideLoupe();
            }
            
            if (IsMouseSetting() == false)
            {
                // With no line grabbed, a hovered line only changes the cursor. The move reaches
                // the mouse manager only when no line is under the pointer.
                if (LineGrab == RefLineType.None)
                {
                    FrameworkElement element = (FrameworkElement)sender;
                    RefLineType lineType = GetHitLineType(e);
                    if (lineType != RefLineType.None)
                    {
                        if (lineType == RefLineType.LineX)
                            element.Cursor = HoriLineOverCursor;
                        else if (lineType == RefLineType.LineY)
                            element.Cursor = VerLineOverCursor;
                        else
                            element.Cursor = CrossLineOverCursor;
                    }
                    else
                    {
                        element.Cursor = null;

                        mouseEventManager.OnMouseMove(sender, e);
                    }

                }
                else
                {
                    // ラインの移動
                    Point ptNew = e.GetPosition(this.ReflineCanvas);
                    // The pointer is clamped to the canvas, so a captured drag outside the image
                    // cannot push a line past the edge.
                    if (ptNew.Y > ReflineCanvas.Height)
                        ptNew.Y = ReflineCanvas.Height;
                    if (ptNew.Y < 0) ptNew.Y = 0;
                    if (ptNew.X > ReflineCanvas.Width)
                        ptNew.X = ReflineCanvas.Width;
                    if (ptNew.X < 0) ptNew.X = 0;

                    // diff is the old point minus the new one, so subtracting its fraction moves
                    // the line with the pointer. On a 512-wide canvas, a move from x 256 to 306
                    // gives diff.X = -50 and RefLinePostionX = 0.5 + 50/512 ≈ 0.598.
                    Vector diff = LineDownPosition - ptNew;
                    double newX = RefLinePostionX;
                    newX -= diff.X / this.ReflineCanvas.Width;
                    if (newX > 1)
                        newX = 1;
                    if (newX < 0)
                        newX = 0;

                    double newY = RefLinePostionY;
                    newY -= diff.Y / this.ReflineCanvas.Height;
                    if (newY > 1)
                        newY = 1;
                    if (newY < 0)
                        newY = 0;

                    // The LineY flag (vertical line) moves along X and LineX (horizontal line)
                    // along Y; a grab at the crossing has both flags and moves both. Each
                    // assignment redraws through the property callback.
                    if ((LineGrab & RefLineType.LineY) == RefLineType.LineY)
                        RefLinePostionX = newX;
                    if ((LineGrab & RefLineType.LineX) == RefLineType.LineX)
                        RefLinePostionY = newY;

                    LineDownPosition = ptNew;
                }
            }
            else
                mouseEventManager.OnMouseMove(sender, e);
        }
        
        /// <summary>
        /// value is the loupe magnification relative to the current zoom, and a zero product
        /// returns before the division below. With LoupeSize 200, value 2 and scale 1.5, magni is 3
        /// and the clip is 200 / 3 ≈ 66.67, truncated to 66 image pixels square around the pointer.
        /// </summary>
        private void ShowLoupeImage(double value)
        {
            double magni = value * Viewer.ContentScale;
            if (magni == 0)
            {
                return;
            }
            // The cursor is hidden while the loupe shows; HideLoupe brings back the arrow.
            this.Cursor = Cursors.None;
            Point pt = Mouse.GetPosition(ImageCanvas);
            int LoupeSize = vm.LoupeSize;
            // 虫眼鏡の移動
            Canvas.SetLeft(this.Loupe, pt.X - (LoupeSize / 2));
            Canvas.SetTop(this.Loupe, pt.Y - (LoupeSize / 2));
            
            // 虫眼鏡の画像作成
            Point dcmPoint = Mouse.GetPosition(dcmImage);

            double pixels = (double)LoupeSize / magni;
            System.Drawing.Rectangle rect = new System.Drawing.Rectangle((int)(dcmPoint.X - pixels / 2),
                (int)(dcmPoint.Y - pixels / 2), (int)pixels, (int)pixels);
            var clipped = ImagingUtil.Clip(vm.CurrentImage, rect);

            this.LoupeImage.Source = clipped;
            this.Loupe.Visibility = System.Windows.Visibility.Visible;
        }
        
        /// <summary>
        /// Hides the loupe and restores the arrow cursor that ShowLoupeImage hid.
        /// </summary>
        private void HideLoupe()
        {
            Loupe.Visibility = System.Windows.Visibility.Hidden;
            this.Cursor = Cursors.Arrow;
        }
                
        /// <summary>
        /// リファレンスラインを RefLinePostionX/Y の位置に置く
        /// </summary>
        private void UpdateRefLine()
        {
            double w = this.ReflineCanvas.Width;
            double h = this.ReflineCanvas.Height;
            // Width and Height stay NaN until Loaded assigns the display size, so position changes
            // before that only store the fraction.
            if (double.IsNaN(w) || double.IsNaN(h))
                return;
            this.RefLineX.X1 = 0;
            this.RefLineX.X2 = w;
            // RefLineX spans the full width at RefLinePostionY of the height; RefLineY is the
            // vertical counterpart at RefLinePostionX of the width.
            this.RefLineX.Y1 = this.RefLineX.Y2 = RefLinePostionY * h;
            this.RefLineY.Y1 = 0;
            this.RefLineY.Y2 = h;
            this.RefLineY.X1 = this.RefLineY.X2 = RefLinePostionX * w;
        }

        /// <summary>
        /// Returns which lines are under the pointer as flags: LineY near the vertical line, LineX
        /// near the horizontal one, and both at their crossing.
        /// </summary>
        private RefLineType GetHitLineType(MouseEventArgs e)
        {
            if (RefLineVisibility != Visibility.Visible)
                return RefLineType.None;

            RefLineType ret = RefLineType.None;
            Point pt = e.GetPosition(this.ReflineCanvas);
            double x = 0, y = 0;

            x = RefLinePostionX * this.ReflineCanvas.ActualWidth;
            y = RefLinePostionY * this.ReflineCanvas.ActualHeight;

            // A tolerance of 5 screen pixels in canvas units: at scale 2 the band is ±2.5 units,
            // and at scale 0.5 it is ±10.
            double minDelta = 5 / Viewer.ContentScale;

            if (pt.X > x - minDelta && pt.X < x + minDelta)
                ret |= RefLineType.LineY;

            if (pt.Y > y - minDelta && pt.Y < y + minDelta)
                ret |= RefLineType.LineX;

            return ret;
        }

        /// <summary>
        /// Bit flags, so a crossing hit holds LineX | LineY = 3.
        /// </summary>
        enum RefLineType
        {
            None  = 0,
            LineX = 0x01,
            LineY = 0x02,
        }
        /// <summary>
        /// Mouse down event handler.
        /// </summary>
        private void ImageCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Focus is taken first, so keyboard shortcuts reach this view even when the click
            // itself is then ignored.
            Keyboard.Focus(ImageCanvas);
            if (Loupe.Visibility == System.Windows.Visibility.Visible  || CineMode == true)
                return;

            // A click with Ctrl held neither grabs a line nor reaches the mouse manager.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                return;

            if (IsMouseSetting() == false)
            {
                RefLineType lineType = GetHitLineType(e);
                if (lineType != RefLineType.None)
                {
                    FrameworkElement element = sender as FrameworkElement;
                    if (lineType == RefLineType.LineX)
                        element.Cursor = HoriLineGrabCursor;
                    else if (lineType == RefLineType.LineY)
                        element.Cursor = VerLineGrabCursor;
                    else
                        element.Cursor = CrossLineGrabCursor;

                    // LineGrab keeps the grabbed flags until the button comes up. Capture keeps
                    // moves arriving at this element while the pointer is outside it.
                    LineGrab = lineType;
                    LineDownPosition = e.GetPosition(this.ReflineCanvas);
                    element.CaptureMouse();
                }
                else
                {
                    mouseEventManager.OnMouseLeftButtonDown(sender, e);

                }
            }
            else
                mouseEventManager.OnMouseLeftButtonDown(sender, e);

        }
        
        /// <summary>
        /// Mouse up event handler.
        /// </summary>
        private void ImageCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement ele = sender as FrameworkElement;
            if (IsMouseSetting())
            {
                mouseEventManager.OnMouseLeftButtonUp(sender, e);
            }
            else
            {
                // Ends a drag started in MouseLeftButtonDown: capture is released and LineGrab
                // cleared, so later moves go back to hover testing.
                if (LineGrab != RefLineType.None)
                {
                    ele.ReleaseMouseCapture();
                    LineGrab = RefLineType.None;
                }
            }
            // Resets the control-level cursor, including the one ShowLoupeImage hides.
            this.Cursor = null;
        }
        /// <summary>
        /// Flags of the reference lines being dragged; None when no drag is active.
        /// </summary>
        RefLineType LineGrab;

        /// <summary>
        /// While a setting is in progress, a right press does nothing here. Otherwise the context
        /// menu opens when the right button's tool is AnnotationDelete or left Shift is held (the
        /// right Shift key is not checked), and every other press goes to the manager.
        /// </summary>
        private void ImageCanvas_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            Keyboard.Focus(ImageCanvas);
            if (CineMode == true)
                return;

            if (IsMouseSetting() == false)
            {
                if (mouseEventManager.Right == MouseStatusViewModel.MouseState.AnnotationDelete)
                {
                    ShowContextMenu();
                }
                else
                {
                    if (Keyboard.IsKeyDown(Key.LeftShift))
                    {
                        ShowContextMenu();
                    }
                    else
                    {
                        mouseEventManager.OnMouseRightButtonDown(sender, e);
                    }
                }
            }
        }

        private void ShowContextMenu()
        {
            // SyncebleContextMenu is used when vm.EnbableSync is true and ImageContextMenu
            // otherwise. FindResource throws if the key cannot be found.
            ContextMenu ctxMenu =
                (vm.EnbableSync) ?
                (ContextMenu)FindResource("SyncebleContextMenu") :
                (ContextMenu)FindResource("ImageContextMenu");
            // reset first: the sync flags are shared by all views and notify no one
            ctxMenu.DataContext = null;
            ctxMenu.DataContext = this.DataContext;
            ctxMenu.IsOpen = true;
        }

        private void ImageCanvas_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Except during cine, the right-button release always goes to the manager, with or
            // without a setting in progress.
            if (CineMode == true)
                return;
            mouseEventManager.OnMouseRightButtonUp(sender, e);
            this.Cursor = null;
        }

        private void ImageCanvas_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (IsMouseSetting() == true || CineMode == true)
                return;

            // With the loupe open, the wheel changes magnification instead of paging. Values cycle
            // 1..10: up from 10 wraps to 1, and down from 1 reaches 0 and wraps to 10.
            // LoupeMagnificationValue is static, so the new value applies to every view.
            if (this.Loupe.Visibility == System.Windows.Visibility.Visible)
            {
                double LoupeMagnifyValue = ImageViewModelBase.LoupeMagnificationValue;
                if (e.Delta > 0)
                {
                    LoupeMagnifyValue++;
                    if (LoupeMagnifyValue > 10)
                        LoupeMagnifyValue = 1;
                }
                else
                {
                    LoupeMagnifyValue += -1;
                    if (LoupeMagnifyValue <= 0)
                        LoupeMagnifyValue = 10;
                }
                ImageViewModelBase.LoupeMagnificationValue = LoupeMagnifyValue;
                ShowLoupeImage(LoupeMagnifyValue);
            }
            else
            {
                // One frame per wheel event, or MousePaging.SkipFrameValue with Shift; a negative
                // Delta pages backwards.
                int skip = 1;
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                    skip = MousePaging.SkipFrameValue;
                if (e.Delta < 0)
                    skip = -skip;

                MoveFrame(skip);
            }
        }

        /// <summary>
        /// Load the window.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Design mode has no view model, so setup is skipped.
            if (Util.IsDesignMode() == true)
                return;
            
            // Changes in mouse tool assignment go to MouseStatus_PropertyChanged, which
            // reconfigures the manager.
            App.MouseStatus.PropertyChanged += _MouseSatatuChangeHandler;
            // My View model
            vm = this.DataContext as ImageViewModelBase;
            if (vm == null)
            {
                // Setup cannot continue without an ImageViewModelBase, so another DataContext
                // throws here.
                throw new System.ApplicationException("ViewModel is null");
            }
            // Mouse event handler
            mouseEventManager = new MouseEvenManager(dcmImage, this.Viewer, DrawingCanvas);
            
            // Applies the current tool assignment to the new manager before any input arrives.
            mouseEventManager.OnMouseStatusChange(vm);

            // setup view model
            vm.PropertyChanged += VmPropertyChangeHandler;
            Viewer.ContentScaleChanged += scaleChangeEventHandler;

            // Both overlay canvases take the display size, so position fractions and annotations
            // map onto image coordinates. UpdateRefLine can draw only after this.
            DrawingCanvas.Width = this.vm.ImageInfo.DisplayWidth;
            DrawingCanvas.Height = this.vm.ImageInfo.DisplayHeight;
            ReflineCanvas.Width = this.vm.ImageInfo.DisplayWidth;
            ReflineCanvas.Height = this.vm.ImageInfo.DisplayHeight;
            UpdateRefLine();
            
            // setup original size
            if (vm.Scale == -1)
            {
                // A vm.Scale of -1 means no scale is stored, so the image is fitted to the viewer
                // instead of restoring scale and offset.
                Viewer.ScaleToFit();
            }
            else
            {
                Viewer.ContentScale = vm.Scale;
                this.Viewer.ContentOffsetX = vm.Offset.X;
                this.Viewer.ContentOffsetY = vm.Offset.Y;
                // the rulers take the scale even when it did not change
                OnScaleChangeEvent(this.Viewer, EventArgs.Empty);
            }
            
            // setup annotation
            if (vm.HasAnnotation == true)
            {
                // Annotations are drawn here with true as the last argument, whatever
                // vm.ShowAnnotation holds.
                foreach (IAnnotation a in vm.Annotations)
                {
                    a.AddElement(this.DrawingCanvas, Viewer.ContentScale, vm.Transformation, true);
                }
            }
            
            if (vm.Transformation.FlipHorizontal || vm.Transformation.FlipVertical || vm.Transformation.Rotate != 0)
            {
                RotateFlip();
            }
            // The cine handler is attached last, once vm and the viewer are set up.
            CompositionTarget.Rendering += renderingHandler;
        }

        EventHandler renderingHandler;

        /// <summary>
        /// Each annotation receives vm.Transformation. Both canvases share one group that mirrors
        /// and then rotates, so annotations and reference lines turn together.
        /// </summary>
        private void RotateFlip()
        {
            foreach (IAnnotation a in vm.Annotations)
            {
                a.Transform = vm.Transformation;
            }
            
            TransformGroup myTransformGroup = new TransformGroup();
            // A factor of -1 mirrors an axis: FlipHorizontal gives ScaleX -1 and FlipVertical
            // gives ScaleY -1.
            myTransformGroup.Children.Add(new ScaleTransform(vm.Transformation.FlipHorizontal ? -1 : 1, vm.Transformation.FlipVertical ? -1 : 1));
            // Rotate is taken in degrees, as RotateTransform expects.
            myTransformGroup.Children.Add(new RotateTransform(vm.Transformation.Rotate));
            
            this.DrawingCanvas.RenderTransform = myTransformGroup;
            this.ReflineCanvas.RenderTransform = myTransformGroup;
        }
        

        private void vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // フレーム切り替わり時のイベント
            switch(e.PropertyName)
            {
                case "SelectedFrameNo":
                    // マウスまたがり判定
                    mouseEventManager.OnFrameChange();
                    // On a frame change the canvas is rebuilt with vm.ShowAnnotation passed
                    // through. The CurrentAnnotation case below adds elements only when
                    // ShowAnnotation is true.
                    this.DrawingCanvas.Children.Clear();
                    if (vm.HasAnnotation == true)
                    {
                        foreach (IAnnotation a in vm.Annotations)
                        {
                            a.AddElement(this.DrawingCanvas, Viewer.ContentScale, vm.Transformation, vm.ShowAnnotation);
                        }
                    }
                    break;
                case "CurrentAnnotation":
                    this.DrawingCanvas.Children.Clear();
                    if (vm.HasAnnotation == true && vm.ShowAnnotation == true)
                    {
                        foreach (IAnnotation a in vm.Annotations)
                        {
                            a.AddElement(this.DrawingCanvas, Viewer.ContentScale, vm.Transformation, true);
                        }
                    }
                    break;
                case "Transformation":
                    // A Transformation.Scale of -1 asks for a fit, and the fitted scale is copied
                    // to vm.Scale explicitly.
                    double newScale = (vm.Transformation).Scale;
                    if (newScale == -1)
                    {
                        Viewer.ScaleToFit();
                        vm.Scale = Viewer.ContentScale;
                    }
                    else
                    {
                        if (Viewer.ContentScale != newScale)
                        {
                            Viewer.ZoomTo(newScale);
                            // ScaleChangeEventHandler will reflect changes to vm, if not failed.
                        }
                    }
                    break;
                case "RotateFlip":
                    RotateFlip();
                    break;
                case "OverlaySetting":
                    // All four rulers take OverlaySettingManager.FontBrush when the overlay
                    // setting changes.
                    this.TopRuler.Color = OverlaySettingManager.FontBrush;
                    this.BottomRuler.Color = OverlaySettingManager.FontBrush;
                    this.LeftRuler.Color = OverlaySettingManager.FontBrush;
                    this.RightRuler.Color = OverlaySettingManager.FontBrush;
                    break;
            }
        }
        
        /// <summary>
        /// Reverses Loaded: stops cine and detaches each subscription through the stored delegates.
        /// The DataContextChanged handler also calls it directly before switching view models.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (Util.IsDesignMode() == true)
                return;
            
            CompositionTarget.Rendering -= renderingHandler;
            // Setting CineMode to false runs its property callback if cine was on.
            CineMode = false;
            App.MouseStatus.PropertyChanged -= _MouseSatatuChangeHandler;
            vm.PropertyChanged -= VmPropertyChangeHandler;
            Viewer.ContentScaleChanged -= scaleChangeEventHandler;
            if(currentBmp != null)
            {
                currentBmp.Dispose();
            }
            currentBmp = null;
            this.DrawingCanvas.Children.Clear();
            // Annotation elements are removed only when vm.SeriesVm is set.
            if (vm.SeriesVm != null)
            {
                if (vm.HasAnnotation == true)
                {
                    foreach (IAnnotation a in vm.Annotations)
                    {
                        a.RemoveElement(this.DrawingCanvas);
                    }
                }
            }
        }
        
        private void MouseStatus_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // This local vm shadows the field and is read fresh from DataContext. A Measurement
            // tool on either button turns annotations on, so new measurements can be seen.
            ImageViewModelBase vm = (this.DataContext) as ImageViewModelBase;
            if (App.MouseStatus.LeftButtonStatus == MouseStatusViewModel.MouseState.Measurement ||
                App.MouseStatus.RightButtonStatus == MouseStatusViewModel.MouseState.Measurement)
            {
                if (vm.ShowAnnotation == false)
                    vm.ShowAnnotation = true;
            }
            // The manager is reconfigured for the new assignment, and the canvas cursor is reset.
            mouseEventManager.OnMouseStatusChange(vm);
            this.ImageCanvas.Cursor = null;
        }

        private void MoveFrame(int skip)
        {
            // Pages by skip with wrap-around. With 10 slices, frame 8 + 3 gives 11 % 10 = 1, and
            // frame 1 - 3 gives -2, which becomes 10 - 2 = 8. A step larger than the slice count
            // is ignored: with 10 slices, a skip of 11 does nothing.
            int nMax = vm.SliceCount;
            if (Math.Abs(skip) > nMax)
                return;
            if (skip > 0)
                vm.SelectedFrameNo = (vm.SelectedFrameNo + skip) % nMax;
            else
            {
                int newVal = vm.SelectedFrameNo + skip;
                if (newVal < 0)
                    newVal = nMax + newVal;
                vm.SelectedFrameNo = newVal;
            }
        }
        
        private void ImageCanvas_MouseEnter(object sender, MouseEventArgs e)
        {
            bMouseInside = true;
        }
        
        private void ImageCanvas_MouseLeave(object sender, MouseEventArgs e)
        {
            bMouseInside = false;
            // Leaving the image always closes the loupe.
            HideLoupe();
        }

        private void ContextMenu_SaveWLWWSettingClick(object sender, RoutedEventArgs e)
        {
            // Prefills a new WL/WW entry from the selected setting, or from the image's own values
            // when the default setting is selected; the int cast truncates, so 40.7 becomes 40.
            // The entry is added to App.WindowingSettignVM only when the dialog returns true, and
            // null counts as cancel.
            Dialogs.WindowingSettingDlg dlg = new Dialogs.WindowingSettingDlg();
            // add new WL/WW setting.
            WindowingSettingManager.WLWWSetting newSetting = new WindowingSettingManager.WLWWSetting();
            newSetting.IsDefault = false;
            newSetting.Name = string.Empty;
            newSetting.WL = vm.SelectedWLWWSetting.WL;
            newSetting.WW = vm.SelectedWLWWSetting.WW;
            if (vm.SelectedWLWWSetting.IsDefault)
            {
                newSetting.WL = (int)vm.ImageInfo.WL;
                newSetting.WW = (int)vm.ImageInfo.WW;
            }
            // settign list item
            ViewModel.WindowingSettingVeiwModel.WLWWSettingItem item
                = new ViewModel.WindowingSettingVeiwModel.WLWWSettingItem(App.WindowingSettignVM.Manager,
                newSetting);
            dlg.DataContext = item;
            bool? result = dlg.ShowDialog();
            if (result ?? false)
            {
                App.WindowingSettignVM.Add(newSetting);
            }
        }

        private void ContextMenu_ExportJpegClick(object sender, RoutedEventArgs e)
        {
            // Renders MainGrid at its current ActualWidth and ActualHeight into a JPEG file the
            // user picks.
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.DefaultExt = "*.jpg";
            dlg.Filter = "Jpeg file(*.jpeg;*.jpg)|*.jpg;*.jpeg";
            bool? result = dlg.ShowDialog();
            if (result == false)
                return;
            string filename = dlg.FileName;
            ImagingUtil.SaveVisual(filename, new JpegBitmapEncoder(), this.MainGrid, 
                this.MainGrid.ActualWidth, this.MainGrid.ActualHeight);
        
        }

        private void ContextMenu_CopyToClipbordClick(object sender, RoutedEventArgs e)
        {
            CopyToClipbord();
        }

        private void ContextMenu_DeleteAnnotationClick(object sender, RoutedEventArgs e)
        {
            vm.RemoveCurrentSliceAnnotations();
        }
        private void CopyToClipbordCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            CopyToClipbord();
        }
        private void CopyToClipbord()
        {
            // The clipboard gets a render of MainGrid at its current ActualWidth and ActualHeight,
            // so it holds what the grid shows at that size.
            RenderTargetBitmap bmp = ImagingUtil.GetVisualRenderTargetBitmap(this.MainGrid,
                        this.MainGrid.ActualWidth, this.MainGrid.ActualHeight);
            Clipboard.SetImage(bmp);
        }
        private void ImageCanvas_GotFocus(object sender, RoutedEventArgs e)
        {
            // vm.Active follows keyboard focus on the image canvas: true on gain and false on
            // loss.
            vm.Active = true;
            base.OnGotFocus(e);
        }
        private void ImageCanvas_LostFocus(object sender, RoutedEventArgs e)
        {
            vm.Active = false;
            base.OnLostFocus(e);
        }
    }
}
