/*
 * Combo box control for choosing a line width from a fixed list, exposing the chosen width as
 * SelectedWidth.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation.Peers;

namespace Sycorax.Controls
{
    /// <summary>
    /// LineComboBox.xaml の相互作用ロジック
    /// </summary>
    public partial class LineComboBox : UserControl
    {
        public LineComboBox()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Defaults to 1.0; a change triggers new measure and arrange passes.
        /// </summary>
        public static readonly DependencyProperty SelectedWidthProperty =
    DependencyProperty.RegisterAttached("SelectedWidth", typeof(double), typeof(LineComboBox), new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

        public double SelectedWidth
        {
            get { return (double)this.GetValue(SelectedWidthProperty); }
            set { this.SetValue(SelectedWidthProperty, value); }
        }
        /// <summary>
        /// Builds a new array on every read, always holding 0.5, 1.0, 2.0 and 3.0.
        /// </summary>
        public double[] LineWidthSources
        {
            get
            {
                return new double[] { 0.5, 1.0, 2.0, 3.0 };
            }
        }


    }
}
