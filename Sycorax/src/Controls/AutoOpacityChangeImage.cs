/*
 * An Image subclass that dims itself while disabled. A type-level override of IsEnabled sets
 * Opacity to DisableOpacity (0.3 unless changed) when the control becomes disabled, and back to
 * 1.0 when it becomes enabled again. Changing DisableOpacity only requests a redraw; the opacity
 * itself is recomputed on the next IsEnabled change.
 */
namespace Sycorax.Controls
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// 独自実装のImageControl
    /// 
    /// 無効時に透過させます。
    /// </summary>
    public class AutoOpacityChangeImage : Image
    {

        /// <summary>
        /// バインディング用プロパティ
        /// </summary>
        public static readonly DependencyProperty DisableOpacityProperty;
        /// <summary>
        /// 無効時の透過率
        /// </summary>
        private static double defaultOpacity;

        /// <summary>
        /// バインディング用プロパティ
        /// </summary>
        public double DisableOpacity
        {
            // Bindings, styles and animations call GetValue and SetValue on DisableOpacityProperty
            // directly, so any logic added to this wrapper would be bypassed.
            get { return (double)GetValue(DisableOpacityProperty); }
            set { SetValue(DisableOpacityProperty, value); }
        }
        static AutoOpacityChangeImage()
        {
            // Must be assigned before Register, because the metadata copies the value at that
            // moment; registering first would capture the static field's initial 0.0.
            defaultOpacity = 0.3;
            DisableOpacityProperty = DependencyProperty.Register("DisableOpacity",
                                                                typeof(double), typeof(AutoOpacityChangeImage),
                                                                    new FrameworkPropertyMetadata(AutoOpacityChangeImage.defaultOpacity, (o, e) =>
                                                                    {
                                                                        // Only requests a re-render. A disabled image keeps
                                                                        // its current Opacity until IsEnabled changes again.
                                                                        var image = o as AutoOpacityChangeImage;
                                                                        image.InvalidateVisual();
                                                                    }
                                                            ));

            // The override applies to this type only and keeps the default of true. Because the
            // callback runs only on a change, a control that starts enabled never has its Opacity
            // touched until it is first disabled.
            UIElement.IsEnabledProperty.OverrideMetadata(typeof(AutoOpacityChangeImage), new FrameworkPropertyMetadata(true, AutoOpacityChangeImageIsEnabledPropertyChanged));
        }

        /// <summary>
        /// AutoOpacityChangeImageに適用するIsEnabledプロパティが変化した時に呼び出されます。
        /// </summary>
        /// <param name="source">DependencyObject型のインスタンス</param>
        /// <param name="args">DependencyPropertyChangedEventArgs型の引数</param>
        private static void AutoOpacityChangeImageIsEnabledPropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs args)
        {

            var image = source as AutoOpacityChangeImage;
            var newValue = System.Convert.ToBoolean(args.NewValue);
            if (image != null)
            {
                // With DisableOpacity 0.3, disabling gives Opacity 0.3 and re-enabling gives 1.0.
                // This replaces any Opacity set elsewhere on the control.
                image.Opacity = !newValue ? image.DisableOpacity : 1.0;
            }
        }

    }
}
