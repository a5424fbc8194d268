/*
 * Code-behind for a control that shows a DICOM series; it only loads the component defined in
 * XAML.
 */
using System.Windows;
using System.Windows.Controls;
using Sycorax.ViewModel;

namespace Sycorax.Controls
{
    /// <summary>
    /// Dicomシリーズを表示するコントロール
    /// </summary>
    public partial class SeriesView : UserControl
    {
       
        /// <summary>
        /// コンストラク
        /// </summary>
        public SeriesView()
        {
            this.InitializeComponent();
        }

       
    }
}
