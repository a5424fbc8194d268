/*
 * The "loading" picture shown while a thumbnail is being made: an open ring that turns while
 * shown. Show starts the turning and Stop ends it; Visibility is left to the caller.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Sycorax.Controls
{
    /// <summary>
    /// 読み込み中アニメーション
    /// </summary>
    public class AnimationGif : Image
    {
        private readonly RotateTransform rotate = new RotateTransform();

        public AnimationGif()
        {
            // A three-quarter ring drawn once and shared by every instance.
            this.Source = LoadingImage;
            this.Stretch = Stretch.None;
            this.RenderTransformOrigin = new Point(0.5, 0.5);
            this.RenderTransform = this.rotate;
        }

        private static DrawingImage _LoadingImage = null;
        private static DrawingImage LoadingImage
        {
            get
            {
                if (_LoadingImage == null)
                {
                    var figure = new PathFigure { StartPoint = new Point(12, 2) };
                    figure.Segments.Add(new ArcSegment(new Point(2, 12), new Size(10, 10), 0, true, SweepDirection.Clockwise, true));
                    var geometry = new PathGeometry();
                    geometry.Figures.Add(figure);
                    var pen = new Pen(Brushes.Gray, 3);
                    var drawing = new GeometryDrawing(null, pen, geometry);
                    _LoadingImage = new DrawingImage(drawing);
                    _LoadingImage.Freeze();
                }
                return _LoadingImage;
            }
        }

        /// <summary>
        /// アニメーション開始
        /// </summary>
        public void Show()
        {
            var animation = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(1)));
            animation.RepeatBehavior = RepeatBehavior.Forever;
            this.rotate.BeginAnimation(RotateTransform.AngleProperty, animation);
        }

        /// <summary>
        /// アニメーション停止
        /// </summary>
        public void Stop()
        {
            this.rotate.BeginAnimation(RotateTransform.AngleProperty, null);
        }
    }
}
