/*
 * Implements three mouse tools that draw on the image overlay Canvas: an angle built from two
 * dragged lines, a text note entered in a dialog, and an eraser that removes the annotation under
 * the pointer. Each tool overrides the DrawMeasurement handlers for move, press and release, plus
 * Reset and OnFrameChange. A finished annotation is added to the Canvas and appended to
 * Vm.Annotations, and erasing undoes both, so the two stay in step. Annotation geometry uses
 * Canvas coordinates, while drag lengths use the sender's own coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Sycorax.Common;
using Sycorax.Controls;
using Sycorax.Dialogs;

/*
 * このファイルに記載されているクラスは計測ツール用のクラスです
 * 計測ツール用クラスは DrawMeasurement クラスを継承すれば共通化される機能があります
 */
namespace Sycorax.ViewModel {
    /// <summary>
    /// Runs a four-step mode machine. A press starts line one, and a release past the drag
    /// threshold fixes its end. The next press starts line two, and a release past the threshold
    /// there commits the angle. The mouse stays captured while line one is drawn, so both
    /// click-move-click and drag work.
    /// </summary>
    class MeasureAngle : DrawMeasurement
    {
        /// <summary>
        /// Shared by all MeasureAngle instances and loaded on the first read of MouseCursor.
        /// </summary>
        static Cursor thisCursor;
        FrameworkElement targetElement;
        /// <summary>
        /// The angle under construction; it is set only while bSetting is true.
        /// </summary>
        AnnotationList.Angle AngleVM;
        AngleMode settingMode = AngleMode.WaitingFirstStart;

        public override Cursor MouseCursor
        {
            get
            {
                if (thisCursor == null)
                {
                    thisCursor = Util.GetCursor("angle");
                }
                return thisCursor;
            }
        }


