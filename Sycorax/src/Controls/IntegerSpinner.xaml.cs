/*
 * Integer spinner control whose value, minimum and maximum are dependency properties, so they can
 * be bound and styled. A change to any of the three invalidates the control's rendering. The up
 * and down buttons step the value by one and refuse a step that would leave the range.
 */
using System.Windows;
using System.Windows.Controls;

namespace Sycorax.Controls
{
    /// <summary>
    /// IntegerSpinner.xaml の相互作用ロジック
    /// </summary>
    public partial class IntegerSpinner : UserControl
    {
        static int defaultMinimun = 0;
        public static readonly DependencyProperty MinimumValueProperty =
            DependencyProperty.Register("MinimumValue", typeof(int), typeof(IntegerSpinner)
            , new FrameworkPropertyMetadata(
            defaultMinimun, new PropertyChangedCallback((o, e) =>
            {
                (o as IntegerSpinner).InvalidateVisual();
            })));

        static int defaultMaximum = 10;
        public static readonly DependencyProperty MaximumValueProperty =
        DependencyProperty.Register("MaximumValue", typeof(int), typeof(IntegerSpinner)
        , new FrameworkPropertyMetadata(
        defaultMaximum, new PropertyChangedCallback((o, e) =>
        {
            (o as IntegerSpinner).InvalidateVisual();
        })));

        #region publick properties

        public int MinimumValue
        {
            get { return (int)GetValue(MinimumValueProperty); }
            set { SetValue(MinimumValueProperty, value); }
        }

        public int MaximumValue
        {
            get { return (int)GetValue(MaximumValueProperty); }
            set { SetValue(MaximumValueProperty, value); }
        }

        /// <summary>
        /// The default is 10, equal to the default maximum, so a fresh spinner starts at its top.
        /// </summary>
        static int defaultIntValue = 10;
        public static readonly DependencyProperty IntValueProperty =
            DependencyProperty.Register("IntValue", typeof(int), typeof(IntegerSpinner)
            , new FrameworkPropertyMetadata(
            defaultIntValue, new PropertyChangedCallback((o, e) =>
            {
                (o as IntegerSpinner).InvalidateVisual();
            })));

        public int IntValue
        {
            get { return (int)GetValue(IntValueProperty); }
            set 
            {
                SetValue(IntValueProperty, value); 
            }
        }


        #endregion
        public IntegerSpinner()
        {
            InitializeComponent();
            // only the inner panel binds to this control, so a host can bind IntValue
            this.Root.DataContext = this;
        }
        /// <summary>
        /// Checks the next value before writing it, so with IntValue 10 and MaximumValue 10 (both
        /// defaults) the press does nothing; a value set directly through the property is not
        /// checked here.
        /// </summary>
        private void Up_Click(object sender, RoutedEventArgs e)
        {
            var c = IntValue + 1;
            if (c <= MaximumValue )
            {
                IntValue += 1;
            }
        }
        /// <summary>
        /// Mirror of Up_Click: with IntValue 0 and MinimumValue 0 the computed -1 fails the test
        /// and the value stays 0.
        /// </summary>
        private void Down_Click(object sender, RoutedEventArgs e)
        {
            var c = IntValue - 1;
            if (c >= MinimumValue)
            {
                IntValue -= 1;
            }
        }
    }
}
