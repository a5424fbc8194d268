/*
 * A user control with a toggle button and a speed slider, exposing CineMode and CineSpeed as
 * dependency properties so a host can bind to them. The button flips CineMode, and the slider is
 * bound two-way to CineSpeed over a range of 0 to 1, the range DcmImageControl's interval expects.
 */
using System.Windows;
using System.Windows.Controls;

namespace Sycorax.Controls
{
    /// <summary>
    /// CineControl.xaml の相互作用ロジック
    /// </summary>
    public partial class CineControl : UserControl
    {
        #region プロパティ
        /// <summary>
        /// CineMode defaults to false, so playback starts switched off until the button is pressed
        /// or a binding sets it.
        /// </summary>
        public static readonly DependencyProperty CineModeProperty =
           DependencyProperty.Register("CineMode", typeof(bool), typeof(CineControl), new PropertyMetadata(false, CineModeProperty_PropertyChanged));

        private static void CineModeProperty_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            CineControl c = (CineControl)o;
            c.SetCurrentValue(CineModeProperty, (bool)e.NewValue);
        }
        public bool CineMode
        {
            get { return (bool)GetValue(CineModeProperty); }
            set { SetValue(CineModeProperty, value); }
        }

        /// <summary>
        /// CineSpeed defaults to 0.5; the slider writes values between 0 and 1 back into it
        /// through its two-way binding.
        /// </summary>
        public static readonly DependencyProperty CineSpeedProperty =
           DependencyProperty.Register("CineSpeed", typeof(double), typeof(CineControl), new PropertyMetadata(0.5, CineSpeedProperty_PropertyChanged));

        private static void CineSpeedProperty_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            CineControl c = (CineControl)o;
            c.SetCurrentValue(CineSpeedProperty, (double)e.NewValue);
        }
        public double CineSpeed
        {
            get { return (double)GetValue(CineSpeedProperty); }
            set { SetValue(CineSpeedProperty, value); }
        }
        #endregion

        public CineControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// コマンド
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Each click inverts the current value, so it acts as an on/off toggle for anything
            // bound to CineMode.
            CineMode = !CineMode;
        }
    }
}
