/*
 * A user control whose combo box lists color names and exposes the chosen name as the string
 * dependency property SelectedColor, which defaults to "White". The names are filled in on load
 * from the public static properties that System.Drawing.Color declares, which are its named
 * colors.
 */
namespace Sycorax.Controls
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Media;

    /// <summary>
    /// フォント色選択用カスタムコントロール
    /// </summary>
    public partial class ColorComboBox : UserControl
    {
        /// <summary>
        /// Registered with RegisterAttached but also read through the instance wrapper below. A
        /// change to it triggers new measure and arrange passes.
        /// </summary>
        public static readonly DependencyProperty SelectedColorProperty =
            DependencyProperty.RegisterAttached("SelectedColor", typeof(string), typeof(ColorComboBox), new FrameworkPropertyMetadata("White", FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

        public string SelectedColor
        {
            get { return (string)this.GetValue(SelectedColorProperty); }
            set { this.SetValue(SelectedColorProperty, value); }
        }
        public ColorComboBox()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// ロイドイベントハンドラ
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var list = new List<string>();
            Type colors = typeof(System.Drawing.Color);
            // DeclaredOnly keeps inherited static members out, so only Color's own named-color
            // properties are listed. Reflection does not guarantee any order for the returned
            // properties.
            var props = colors.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly);
            foreach (var item in props)
            {
                list.Add(item.Name);
            }
            // Runs each time Loaded fires, so the list is rebuilt and replaced whenever the
            // control is loaded again.
            this.Combo.ItemsSource = list.ToArray();
        }
    }
}