        public MeasureAngle( ImageViewModelBase vm, DcmMouseEvent.ButtonType type, Canvas canvas, FrameworkElement content, ContentViewer viewer )
            : base( vm, type, canvas, content, viewer )
        {

        }
        /// <summary>
        /// Drops a half-drawn angle: it releases capture, clears the cursor and removes the angle's
        /// shapes from the Canvas. Nothing is added to Vm.Annotations here.
        /// </summary>
        public override void Reset()
        {
            if( bSetting )
            {
                targetElement.ReleaseMouseCapture();
                targetElement.Cursor = null;
                AngleVM.RemoveElement( Canvas );
                AngleVM = null;
            }
            bSetting     = false;
            settingMode  = AngleMode.WaitingFirstStart;
        }
        public override void OnMouseMove( object sender, MouseEventArgs e )
        {
            // No line follows the pointer before a press, so line two is not drawn until its start
            // is pressed.
            if( settingMode == AngleMode.WaitingFirstStart ||
                settingMode == AngleMode.WaitingSecondStart )
            {
                return;
            }
            FrameworkElement target = sender as FrameworkElement;
            CurrentPos = e.GetPosition( target );
            Point pos  = e.GetPosition( Canvas );
            if( settingMode == AngleMode.WaitingFirstEnd )
            {
                AngleVM.End1 = pos;
            }
            else if( settingMode == AngleMode.WaitingSecondEnd )
            {
                AngleVM.End2 = pos;
            }
            PrevPos = CurrentPos;
        }
        /// <summary>
        /// Presses outside the image content are ignored and leave the mode unchanged. A press in
        /// WaitingFirstEnd or WaitingSecondEnd only re-captures and sets the cursor, because those
        /// lines are finished on release.
        /// </summary>
        public override void OnMouseButtonDown( object sender, MouseButtonEventArgs e )
        {
            if( InInsideContent( Content, Vm.ImageInfo, e ) )
            {
                if( !Vm.ShowAnnotation )
                {
                    Vm.ShowAnnotation = true;
                }
                FrameworkElement target = sender as FrameworkElement;
                targetElement = target; // マウスが動いてコントロールから外れてもイベントを受け取れるのでコントロールを記憶
                Point pos = e.GetPosition( Canvas );
                target.Cursor = MouseCursor;
                PrevPos = e.GetPosition( target );
                target.CaptureMouse();

                if( settingMode == AngleMode.WaitingFirstStart )
                {
                    // Start and end of line one both begin at the press point; OnMouseMove moves
                    // End1 from here.
                    AngleVM = new AnnotationList.Angle( pos, Vm.PixelSpacing, Viewer.ContentScale );
                    AngleVM.AddElement( Canvas, Viewer.ContentScale, Vm.Transformation, true );
                    settingMode = AngleMode.WaitingFirstEnd;
                    bSetting = true;
                    // DownPos is the reference point for the drag-length test in OnMouseButtonUp.
                    DownPos = e.GetPosition( target );
                }
                else if( settingMode == AngleMode.WaitingSecondStart )
                {
                    AngleVM.Start2 = pos;
                    settingMode = AngleMode.WaitingSecondEnd;
                    DownPos = e.GetPosition( target );
                }
                // マウスボタンを押したらキャプチャ.離したら解放すれば、ボタンを離した時点でイベント取得不可になり、単位計測の計測イベントが無効化されるので
                // 今回は測定確定するまでキャプチャで
            }
        }
        /// <summary>
        /// A release only advances when the pointer moved more than 20 units, in sender
        /// coordinates, from DownPos. Example: press at (100,100) and release at (112,116) gives
        /// length 20, so the mode stays and the line keeps following the pointer until a later
        /// release. Release at (113,116) gives about 20.6, so the step advances.
        /// </summary>
        public override void OnMouseButtonUp( object sender, MouseButtonEventArgs e )
        {
            if( settingMode == AngleMode.WaitingFirstStart )
            {
                return;
            }
            FrameworkElement target = sender as FrameworkElement;
            Point upPoint = e.GetPosition( Canvas );
            Point upPointInTarget = e.GetPosition( target );
            Vector distance = DownPos - upPointInTarget;
            if( settingMode == AngleMode.WaitingFirstEnd )
            {
                if( Math.Abs( distance.Length ) > 20 )
                {
                    settingMode = AngleMode.WaitingSecondStart;
                    target.ReleaseMouseCapture();
                }
            }
            else if( settingMode == AngleMode.WaitingSecondStart )
            {
                // Reached when the press for line two fell outside the content, since only an
                // inside press moves the mode on; line two then starts as a zero-length line at
                // the release point.
                AngleVM.Start2 = upPoint;
                AngleVM.End2   = upPoint;
                settingMode    = AngleMode.WaitingSecondEnd;
            }
            else if( settingMode == AngleMode.WaitingSecondEnd )
            {
                if( Math.Abs( distance.Length ) > 20 )
                {
                    // Commits the angle: the mode returns to the start, the finished Angle goes to
                    // Vm.Annotations and is forgotten here, so a later Reset leaves it on the
                    // Canvas.
                    settingMode = AngleMode.WaitingFirstStart;
                    target.ReleaseMouseCapture();
                    Vm.Annotations.Add( AngleVM );
                    AngleVM     = null;
                    bSetting    = false;
                    target.Cursor = null;
                }
            }
        }
        /// <summary>
        /// A frame change discards any unfinished angle.
        /// </summary>
        public override void OnFrameChange()
        {
            Reset();
        }
        enum AngleMode {
            WaitingFirstStart,  // １本目の線の始点待ち
            WaitingFirstEnd,    // １本目の線の終点待ち
            WaitingSecondStart, // ２本目の線の始点待ち
            WaitingSecondEnd = 8 // ２本目の線の終点待ち
        }
        
    }
    // 注釈入力
    class AnnotationText : DrawMeasurement
    {
        static Cursor thisCursor;

        public override Cursor MouseCursor
        {
            get
            {
                if (thisCursor == null)
                {
                    thisCursor = Util.GetCursor("IBEAM");
                }
                return thisCursor;
            }
        }


