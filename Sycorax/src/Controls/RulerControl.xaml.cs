/*
 * Draws a measuring bar on a grid: a line whose on-screen length stands for 100 units of
 * PixelSpacing at the current Scale, with evenly spaced notches. Changes to Scale, PixelSpacing
 * and Color, and the Loaded event, rebuild every shape from scratch through UpdatePixelSpacing.
 * RulerPosition and StrokeThickness are only read during a rebuild, so a change to them shows at
 * the next one. A missing or zero spacing leaves the grid empty.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Sycorax.Controls
{
    /// <summary>
    /// w‚Ìƒƒ_ƒtƒbƒOX‚¦‚Ég—p‚·‚é XAML ƒR[ƒh‚Ì—á
    ///
    ///     ‚±‚ÌƒvƒƒpƒeƒB‚Ìî•ñ‚ÌŽb—’I‚È’Ç‰Á
    ///     <MyNamespace:RulerControl/>
    ///
    ///
    /// ‚±‚ÌƒvƒƒpƒeƒB‚Ìî•ñ‚ÌŽb—’I‚È’Ç‰Á
    ///     <MyNamespace:RulerControl/>
    ///
    /// </summary>
    public partial class RulerControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Notch length in device-independent units. Because it is static, a change affects every
        /// ruler at its next rebuild.
        /// </summary>
        public static double NotchesLen = 10;
        public enum Position { Top, Bottom, Left, Right }
        /// <summary>
        /// Registered without a default, so Scale starts at 0 and gives a zero-length ruler until
        /// it is set.
        /// </summary>
        public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register(
           "Scale",
            typeof(double),
            typeof(RulerControl),
            new PropertyMetadata(Value_PropertyChanged)
            );
        private static void Value_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            RulerControl c = o as RulerControl;
            c.Scale = (double)e.NewValue;
            if ((double)e.NewValue != (double)e.OldValue) c.UpdatePixelSpacing();
        }
        //--------------------------------------------
        // C# ‚©‚ç‚ÌƒvƒƒpƒeƒBƒAƒNƒZƒX
        //--------------------------------------------
        public double Scale
        {
            get { return (double)GetValue(ScaleProperty); }
            set { SetValue(ScaleProperty, value); }
        }

        /// <summary>
        /// Bindings and styles must use the registered name RulerPosition. The default is the first
        /// enum member, Top.
        /// </summary>
        public static readonly DependencyProperty PositionProperty = DependencyProperty.Register(
            "RulerPosition",
            typeof(Position),
            typeof(RulerControl),
            new PropertyMetadata(RulerPostion_PropertyChanged)
            );

        private static void RulerPostion_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            RulerControl c = o as RulerControl;
            c.RulerPosition = (Position)e.NewValue;
        }

        public Position RulerPosition
        {
            get { return (Position)GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }

        public static readonly DependencyProperty PixelSpacingProperty = DependencyProperty.Register(
            "PixelSpacing",
          typeof(double?),
          typeof(RulerControl),
          new PropertyMetadata(null, PixelSpacing_PropertyChanged)
          );

        private static void PixelSpacing_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            RulerControl c = o as RulerControl;
            if (c == null) { return; }
            c.PixelSpacing = (double?)e.NewValue;
            double? newSpacing = e.NewValue as double?;
            double? oldSpacing = e.OldValue as double?;
            // Nullable comparison treats null versus null as equal and null versus a number as
            // different, so clearing the spacing also triggers a rebuild that empties the grid.
            if (newSpacing != oldSpacing) { c.UpdatePixelSpacing(); }

        }

        public double? PixelSpacing
        {
            get { return (double?)GetValue(PixelSpacingProperty); }
            set { SetValue(PixelSpacingProperty, value); }
        }


        /// <summary>
        /// With no default, the thickness starts at 0, and lines drawn before a value is given have
        /// zero width.
        /// </summary>
        public static readonly DependencyProperty StrokeThicknessProperty = DependencyProperty.Register(
         "StrokeThickness",
           typeof(double),
           typeof(RulerControl),
           new PropertyMetadata(StrokeThickness_PropertyChanged)
           );
        private static void StrokeThickness_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            RulerControl c = o as RulerControl;
            c.StrokeThickness = (double)e.NewValue;
        }
        //--------------------------------------------
        // C# ‚©‚ç‚ÌƒvƒƒpƒeƒBƒAƒNƒZƒX
        //--------------------------------------------
        public double StrokeThickness
        {
            get { return (double)GetValue(StrokeThicknessProperty); }
            set { SetValue(StrokeThicknessProperty, value); }
        }

        public static readonly DependencyProperty ColorProperty = DependencyProperty.Register(
          "Color",
            typeof(System.Windows.Media.Brush),
            typeof(RulerControl),
            new PropertyMetadata(Color_PropertyChanged)
            );

        private static void Color_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            RulerControl c = o as RulerControl;
            c.Color = (System.Windows.Media.Brush)e.NewValue;
            // A brush change redraws unconditionally, since each path takes its Stroke from Color
            // only when it is built.
            c.UpdatePixelSpacing();
        }
        //--------------------------------------------
        // C# ‚©‚ç‚ÌƒvƒƒpƒeƒBƒAƒNƒZƒX
        //--------------------------------------------
        public System.Windows.Media.Brush Color
        {
            get { return (System.Windows.Media.Brush)GetValue(ColorProperty); }
            set { SetValue(ColorProperty, value); }
        }

        public RulerControl()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Rebuilds the ruler: clears the grid, then adds one main line and notches + 1 notch
        /// paths, the extra one marking the far end.
        /// </summary>
        private void UpdatePixelSpacing()
        {
            Ruler.Children.Clear();
            // Clearing before this check leaves the ruler blank for a missing or zero spacing,
            // instead of dividing by zero.
            if (!PixelSpacing.HasValue || PixelSpacing.Value == 0) { return; }
            // Example: PixelSpacing 0.5 with Scale 1 gives 100 / 0.5 * 1 = 200 units; PixelSpacing
            // 2 with Scale 0.5 gives 25.
            double len = 100 / PixelSpacing.Value * Scale;
            // A length over 50 gets ten divisions, otherwise two. 200 yields intervals of 20 with
            // notches at 0, 20 … 200; 25 yields intervals of 12.5 with notches at 0, 12.5 and 25.
            int notches = len > 50 ? 10 : 2;
            double offset = 0;
            double interval = len / notches;
            if (RulerPosition == Position.Bottom || RulerPosition == Position.Top)
            {
                // A Bottom ruler's notches go toward negative y, which is upward in WPF; a Top
                // ruler's go downward.
                var notchLen = RulerPosition == Position.Bottom ? -NotchesLen : NotchesLen;
                var mainRule = new System.Windows.Media.LineGeometry();
                mainRule.StartPoint = new Point(0, 0);
                mainRule.EndPoint = new Point(len, 0);
                var rulerPath = new Path();
                rulerPath.Stroke = this.Color;
                rulerPath.StrokeThickness = this.StrokeThickness;
                rulerPath.Data = mainRule;
                Ruler.Children.Add(rulerPath);
                for (int i = 0; i < notches + 1; i++)
                {
                    var subRule = new System.Windows.Media.LineGeometry();
                    subRule.StartPoint = new Point(offset, 0);
                    subRule.EndPoint = new Point(offset, notchLen);
                    var notch = new Path();
                    notch.Stroke = Color;
                    notch.StrokeThickness = this.StrokeThickness;
                    notch.Data = subRule;
                    // Aliased edges keep thin notches sharp instead of spread across two pixels by
                    // anti-aliasing.
                    notch.SetValue(RenderOptions.EdgeModeProperty, EdgeMode.Aliased);
                    Ruler.Children.Add(notch);
                    offset += interval;
                }
            }
            else
            {
                // Every position other than Top or Bottom lands here, with x and y swapped. A
                // Right ruler's notches go toward negative x and a Left ruler's toward positive x.
                var notchLen = RulerPosition == Position.Right ? -NotchesLen : NotchesLen;
                var mainRule = new System.Windows.Media.LineGeometry();
                mainRule.StartPoint = new Point(0, 0);
                mainRule.EndPoint = new Point(0, len);
                var rulerPath = new Path();
                rulerPath.Stroke = this.Color;
                rulerPath.StrokeThickness = this.StrokeThickness;
                rulerPath.Data = mainRule;
                Ruler.Children.Add(rulerPath);
                for (int i = 0; i < notches + 1; i++)
                {
                    var subRule = new System.Windows.Media.LineGeometry();
                    subRule.StartPoint = new Point(0, offset);
                    subRule.EndPoint = new Point(notchLen, offset);
                    var notch = new Path();
                    notch.Stroke = Color;
                    notch.StrokeThickness = this.StrokeThickness;
                    notch.Data = subRule;
                    notch.SetValue(RenderOptions.EdgeModeProperty, EdgeMode.Aliased);
                    Ruler.Children.Add(notch);
                    offset += interval;
                }
            }
        }

        private void uc_Loaded(object sender, RoutedEventArgs e)
        {
            // Draws at load even when no redrawing property changed after construction, picking up
            // RulerPosition and StrokeThickness values from markup.
            UpdatePixelSpacing();
        }
    }
}
