/*
 * Routes mouse input on an image view to one handler object per button, where each handler's kind
 * follows the current mouse mode. MouseEvenManager holds a left and a right DcmMouseEvent that
 * start as do-nothing MouseNone objects. OnMouseStatusChange resets both and rebuilds them through
 * DcmMouseEvent.GetInstance, using the button and measurement states in App.MouseStatus. Each
 * handler runs a press, move, release cycle marked by its bSetting flag, capturing the mouse on
 * the sending element while the gesture lasts. Depending on its kind, a handler steps the frame
 * number, changes WL/WW, zooms or pans the ContentViewer, or draws a line or arrow on the canvas
 * and commits it to the view model's annotations.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Themisto.Imaging;
using Sycorax.Model;
using Sycorax.Controls;
using Sycorax.Common;

namespace Sycorax.ViewModel
{
    /// <summary>
    /// Keeps no state beyond the two handlers and the three elements it passes to each handler it
    /// builds.
    /// </summary>
    public class MouseEvenManager
    {
        /// <summary>
        /// True from a press that a handler accepts until that gesture's release or a Reset, for
        /// either button.
        /// </summary>
        public bool IsSetting { get {return right.IsSetting || left.IsSetting;} }

        /// <summary>
        /// Reports the mode of the current handler rather than a stored setting; a MouseNone built
        /// for AnnotationDelete still reports AnnotationDelete here.
        /// </summary>
        public MouseStatusViewModel.MouseState Left { get { return left.Status; } }
        public MouseStatusViewModel.MouseState Right { get { return right.Status; } }

        /// <summary>
        /// Both handlers start as MouseNone, so every event is ignored until OnMouseStatusChange
        /// installs real handlers.
        /// </summary>
        DcmMouseEvent left = new MouseNone(DcmMouseEvent.ButtonType.LButton);
        DcmMouseEvent right = new MouseNone(DcmMouseEvent.ButtonType.RButton);
        private FrameworkElement content;
        private ContentViewer viewer;
        private Canvas canvas;


        /// <summary>
        /// The three elements are stored only so they can be handed to every handler that
        /// OnMouseStatusChange builds.
        /// </summary>
        public MouseEvenManager(FrameworkElement content, ContentViewer viewer,Canvas canvas)
        {
            this.content = content;
            this.viewer = viewer;
            this.canvas = canvas;
        }

        /// <summary>
        /// Both handlers receive every move; each one ignores moves unless its own gesture is in
        /// progress.
        /// </summary>
        public void OnMouseMove(object sender, MouseEventArgs e)
        {
            left.OnMouseMove(sender, e);
            right.OnMouseMove(sender, e);
        }

        /// <summary>
        /// A left press is dropped while the right button's gesture runs, so two gestures never
        /// drive the view at the same time.
        /// </summary>
        public void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (right.IsSetting == false)
                left.OnMouseButtonDown(sender, e);
        }
        /// <summary>
        /// Releases are not gated: a handler whose gesture never started ignores the release on its
        /// own.
        /// </summary>
        public void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            left.OnMouseButtonUp(sender, e);
        }
        public void OnMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (left.IsSetting == false)
                right.OnMouseButtonDown(sender, e);
        }
        public void OnMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            right.OnMouseButtonUp(sender, e);
        }

        /// <summary>
        /// Cancels any gesture in progress; for the line and arrow tools this also removes the
        /// half-drawn shape from the canvas.
        /// </summary>
        public void Reset()
        {
            if(left != null)
                left.Reset();
            if(right != null)
                right.Reset();
        }

        public void OnFrameChange()
        {
        }

        /// <summary>
        /// Each old handler is reset before it is replaced, so a mouse capture, cursor clip or
        /// unfinished shape does not outlive it. Both buttons share one MeasurementStatus, while
        /// each takes its own button status.
        /// </summary>
        public void OnMouseStatusChange(ImageViewModelBase vm)
        {
            if (left != null)
                left.Reset();
            left = DcmMouseEvent.GetInstance(vm,DcmMouseEvent.ButtonType.LButton, App.MouseStatus.LeftButtonStatus, App.MouseStatus.MeasurementStatus, content,viewer,canvas);
            if (right != null)
                right.Reset();
            right = DcmMouseEvent.GetInstance(vm,DcmMouseEvent.ButtonType.RButton, App.MouseStatus.RightButtonStatus, App.MouseStatus.MeasurementStatus, content,viewer,canvas);
        }

    }

    /// <summary>
    /// Base of every per-button handler. Subclasses implement the press, move and release cycle and
    /// set bSetting while a gesture is running; Content and Viewer are the elements a handler
    /// measures against and moves.
    /// </summary>
    public abstract class DcmMouseEvent
    {
        public bool IsSetting { get { return bSetting; } }
        public enum ButtonType{LButton, RButton}
        public abstract MouseStatusViewModel.MouseState Status { get; }
        public ButtonType Type { get; protected set; }
        public abstract System.Windows.Input.Cursor MouseCursor { get; }
        internal FrameworkElement Content { get; set; }
        internal ContentViewer Viewer { get; set; }

        /// <summary>
        /// Maps a mouse state to a handler. None and AnnotationDelete both give a MouseNone that
        /// keeps the state, Windowing, Zoom, Paging and Pan each give their own class, and
        /// Measurement defers to DrawMeasurement.GetInstance, which chooses by measureType.
        /// </summary>
        public static DcmMouseEvent GetInstance(ImageViewModelBase vm, ButtonType buttonType, MouseStatusViewModel.MouseState state, MouseStatusViewModel.MeasurementType measureType, FrameworkElement content, ContentViewer viewer, Canvas canvas)
        {
            DcmMouseEvent ret = null;
            if (state == MouseStatusViewModel.MouseState.None ||
                state == MouseStatusViewModel.MouseState.AnnotationDelete)
            {
                // AnnotationDelete does nothing with the mouse itself: a right press opens the
                // context menu that deletes annotations.
                ret = new MouseNone(buttonType, state);
            }
            else if (state == MouseStatusViewModel.MouseState.Windowing)
            {
                ret = new MouseWindowing(vm, buttonType);
            }
            else if (state == MouseStatusViewModel.MouseState.Zoom)
            {
                ret = new MouseZoom(vm, buttonType);
            }
            else if (state == MouseStatusViewModel.MouseState.Paging)
            {
                ret = new MousePaging(vm, buttonType);
            }
            else if (state == MouseStatusViewModel.MouseState.Pan)
            {
                ret = new MousePan(vm, buttonType);
            }
            else if (state == MouseStatusViewModel.MouseState.Measurement)
            {
                ret = DrawMeasurement.GetInstance(measureType, vm, buttonType, canvas, content, viewer);
            }
            // The windowing, zoom, paging and pan constructors take no elements, so Content and
            // Viewer are filled in here for every kind; MouseZoom and MousePan read Viewer during
            // moves.
            ret.Content = content;
            ret.Viewer = viewer;
            return ret;
        }

        /// <summary>
        /// DownPos is where the gesture began and PrevPos the last handled position. Moves take
        /// PrevPos minus CurrentPos, so dragging up or left yields positive components.
        /// </summary>
        protected Point DownPos = new Point();
        protected Point PrevPos = new Point();
        protected Point CurrentPos = new Point();

        public abstract void OnMouseMove(object sender, MouseEventArgs e);
        public abstract void OnMouseButtonDown(System.Object sender, MouseButtonEventArgs e);
        public abstract void OnMouseButtonUp(System.Object sender, MouseButtonEventArgs e);
        public abstract void OnFrameChange();
        public abstract void Reset();

        protected DcmMouseEvent() { }
        /// <summary>
        /// Set by an accepted press and cleared by the release or by Reset; IsSetting exposes it to
        /// the manager.
        /// </summary>
        protected bool bSetting = false;
    }

    /// <summary>
    /// Handler that ignores all input; it stores the state it was built with so Status can report
    /// modes such as AnnotationDelete.
    /// </summary>
    public class MouseNone : DcmMouseEvent
    {
        private MouseStatusViewModel.MouseState status;

        public override MouseStatusViewModel.MouseState Status { get { return status; } }

        /// <summary>
        /// A null cursor means no special cursor is set for this mode.
        /// </summary>
        public override System.Windows.Input.Cursor MouseCursor { get { return null; } }

        public MouseNone(ButtonType type, MouseStatusViewModel.MouseState status = MouseStatusViewModel.MouseState.None)
        {
            Type = type;
            this.status = status;
        }
        public override void Reset()
        {
        }
        public override void OnMouseMove(object sender, MouseEventArgs e)
        {
        }
        public override void OnMouseButtonDown(System.Object sender,MouseButtonEventArgs e)
        {
        }
        public override void OnMouseButtonUp(System.Object sender, MouseButtonEventArgs e)
        {
        }
        public override void OnFrameChange()
        {
        }

    }
    /// <summary>
    /// Shared base for the drawing tools. It keeps the view model and annotation canvas, and
    /// reports Measurement as its status whatever the tool.
    /// </summary>
    internal abstract class DrawMeasurement : DcmMouseEvent
    {
        protected ImageViewModelBase Vm = null;
        protected Canvas Canvas = null;
        /// <summary>
        /// Picks the drawing tool from measureType; Length and Arrow use the classes below, and the
        /// other four types have classes of their own.
        /// </summary>
        internal static DrawMeasurement GetInstance(MouseStatusViewModel.MeasurementType measureType, ImageViewModelBase vm, ButtonType type, Canvas canvas, FrameworkElement content, ContentViewer viewer)
        {
            DrawMeasurement ret = null;
            if (measureType == MouseStatusViewModel.MeasurementType.Length)
            {
                ret = new MeasureLineLength(vm, type,canvas,content,viewer);
            }
            else if (measureType == MouseStatusViewModel.MeasurementType.Circle)
            {
                ret = new MeasureCircle(vm, type, canvas,content,viewer);
            }
            else if (measureType == MouseStatusViewModel.MeasurementType.Angle)
            {
                ret = new MeasureAngle(vm, type, canvas,content,viewer);
            }
            else if (measureType == MouseStatusViewModel.MeasurementType.Arrow)
            {
                ret = new AnnotationArrow(vm, type, canvas,content,viewer);
            }
            else if (measureType == MouseStatusViewModel.MeasurementType.Text)
            {
                ret = new AnnotationText(vm, type, canvas,content,viewer);
            }
            else if (measureType == MouseStatusViewModel.MeasurementType.Erase)
            {
                ret = new MeasureErase(vm, type, canvas,content,viewer);
            }
            return ret;
        }
        public DrawMeasurement(ImageViewModelBase vm, ButtonType type, Canvas canvas, FrameworkElement content, ContentViewer viewer)
        {
            Vm = vm;
            Type = type;
            Content = content;
            Canvas = canvas;
            Viewer = viewer;
        }
        public override MouseStatusViewModel.MouseState Status { get { return MouseStatusViewModel.MouseState.Measurement; } }
        /// <summary>
        /// Tests the press point, taken in Content coordinates, against 0..DisplayWidth and
        /// 0..DisplayHeight with the edges included. With a 512 by 512 display, a press at (512,
        /// 10) passes and one at (513, 10) is rejected.
        /// </summary>
        protected static bool InInsideContent(FrameworkElement content, DcmImageInfo image, MouseButtonEventArgs e)
        {
            Point mouseDownPos = e.GetPosition(content);
            if (mouseDownPos.X < 0) return false;
            if (mouseDownPos.Y < 0) return false;
            if (mouseDownPos.X > image.DisplayWidth) return false;
            if (mouseDownPos.Y > image.DisplayHeight) return false;
            return true;
        }
        protected static void LimitMouseMoveArea(Canvas canvas)
        {
            // マウスポインタがアノテーションキャンバスの外に行かないように制限する
            Point p = new Point(0, 0);
            // p is the canvas's top-left corner and q its bottom-right; both are converted to
            // screen coordinates to build the clip rectangle.
            Point q = new Point(0, 0);
            q.X = canvas.ActualWidth;
            q.Y = canvas.ActualHeight;
            System.Drawing.Rectangle rect;
            {
                Point p_ = canvas.PointToScreen(p);
                // Position comes from the top-left screen point and size from the difference of
                // the two corners, truncated to int. A 400 by 300 canvas whose corner sits at
                // screen point (100, 50), with one screen unit per canvas unit, gives the
                // rectangle (100, 50, 400, 300).
                rect = new System.Drawing.Rectangle((int)p_.X, (int)canvas.PointToScreen(p).Y, (int)(canvas.PointToScreen(q).X - canvas.PointToScreen(p).X), (int)(canvas.PointToScreen(q).Y - canvas.PointToScreen(p).Y));
            }
            // Confines the system pointer to that rectangle until UnLimitMouseMoveArea runs, so
            // every press that sets a clip needs a matching release or Reset to lift it.
            System.Windows.Forms.Cursor.Clip = rect;
        }
        protected static void UnLimitMouseMoveArea()
        {
            // Assigning an empty rectangle lifts the confinement.
            System.Windows.Forms.Cursor.Clip = new System.Drawing.Rectangle();
        }
    }

    /// <summary>
    /// Rubber-band line tool. A press creates a zero-length Line at the press point, moves stretch
    /// its End, and the finishing release commits it to Vm.Annotations. The cursor is loaded once
    /// and shared by every instance.
    /// </summary>
    internal class MeasureLineLength : DrawMeasurement
    {
        private static System.Windows.Input.Cursor thisCursor = null;

        private FrameworkElement targetElement = null;

        private AnnotationList.Line LineVM = null;
        /// <summary>
        /// Counts releases since the line was started, so a short click followed by a second click
        /// can finish the line.
        /// </summary>
        private int MouseUpCount = 0;

        public override System.Windows.Input.Cursor MouseCursor
        {
            get
            {
                if (thisCursor == null)
                {
                    thisCursor = Common.Util.GetCursor("length");
                }
                return thisCursor;
            }
        }

        public MeasureLineLength(ImageViewModelBase vm, ButtonType type, Canvas canvas, FrameworkElement content, ContentViewer viewer) : base(vm, type, canvas, content,viewer)
        {

        }

        /// <summary>
        /// Cancels a line in progress. It releases capture, restores the cursor, lifts the clip and
        /// removes the unfinished line, so only committed lines stay on the canvas.
        /// </summary>
        public override void Reset()
        {
            if (bSetting == true)
            {
                // ReleaseMouseCaptureは実行中のControlが行うべき動作。
                targetElement.ReleaseMouseCapture();
                targetElement.Cursor = null;
                MouseUpCount = 0;
                UnLimitMouseMoveArea();

                LineVM.RemoveElement(Canvas);
                LineVM = null;
                targetElement = null;
            }
            bSetting = false;
        }

        /// <summary>
        /// Shift locks X to the press point for a vertical line; otherwise Ctrl locks Y for a
        /// horizontal one, and Shift wins if both are held. After a press at (10, 20), the pointer
        /// at (50, 80) with Shift held gives an End of (10, 80).
        /// </summary>
        public override void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (bSetting == true)
            {
                CurrentPos = e.GetPosition(Canvas);
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    CurrentPos.X = DownPos.X;
                }
                else if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    CurrentPos.Y = DownPos.Y;
                }
                LineVM.End = CurrentPos;
                PrevPos = CurrentPos;
            }
        }

        /// <summary>
        /// Presses outside the image area are ignored, and hidden annotations are switched back on
        /// so the new line can be seen. A press while a line is already being drawn passes these
        /// checks but starts nothing.
        /// </summary>
        public override void OnMouseButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (InInsideContent(Content, Vm.ImageInfo, e) == false)
            {
                return;
            }

            if (Vm.ShowAnnotation == false)
            {
                Vm.ShowAnnotation = true;
            }

            // This local shadows the field and is copied into it only when a new line starts, so
            // Reset later releases the element that took the capture.
            FrameworkElement targetElement = sender as FrameworkElement;
            Point DownOffsetPos = e.GetPosition(Canvas);

            if (bSetting == false)
            {
                this.targetElement = targetElement;
                targetElement.Cursor = MouseCursor;
                DownPos = e.GetPosition(Canvas);
                PrevPos = e.GetPosition(Canvas);
                // Capture keeps moves and the release arriving here even when the pointer leaves
                // the element; the clip set below keeps the pointer over the canvas.
                targetElement.CaptureMouse();

                // Start and End both equal the press point, so the line has zero length until the
                // first move.
                LineVM = new AnnotationList.Line(DownOffsetPos, DownOffsetPos, Vm.PixelSpacing, Viewer.ContentScale);
                LineVM.AddElement(Canvas, Viewer.ContentScale, Vm.Transformation, true);
                bSetting = true;
                LimitMouseMoveArea(Canvas);
            }
        }

        /// <summary>
        /// A release more than 20 canvas units from the press finishes at once: a press at (10, 10)
        /// and release at (30, 25) are 25 apart. A shorter click leaves the line following the
        /// pointer; the next click's release brings MouseUpCount to 2 and finishes it whatever the
        /// distance.
        /// </summary>
        public override void OnMouseButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (LineVM == null)
            {
                return;
            }

            FrameworkElement targetElement = sender as FrameworkElement;
            if ((++MouseUpCount >= 2) || (Point.Subtract(DownPos, e.GetPosition(Canvas)).Length > 20))
            {
                targetElement.ReleaseMouseCapture();
                bSetting = false;
                targetElement.Cursor = null;
                MouseUpCount = 0;
                UnLimitMouseMoveArea();
                // Once added to Vm.Annotations the line is dropped here, so a later Reset no
                // longer removes it from the canvas.
                Vm.Annotations.Add(LineVM);
                LineVM = null;
            }
        }

        /// <summary>
        /// A frame change cancels an unfinished line instead of carrying it onto the next frame.
        /// </summary>
        public override void OnFrameChange()
        {
            Reset();
        }


    }
    /// <summary>
    /// Arrow tool with the same press, move and two-way finish rules as MeasureLineLength, building
    /// an AnnotationList.Arrow and showing the standard arrow cursor.
    /// </summary>
    internal class AnnotationArrow : DrawMeasurement
    {
        private FrameworkElement targetElement = null;

        private AnnotationList.Arrow ArrowVM = null;
        private int MouseUpCount = 0;

        public override System.Windows.Input.Cursor MouseCursor
        {
            get
            {
                return Cursors.Arrow;
            }
        }

        public AnnotationArrow(ImageViewModelBase vm, ButtonType type, Canvas canvas, FrameworkElement content, ContentViewer viewer) : base(vm, type, canvas, content,viewer)
        {

        }

        /// <summary>
        /// Removes an unfinished arrow and lifts the capture and clip; a committed arrow has
        /// already been dropped from ArrowVM and is left alone.
        /// </summary>
        public override void Reset()
        {
            if (bSetting == true)
            {
                // ReleaseMouseCaptureは実行中のControlが行うべき動作。
                targetElement.ReleaseMouseCapture();
                targetElement.Cursor = null;
                MouseUpCount = 0;
                UnLimitMouseMoveArea();

                ArrowVM.RemoveElement(Canvas);
                ArrowVM = null;
                targetElement = null;
            }
            bSetting = false;
        }

        public override void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (bSetting == true)
            {
                CurrentPos = e.GetPosition(Canvas);
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    CurrentPos.X = DownPos.X;
                }
                else if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    CurrentPos.Y = DownPos.Y;
                }
                ArrowVM.End = CurrentPos;
                PrevPos = CurrentPos;
            }
        }

        public override void OnMouseButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (InInsideContent(Content, Vm.ImageInfo, e) == false)
            {
                return;
            }

            if (Vm.ShowAnnotation == false)
            {
                Vm.ShowAnnotation = true;
            }

            FrameworkElement targetElement = sender as FrameworkElement;
            Point DownOffsetPos = e.GetPosition(Canvas);

            if (bSetting == false)
            {
                this.targetElement = targetElement;
                targetElement.Cursor = MouseCursor;
                DownPos = e.GetPosition(Canvas);
                PrevPos = e.GetPosition(Canvas);
                targetElement.CaptureMouse();

                ArrowVM = new AnnotationList.Arrow(DownOffsetPos, DownOffsetPos, Vm.PixelSpacing, Viewer.ContentScale);
                ArrowVM.AddElement(Canvas, Viewer.ContentScale, Vm.Transformation, true);
                bSetting = true;
                LimitMouseMoveArea(Canvas);
            }
        }

        public override void OnMouseButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (ArrowVM == null)
            {
                return;
            }

            FrameworkElement targetElement = sender as FrameworkElement;
            // As with lines, a drag longer than 20 canvas units or a second click finishes the
            // arrow and hands it to Vm.Annotations.
            if ((++MouseUpCount >= 2) || (Point.Subtract(DownPos, e.GetPosition(Canvas)).Length > 20))
            {
                targetElement.ReleaseMouseCapture();
                bSetting = false;
                targetElement.Cursor = null;
                MouseUpCount = 0;
                UnLimitMouseMoveArea();
                Vm.Annotations.Add(ArrowVM);
                ArrowVM = null;
            }
        }

        public override void OnFrameChange()
        {
            Reset();
        }


    }
    /// <summary>
    /// Vertical drag steps SelectedFrameNo through the frames, wrapping at both ends. nFrame is
    /// read from vm.SliceCount once, at construction.
    /// </summary>
    public class MousePaging : DcmMouseEvent
    {
        private int nFrame = 1;
        /// <summary>
        /// Static, so the Shift step size is shared by every paging handler.
        /// </summary>
        static public int SkipFrameValue = 5;
        private ImageViewModelBase vm;

        public override MouseStatusViewModel.MouseState Status { get { return MouseStatusViewModel.MouseState.Paging; } }

        static private System.Windows.Input.Cursor thisCursor = null;
        public override System.Windows.Input.Cursor MouseCursor
        {
            get
            {
                if (thisCursor == null)
                {
                    thisCursor = Common.Util.GetCursor("paging");
                }
                return thisCursor;
            }
        }
        public MousePaging(ImageViewModelBase vm, ButtonType type)
        {
            Type = type;
            this.vm = vm;
            this.nFrame = vm.SliceCount;
        }
        public override void Reset()
        {
            bSetting = false;
        }
        /// <summary>
        /// Each move event with any vertical change steps once, by one frame or by SkipFrameValue
        /// with Shift, whatever the distance moved. Moving up goes forward. With 10 frames, frame 8
        /// plus 5 wraps to 13 % 10 = 3, and frame 2 minus 5 gives -3, which becomes 10 + (-3) = 7.
        /// </summary>
        public override void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (bSetting == true)
            {
                var framework = sender as UIElement;
                CurrentPos = e.GetPosition(framework);
                var orgSize = framework.RenderSize;
                Vector move = Point.Subtract(PrevPos, CurrentPos);
                if (System.Windows.Input.Keyboard.IsKeyDown(Key.LeftShift)
                    || System.Windows.Input.Keyboard.IsKeyDown(Key.RightShift))
                {
                    var skip = SkipFrameValue;
                    if (move.Y > 0)
                    {
                        vm.SelectedFrameNo = (vm.SelectedFrameNo + skip) % nFrame;
                    }
                    else if (move.Y < 0)
                    {
                        var frame = vm.SelectedFrameNo - skip;
                        if (frame < 0)
                            frame = nFrame + frame;
                        vm.SelectedFrameNo = frame;
                    }
                }
                else
                {
                    if (move.Y > 0)
                    {
                        vm.SelectedFrameNo = (vm.SelectedFrameNo + 1) % nFrame;
                    }
                    else if (move.Y < 0)
                    {
                        var frame = vm.SelectedFrameNo - 1;
                        if (frame < 0)
                            frame = nFrame + frame;
                        vm.SelectedFrameNo = frame;
                    }
                }
                PrevPos = CurrentPos;
            }
        }

        /// <summary>
        /// Unlike pan and the drawing tools, paging starts on any press, with no check of where it
        /// lands.
        /// </summary>
        public override void OnMouseButtonDown(object sender, MouseButtonEventArgs e)
        {
            var framework = sender as FrameworkElement;
            DownPos = e.GetPosition(framework);
            PrevPos = e.GetPosition(framework);
            framework.CaptureMouse();
            bSetting = true;
            framework.Cursor = MouseCursor;
        }

        public override void OnMouseButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (bSetting == true)
            {
                var framework = sender as FrameworkElement;
                framework.ReleaseMouseCapture();
                bSetting = false;
                framework.Cursor = null;
            }
        }

        public override void OnFrameChange()
        {
        }
    }

    /// <summary>
    /// Drag adjusts WL and WW. The handler fills one user WLWWSetting and assigns it to
    /// vm.SelectedWLWWSetting on every move.
    /// </summary>
    public class MouseWindowing : DcmMouseEvent
    {
        /// <summary>
        /// Static and overwritten by each constructor, so the most recently built windowing handler
        /// decides the step for all of them.
        /// </summary>
        static public double Sensitivity = 0.5;

        private double range;
        private DcmDisplayInfo display;
        /// <summary>
        /// One setting object is reused for the whole life of the handler, marked as a non-default
        /// user setting and seeded from the display's WL and WW truncated to int.
        /// </summary>
        private WindowingSettingManager.WLWWSetting setting = new WindowingSettingManager.WLWWSetting();
        bool bEnableChangeWindowing = true;
        ImageViewModelBase vm;
        private static System.Windows.Input.Cursor thisCursor = null;

        public override MouseStatusViewModel.MouseState Status { get { return MouseStatusViewModel.MouseState.Windowing; } }
        public override System.Windows.Input.Cursor MouseCursor
        {
            get
            {
                if (thisCursor == null)
                {
                    thisCursor = Common.Util.GetCursor("wlww");
                }
                return thisCursor;
            }
        }
        public MouseWindowing(ImageViewModelBase vm,ButtonType type)
        {
            Type = type;
            this.display = vm.DisplayInfo;
            this.vm = vm;

            setting.IsDefault = false;
            setting.IsUserSetting = true;
            setting.WL = (int)display.WL;
            setting.WW = (int)display.WW;

            DcmImageInfo info = vm.ImageInfo;
            double min;
            double max;
            // Bit depth sets the step: 12 or 16 bits allocated use 1.0 per pixel, anything else
            // 0.5. range spans the value limits, 65535 for both 16-bit variants and 255 otherwise.
            if (info.BitsAllocated == 16 || info.BitsAllocated == 12)
            {
                if (info.IsSigned == false)
                {
                    min = 0;
                    max = 65535;
                }
                else
                {
                    min = -32768;
                    max = 32767;
                }
                Sensitivity = 1.0;
            }
            else
            {
                min = 0;
                max = 255;
                Sensitivity = 0.5;
            }
            this.range = Math.Abs(max - min);
        }
        public override void Reset()
        {
            bSetting = false;
        }
        /// <summary>
        /// Vertical motion changes WL and horizontal motion changes WW, by pixel delta times
        /// Sensitivity, taken from the display values or from the image's own when
        /// display.UseDefault is set. With WL 40, WW 400 and Sensitivity 1, dragging up 10 and
        /// right 20 gives move (-20, 10), so WL becomes 50 and WW 380.
        /// </summary>
        public override void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (bSetting == true)
            {
                var framework = sender as UIElement;
                CurrentPos = e.GetPosition(framework);
                Size orgSize = framework.RenderSize;
                Vector move = Point.Subtract(PrevPos, CurrentPos);
                double mvY = move.Y / orgSize.Height;
                double mvX = move.X / orgSize.Width;

                double orgWl = display.WL;
                double orgWw = display.WW;
                if (display.UseDefault)
                {
                    orgWl = vm.ImageInfo.WL;
                    orgWw = vm.ImageInfo.WW;
                }
                double WL = orgWl + (move.Y * Sensitivity);
                double WW = orgWw + (move.X * Sensitivity);
                // Shift changes only WW and Ctrl only WL; the results are truncated to int.
                if (System.Windows.Input.Keyboard.IsKeyDown(Key.LeftShift)
                    || System.Windows.Input.Keyboard.IsKeyDown(Key.RightShift))
                {
                    setting.WW = (int)WW;
                }
                else if (System.Windows.Input.Keyboard.IsKeyDown(Key.RightCtrl)
                    || System.Windows.Input.Keyboard.IsKeyDown(Key.LeftCtrl))
                {
                    setting.WL = (int)WL;
                }
                else
                {
                    setting.WL = (int)WL;
                    setting.WW = (int)WW;
                }
                vm.SelectedWLWWSetting = setting;
                 PrevPos = CurrentPos;
            }
        }

        /// <summary>
        /// A press starts the gesture only while bEnableChangeWindowing is true.
        /// </summary>
        public override void OnMouseButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!bEnableChangeWindowing)
                return;
            var framework = sender as System.Windows.FrameworkElement;
            DownPos = e.GetPosition(framework);
            PrevPos = e.GetPosition(framework);
            framework.CaptureMouse();
            bSetting = true;
            framework.Cursor = MouseCursor;
        }

        public override void OnMouseButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (bSetting == true)
            {
                var framework = sender as FrameworkElement;
                framework.ReleaseMouseCapture();
                bSetting = false;
                framework.Cursor = null;
            }
        }
        public override void OnFrameChange()
        {
            Reset();
        }
    }

    /// <summary>
    /// Vertical drag scales the Viewer by ZoomValue per move event, either about the press point or
    /// about the image centre.
    /// </summary>
    public class MouseZoom : DcmMouseEvent
    {
        static public double ZoomValue= 0.03;

        private ImageViewModelBase vm;
        // ZoomCenter = false の場合、右ボタンで押下した位置を基準に拡大する。
        // ZoomCenter = true の場合、右ボタンで押下した位置に依らず画像中心で拡大縮小する。
        private bool bZoomCenter;

        public override MouseStatusViewModel.MouseState Status { get { return MouseStatusViewModel.MouseState.Zoom; } }

        private static System.Windows.Input.Cursor thisCursor = null;
        public override System.Windows.Input.Cursor MouseCursor
        {
            get
            {
                if (thisCursor == null)
                {
                    thisCursor = Common.Util.GetCursor("zoom");
                }
                return thisCursor;
            }
        }
        Point imageDownPos = new Point(0,0);
        public MouseZoom(ImageViewModelBase vm,ButtonType type, bool bZoomCenter = false)
        {
            Type = type;
            this.vm = vm;
            this.bZoomCenter = bZoomCenter;
        }

        public override void Reset()
        {
            bSetting = false;
        }
        /// <summary>
        /// Each move multiplies the scale by 1.03 when the pointer moved up and by 0.97 otherwise,
        /// so a purely horizontal move also shrinks. A scale of 2.0 becomes 2.06 or 1.94. vm.Scale
        /// and vm.Offset are then copied back from the Viewer.
        /// </summary>
        public override void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (bSetting == true)
            {
                var framework = sender as UIElement;
                CurrentPos = e.GetPosition(framework);
                var orgSize = framework.RenderSize;
                Vector move = Point.Subtract(PrevPos, CurrentPos);
                Point imageCurrentPos = e.GetPosition(this.Content);

                double newScale = move.Y > 0 ?
                    Viewer.ContentScale + ZoomValue * Viewer.ContentScale :
                    Viewer.ContentScale - ZoomValue * Viewer.ContentScale;

                if (bZoomCenter == false)
                {
                    Viewer.ZoomAboutPoint(newScale, imageDownPos);
                }
                else
                {
                    Viewer.ZoomTo(newScale);
                }

                vm.Scale = Viewer.ContentScale;
                vm.Offset = new System.Windows.Point(Viewer.ContentOffsetX, Viewer.ContentOffsetY);
                PrevPos = CurrentPos;
            }
        }

        public override void OnMouseButtonDown(object sender, MouseButtonEventArgs e)
        {
            var framework = sender as FrameworkElement;
            DownPos = e.GetPosition(framework);
            PrevPos = e.GetPosition(framework);
            // Recorded once per press in Content coordinates, so zooming stays anchored on the
            // same image point for the whole drag.
            imageDownPos = e.GetPosition(this.Content);
            framework.CaptureMouse();
            bSetting = true;
            framework.Cursor = MouseCursor;
        }

        public override void OnMouseButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (bSetting == true)
            {
                var framework = sender as FrameworkElement;
                framework.ReleaseMouseCapture();
                bSetting = false;
                framework.Cursor = null;
            }
        }

        public override void OnFrameChange()
        {
            Reset();
        }


    }

    /// <summary>
    /// Drag moves the Viewer's content offset. A press near the right edge hands the whole gesture
    /// to a centre-anchored MouseZoom instead.
    /// </summary>
    public class MousePan : DcmMouseEvent
    {
        ImageViewModelBase vm;
        MouseZoom zoomHandler = null;

        public override MouseStatusViewModel.MouseState Status { get { return MouseStatusViewModel.MouseState.Pan; } }

        static private System.Windows.Input.Cursor OpenCursor = null;
        static private System.Windows.Input.Cursor CloseCursor = null;
        public override System.Windows.Input.Cursor MouseCursor
        {
            get
            {
                if (OpenCursor == null)
                {
                    OpenCursor = Common.Util.GetCursor("open_hand");
                }
                return OpenCursor;
            }
        }
        public MousePan(ImageViewModelBase vm, ButtonType type)
        {
            Type = type;
            this.vm = vm;
            if (OpenCursor == null)
            {
                OpenCursor = Common.Util.GetCursor("open_hand");
            }
            if (CloseCursor == null)
            {
                CloseCursor = Common.Util.GetCursor("close_hand");
            }
        }
        public override void Reset()
        {
            bSetting = false;
            zoomHandler = null;
        }
        /// <summary>
        /// While a zoom is delegated, moves go only to it and panning is skipped.
        /// </summary>
        public override void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (zoomHandler != null)
            {
                zoomHandler.OnMouseMove(sender, e);
                return;
            }
            if (bSetting == true)
            {
                var framework = sender as FrameworkElement;
                CurrentPos = e.GetPosition(framework);
                var orgSize = framework.RenderSize;
                Vector move = Point.Subtract(PrevPos, CurrentPos);
                // The open-hand cursor switches to the closed hand once the pan actually moves.
                framework.Cursor = CloseCursor;

                // The screen delta is divided by the scale so the content keeps pace with the
                // pointer at any zoom; at scale 2, dragging 10 pixels left adds 5 to
                // ContentOffsetX.
                Viewer.ContentOffsetX += move.X / Viewer.ContentScale;
                Viewer.ContentOffsetY += move.Y / Viewer.ContentScale;

                vm.Offset = new System.Windows.Point(Viewer.ContentOffsetX, Viewer.ContentOffsetY);
                PrevPos = CurrentPos;
            }
        }

        /// <summary>
        /// A press less than 40 units from the sender's right edge starts zooming: with a width of
        /// 800, x = 770 leaves 30. The zoom handler is not built by GetInstance, so it is given the
        /// Viewer here.
        /// </summary>
        public override void OnMouseButtonDown(object sender, MouseButtonEventArgs e)
        {
            var framework = sender as FrameworkElement;
            if (framework.ActualWidth - e.GetPosition(framework).X < 40)
            {
                zoomHandler = new MouseZoom(vm, Type, true);
                zoomHandler.Viewer = Viewer;
                zoomHandler.OnMouseButtonDown(sender, e);
                bSetting = true;
                return;
            }
            // No pan starts when the offset is zero and the image fits inside the element, or when
            // the press falls outside the image area; bSetting then stays false and moves are
            // ignored.
            if (Viewer.ContentOffsetX == 0 && Viewer.ContentOffsetY == 0
                && framework.ActualHeight > vm.ImageInfo.DisplayHeight
                && framework.ActualWidth > vm.ImageInfo.DisplayWidth)
                return;
            Point p = e.GetPosition(Content);
            if (p.X < 0)
                return;
            if (p.Y < 0)
                return;
            if (p.X > vm.ImageInfo.DisplayWidth)
                return;
            if (p.Y > vm.ImageInfo.DisplayHeight)
                return;

            framework.Cursor = OpenCursor;
            DownPos = e.GetPosition(framework);
            PrevPos = e.GetPosition(framework);
            framework.CaptureMouse();
            bSetting = true;
            framework.Cursor = OpenCursor;
        }

        /// <summary>
        /// A delegated zoom receives the release and is dropped once its gesture has ended, so the
        /// next press checks the edge zone again.
        /// </summary>
        public override void OnMouseButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (zoomHandler != null)
            {
                zoomHandler.OnMouseButtonUp(sender, e);
                if (zoomHandler.IsSetting == false)
                    zoomHandler = null;
                bSetting = false;
                return;
            }
            if (bSetting == true)
            {
                var framework = sender as FrameworkElement;
                framework.ReleaseMouseCapture();
                bSetting = false;
                framework.Cursor = null;
            }
        }

        /// <summary>
        /// A frame change ends the pan and discards any delegated zoom.
        /// </summary>
        public override void OnFrameChange()
        {
            Reset();
        }
    }
}
