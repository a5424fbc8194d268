/*
 * A behavior for Window that animates the window's Opacity from OpacityFrom to OpacityTo over
 * Duration milliseconds once it first loads. By default that is a 300 ms fade from 0 to 1. The
 * three properties are read only when the animation is built in the Loaded handler, so changes
 * after that have no effect.
 */
using System;
using System.Windows;
using System.Windows.Interactivity;
using System.Windows.Media.Animation;

namespace Sycorax.Behavior
{
    public class FadeBehavior : Behavior<Window>
    {
        #region プロパティ
        /// <summary>
        /// Milliseconds, not a TimeSpan; the default of 300 gives a fade of 0.3 seconds.
        /// </summary>
        public static readonly DependencyProperty DurationProperty = DependencyProperty.Register(
            "Duration",
            typeof(Double),
            typeof(FadeBehavior),
            new UIPropertyMetadata((Double)300));

        public Double Duration
        {
            get
            {
                return (Double)GetValue(DurationProperty);
            }
            set
            {
                SetValue(DurationProperty, value);
            }
        }

        public static readonly DependencyProperty OpacityFromProperty = DependencyProperty.Register(
            "OpacityFrom",
            typeof(Double),
            typeof(FadeBehavior),
            new UIPropertyMetadata((Double)0));

        public Double OpacityFrom
        {
            get
            {
                return (Double)GetValue(OpacityFromProperty);
            }
            set
            {
                SetValue(OpacityFromProperty, value);
            }
        }

        public static readonly DependencyProperty OpacityToProperty = DependencyProperty.Register(
            "OpacityTo",
            typeof(Double),
            typeof(FadeBehavior),
            new UIPropertyMetadata((Double)1));

        public Double OpacityTo
        {
            get
            {
                return (Double)GetValue(OpacityToProperty);
            }
            set
            {
                SetValue(OpacityToProperty, value);
            }
        }
        #endregion

        #region メソッド

        protected override void OnAttached()
        {
            base.OnAttached();

            // The animation waits for Loaded rather than starting here, because the window is
            // attached but not yet shown at this point.
            AssociatedObject.Loaded += OnWindowLoaded;
        }

        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing first makes the fade run once even if Loaded is raised again.
            AssociatedObject.Loaded -= OnWindowLoaded;

            DoubleAnimation opacityAnimation = new DoubleAnimation();
            opacityAnimation.From = OpacityFrom;
            opacityAnimation.To = OpacityTo;
            // Duration is turned into milliseconds here, so a value of 1000 means one second.
            opacityAnimation.Duration = new Duration(TimeSpan.FromMilliseconds(Duration));
            opacityAnimation.AutoReverse = false;
            Storyboard.SetTarget(opacityAnimation, AssociatedObject);
            Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath(Window.OpacityProperty));

            Storyboard story = new Storyboard();
            story.Children.Add(opacityAnimation);
            // With the storyboard's default fill behaviour the final opacity is held after the
            // fade, so direct later assignments to the window's Opacity are overridden while it
            // holds.
            story.Begin();
        }
        #endregion
    }
}
