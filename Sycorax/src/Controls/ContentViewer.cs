/*
 * Zoom and pan host for one child. The child is laid out at its own size and drawn through a
 * scale and a translation: ContentScale 1 is 100 %, and ContentOffsetX/Y are the content
 * coordinates shown at the viewer's top-left corner, so a pan adds a screen move divided by the
 * scale. ContentScaleChanged is raised on every change of ContentScale.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Sycorax.Controls
{
    /// <summary>
    /// 拡大・移動表示用コンテナ
    /// </summary>
    public class ContentViewer : ContentControl
    {
        #region DependencyProperty

        /// <summary>
        /// New values pass through ContentScale_Coerce before they are stored, and the
        /// changed-value callback rebuilds the transforms.
        /// </summary>
        public static readonly DependencyProperty ContentScaleProperty =
            DependencyProperty.Register("ContentScale", typeof(double), typeof(ContentViewer),
            new FrameworkPropertyMetadata(1.0, ContentScale_PropertyChanged, ContentScale_Coerce));

        public static readonly DependencyProperty ContentOffsetXProperty =
            DependencyProperty.Register("ContentOffsetX", typeof(double), typeof(ContentViewer),
            new FrameworkPropertyMetadata(0.0, ContentOffset_PropertyChanged));

        public static readonly DependencyProperty ContentOffsetYProperty =
            DependencyProperty.Register("ContentOffsetY", typeof(double), typeof(ContentViewer),
            new FrameworkPropertyMetadata(0.0, ContentOffset_PropertyChanged));

        /// <summary>
        /// 最小倍率
        /// </summary>
        public static double MinScale = 0.01;

        /// <summary>
        /// 最大倍率
        /// </summary>
        public static double MaxScale = 20.0;

        /// <summary>
        /// NaN or infinite scales become 1.0, and any other value is clamped to MinScale..MaxScale:
        /// 50 becomes 20 and 0 becomes 0.01. Changing MinScale or MaxScale does not re-coerce a
        /// scale that is already set.
        /// </summary>
        private static object ContentScale_Coerce(DependencyObject o, object value)
        {
            double scale = (double)value;
            if (double.IsNaN(scale) || double.IsInfinity(scale))
                return 1.0;
            return Math.Min(Math.Max(scale, MinScale), MaxScale);
        }

        private static void ContentScale_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ContentViewer c = (ContentViewer)o;
            c.UpdateTransform();
            // Raised after the transforms are updated, so handlers see the new rendering; a value
            // that coerces to the current one leaves the property unchanged and raises nothing.
            if (c.ContentScaleChanged != null)
                c.ContentScaleChanged(c, EventArgs.Empty);
        }

        private static void ContentOffset_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((ContentViewer)o).UpdateTransform();
        }

        #endregion

        private readonly ScaleTransform scaleTransform = new ScaleTransform();
        private readonly TranslateTransform translateTransform = new TranslateTransform();
        /// <summary>
        /// Set when ScaleToFit runs before the viewer or its child has a size; OnRenderSizeChanged
        /// retries the fit for as long as it stays set.
        /// </summary>
        private bool fitPending = false;

        /// <summary>
        /// ContentScale が変わるたびに発生
        /// </summary>
        public event EventHandler ContentScaleChanged;

        /// <summary>倍率 (1 = 100%)</summary>
        public double ContentScale
        {
            get { return (double)GetValue(ContentScaleProperty); }
            set { SetValue(ContentScaleProperty, value); }
        }

        /// <summary>表示左端のコンテンツ座標</summary>
        public double ContentOffsetX
        {
            get { return (double)GetValue(ContentOffsetXProperty); }
            set { SetValue(ContentOffsetXProperty, value); }
        }

        /// <summary>表示上端のコンテンツ座標</summary>
        public double ContentOffsetY
        {
            get { return (double)GetValue(ContentOffsetYProperty); }
            set { SetValue(ContentOffsetYProperty, value); }
        }

        public ContentViewer()
        {
            ClipToBounds = true;
        }

        /// <summary>
        /// コンテンツ全体が表示領域に収まるように拡大率を設定し中央に置く
        /// (表示領域の大きさが決まっていなければ決まった時に行う)
        /// </summary>
        public void ScaleToFit()
        {
            Size content = ContentSize;
            // With any zero size the fit can't be computed, so it is postponed until the next size
            // change.
            if (ActualWidth == 0 || ActualHeight == 0 || content.Width == 0 || content.Height == 0)
            {
                fitPending = true;
                return;
            }
            fitPending = false;
            // Example: a 400x300 viewer and 800x400 content give scale min(0.5, 0.75) = 0.5,
            // offset X = -(800 - 800)/2 = 0 and offset Y = -(600 - 400)/2 = -100, which centres
            // the content with 100 content units of space above and below it.
            double scale = Math.Min(ActualWidth / content.Width, ActualHeight / content.Height);
            ContentScale = scale;
            // Reads the value back because coercion may have clamped it, and the offsets must use
            // the scale actually applied.
            scale = ContentScale;
            ContentOffsetX = -(ActualWidth / scale - content.Width) / 2;
            ContentOffsetY = -(ActualHeight / scale - content.Height) / 2;
        }

        /// <summary>
        /// 表示領域の中心を基準に拡大率を変更
        /// </summary>
        public void ZoomTo(double newScale)
        {
            // Centre of the view in content coordinates: a width of 400 at scale 2 with offset X
            // 50 gives 50 + 100 = 150.
            Point center = new Point(ContentOffsetX + ActualWidth / ContentScale / 2,
                                     ContentOffsetY + ActualHeight / ContentScale / 2);
            ZoomAboutPoint(newScale, center);
        }

        /// <summary>
        /// コンテンツ座標上の点が画面上で動かないように拡大率を変更
        /// </summary>
        public void ZoomAboutPoint(double newScale, Point contentZoomFocus)
        {
            double oldScale = ContentScale;
            // Example: with offset (0, 0), scale 1 and focus (100, 50), the screen point is (100,
            // 50); at scale 2 the offsets become 100 - 50 = 50 and 50 - 25 = 25, and (100 - 50)
            // times 2 = 100 keeps the focus in place.
            double screenX = (contentZoomFocus.X - ContentOffsetX) * oldScale;
            double screenY = (contentZoomFocus.Y - ContentOffsetY) * oldScale;
            ContentScale = newScale;
            // Uses the coerced scale, so the focus stays fixed even when newScale was clamped.
            double scale = ContentScale;
            ContentOffsetX = contentZoomFocus.X - screenX / scale;
            ContentOffsetY = contentZoomFocus.Y - screenY / scale;
        }

        private Size ContentSize
        {
            get
            {
                UIElement child = ChildElement;
                // DesiredSize has a value only after MeasureOverride has measured the child.
                return (child == null) ? new Size(0, 0) : child.DesiredSize;
            }
        }

        private UIElement ChildElement
        {
            get
            {
                if (VisualChildrenCount == 0)
                    return null;
                return GetVisualChild(0) as UIElement;
            }
        }

        protected override Size MeasureOverride(Size constraint)
        {
            // The child takes its own size whatever room the viewer has.
            UIElement child = ChildElement;
            if (child != null)
                child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            // When the parent offers unlimited room, the viewer asks for the content size;
            // otherwise it takes all the room it is given.
            double w = double.IsInfinity(constraint.Width) ? ContentSize.Width : constraint.Width;
            double h = double.IsInfinity(constraint.Height) ? ContentSize.Height : constraint.Height;
            return new Size(w, h);
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            UIElement child = ChildElement;
            if (child != null)
            {
                // The child is always placed at the origin at its natural size; all zooming and
                // panning come from its render transform.
                child.Arrange(new Rect(child.DesiredSize));
                TransformGroup group = child.RenderTransform as TransformGroup;
                // TransformGroup applies its children in order, translating by minus the offset
                // and then scaling, so a content point p appears at (p - offset) times scale. The
                // group is installed only when the child doesn't already carry it, and it replaces
                // any other RenderTransform the child had.
                if (group == null || !group.Children.Contains(scaleTransform))
                {
                    group = new TransformGroup();
                    group.Children.Add(translateTransform);
                    group.Children.Add(scaleTransform);
                    child.RenderTransform = group;
                }
            }
            return arrangeBounds;
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            if (fitPending)
            {
                // Deferred to Loaded priority so the fit runs after the layout pass has measured
                // the child.
                Dispatcher.BeginInvoke(new Action(ScaleToFit), System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }

        /// <summary>
        /// Called on every change of scale or offset; these transforms are the same objects placed
        /// in the group set on the child in ArrangeOverride.
        /// </summary>
        private void UpdateTransform()
        {
            scaleTransform.ScaleX = ContentScale;
            scaleTransform.ScaleY = ContentScale;
            translateTransform.X = -ContentOffsetX;
            translateTransform.Y = -ContentOffsetY;
        }
    }
}
