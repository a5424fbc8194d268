/*
 * Lets the user draw a circle measurement on the image canvas with the mouse. A press inside the
 * image content starts a session: it captures the mouse, creates a Circle centred at the press
 * point, adds it to the canvas and confines pointer movement. Moves then update the radius point.
 * A qualifying release adds the circle to the view model's annotations, while Reset or a frame
 * change removes an unfinished circle. bSetting marks an active session.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Sycorax.Common;
using Sycorax.Controls;
using static Sycorax.ViewModel.AnnotationList;

namespace Sycorax.ViewModel
{
    internal class MeasureCircle : DrawMeasurement
    {

        /// <summary>
        /// Shared by every instance and loaded on first use by MouseCursor.
        /// </summary>
        private static Cursor thisCursor;
        private FrameworkElement targetElement;
        private Circle CircleVM;
        /// <summary>
        /// Counts releases within one session so that a second release ends the drawing even
        /// without a drag.
        /// </summary>
        private int MouseUpCount;

        public override Cursor MouseCursor
        {
            get
            {
                if (thisCursor == null)
                {
                    thisCursor = Util.GetCursor("circle");
                }
                return thisCursor;
            }
        }

        public MeasureCircle(ImageViewModelBase vm, DcmMouseEvent.ButtonType type, Canvas canvas, FrameworkElement content, ContentViewer viewer )
            : base(vm, type, canvas, content, viewer)
        {

        }

        public override void Reset()
        {

            // Outside a session there is nothing to undo, so a circle already added to Annotations
            // stays on the canvas.
            if (bSetting)
            {
                targetElement.ReleaseMouseCapture();
                targetElement.Cursor = null;

                MouseUpCount = 0;

                DrawMeasurement.UnLimitMouseMoveArea();
                CircleVM.RemoveElement(this.Canvas);
                CircleVM = null;
                targetElement = null;
            }
            bSetting = false;
        }

        public override void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (bSetting)
            {
                FrameworkElement elem = sender as FrameworkElement;

                this.CurrentPos = e.GetPosition(elem);
                // The radius point uses canvas coordinates, the same space as the centre given to
                // Circle.
                Point now = e.GetPosition(this.Canvas);
                CircleVM.RadiusPosition = now;
                PrevPos = CurrentPos;
            }
        }

        public override void OnMouseButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!DrawMeasurement.InInsideContent(this.Content, this.Vm.ImageInfo, e))
            {
                return;
            }

            if (!Vm.ShowAnnotation)
            {
                Vm.ShowAnnotation = true;
            }

            FrameworkElement elem = sender as FrameworkElement;
            Point now = e.GetPosition(this.Canvas);
            if (bSetting == false)
            {
                targetElement = elem;
                targetElement.Cursor = MouseCursor;
                DownPos = e.GetPosition(elem);
                PrevPos = e.GetPosition(elem);
                targetElement.CaptureMouse();
                CircleVM = new Circle(now, Vm.PixelSpacing, this.Viewer.ContentScale);
                CircleVM.AddElement(Canvas, Viewer.ContentScale, Vm.Transformation, true);
                bSetting = true;
                DrawMeasurement.LimitMouseMoveArea(this.Canvas);
            }
        }

        public override void OnMouseButtonUp(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement elem = sender as FrameworkElement;
            // The post-increment makes the first release compare 0 and the second compare 1, so
            // the second release finishes. A first release also finishes when the drag, divided by
            // ContentScale, exceeds 5; at scale 2, a 12-pixel drag gives 6.
            if (bSetting && ((MouseUpCount++ == 1) || ((Math.Abs((DownPos - e.GetPosition(elem)).Length) / this.Viewer.ContentScale) > 5d)))
            {
                elem.ReleaseMouseCapture();

                bSetting = false;
                elem.Cursor = null;

                MouseUpCount = 0;

                DrawMeasurement.UnLimitMouseMoveArea();
                Vm.Annotations.Add(CircleVM);
                targetElement = null;
            }
        }

        public override void OnFrameChange()
        {
            Reset();
        }

    }
}