        public AnnotationText( ImageViewModelBase vm, DcmMouseEvent.ButtonType type, Canvas canvas, FrameworkElement content, ContentViewer viewer )
            : base( vm, type, canvas, content, viewer )
        {

        }
        public override void Reset()
        {
        }
        /// <summary>
        /// The text tool never captures the mouse and keeps no state, so it simply sets its cursor
        /// on every move.
        /// </summary>
        public override void OnMouseMove( object sender, MouseEventArgs e )
        {
            FrameworkElement target = sender as FrameworkElement;
            target.Cursor = MouseCursor;
        }
        /// <summary>
        /// ShowDialog blocks until the dialog closes, and the dialog is placed at the click's
        /// screen point via PointToScreen. Cancel or empty text adds nothing.
        /// </summary>
        public override void OnMouseButtonDown( object sender, MouseButtonEventArgs e )
        {
            // マウスクリック位置は入力するテキストボックスの表示位置
            Point pos = e.GetPosition( Canvas );

            AnnotationTextDlg dlg = new AnnotationTextDlg( Canvas.PointToScreen(pos) );
            bool? result =  dlg.ShowDialog();

            if( result == true && !string.IsNullOrEmpty( dlg.TargetText ) )
            {
                // The note sits at the clicked Canvas point and is added to the Canvas and to
                // Vm.Annotations together.
                var element = new AnnotationList.Text( pos, dlg.TargetText, Viewer.ContentScale );
                element.AddElement( Canvas, Viewer.ContentScale, Vm.Transformation, true );
                Vm.Annotations.Add( element );
                if( !Vm.ShowAnnotation )
                {
                    Vm.ShowAnnotation = true;
                }

            }
        }
        public override void OnMouseButtonUp( object sender, MouseButtonEventArgs e )
        {

        }
        public override void OnFrameChange()
        {
            Reset();
        }
    }
    // 消しゴム
    class MeasureErase : DrawMeasurement
    {
        static Cursor thisCursor;

        public override Cursor MouseCursor
        {
            get
            {
                if (thisCursor == null)
                {
                    thisCursor = Util.GetCursor("erase");
                }
                return thisCursor;
            }
        }


        public MeasureErase( ImageViewModelBase vm, DcmMouseEvent.ButtonType type, Canvas canvas, FrameworkElement content, ContentViewer viewer )
            : base( vm, type, canvas, content, viewer )
        {

        }
        public override void Reset()
        {

        }
        /// <summary>
        /// Shows the eraser cursor whenever the hit test finds any visual, even one that is not an
        /// annotation; the press handler checks further.
        /// </summary>
        public override void OnMouseMove( object sender, MouseEventArgs e )
        {
            FrameworkElement target = sender as FrameworkElement;
            HitTestResult result = VisualTreeHelper.HitTest( Canvas, e.GetPosition(Canvas) );
            target.Cursor = ( result != null )? MouseCursor : null;
        }
        /// <summary>
        /// Removes only when the topmost visual hit is a FrameworkElement whose DataContext is an
        /// IAnnotation; other hits do nothing. The shapes leave the Canvas and the entry leaves
        /// Vm.Annotations, which mirrors how the tools add them.
        /// </summary>
        public override void OnMouseButtonDown( object sender, MouseButtonEventArgs e )
        {
            HitTestResult result = VisualTreeHelper.HitTest( Canvas, e.GetPosition(Canvas) );
            if( result != null )
            {
                FrameworkElement hitElement = result.VisualHit as FrameworkElement;
                if( hitElement != null )
                {
                    var annotation = hitElement.DataContext as IAnnotation;
                    if( annotation != null )
                    {
                        annotation.RemoveElement( Canvas );
                        Vm.Annotations.Remove( annotation );
                    }
                }
            }
        }
        public override void OnMouseButtonUp( object sender, MouseButtonEventArgs e )
        {

        }
        public override void OnFrameChange()
        {
            Reset();
        }
    }
}
