/*
 * Lets the user pick one of the loaded color palettes and exposes the choice as the
 * SelectedPalette dependency property. The inner combo box is filled from
 * PaletteManager.LoadedIPalettes when the control is constructed. The nested converter turns each
 * palette into a preview image for display. A change to SelectedPalette only triggers a redraw of
 * the control.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Sycorax.Common;
using Themisto.Imaging;
using Themisto.Imaging.Palette;

namespace Sycorax.Controls
{
    /// <summary>
    /// Interaction logic for ColorPaletteComboBox.xaml
    /// </summary>
    public partial class ColorPaletteComboBox : UserControl
    {
        public class PaletteSampleCreater : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // Any value that is not an IPalette gives null, so the binding shows no preview.
                var palette = value as IPalette;
                if (palette == null)
                    return null;

                // The sample bitmap is rendered through ImagingUtil together with the same palette
                // to produce the returned bitmap source.
                var bitmap = palette.GetSample(true);
               
                //描画
                var source = ImagingUtil.GetBitmapSource(bitmap, palette, 128, 10);
                return source;
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // The converter works in one direction only; converting a preview back to a
                // palette is refused.
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// The property's default is null, so SelectedPalette reads null until something is
        /// assigned.
        /// </summary>
        static IPalette defaultPalette = null;

        /// <summary>
        /// The change callback only invalidates the visual and does not touch the inner combo box.
        /// </summary>
        public static readonly DependencyProperty SelectedPaletteProperty =
        DependencyProperty.Register("SelectedPalette",
                                   typeof(IPalette),
            typeof(ColorPaletteComboBox),
            new FrameworkPropertyMetadata(defaultPalette,
            new PropertyChangedCallback((o,e)=>
                {
                    (o as ColorPaletteComboBox).InvalidateVisual();
                })));


        public IPalette SelectedPalette
        {
            get { return (IPalette)this.GetValue(SelectedPaletteProperty); }
            set { this.SetValue(SelectedPaletteProperty, value); }
        }

        /// <summary>
        /// Each read of this property creates a new converter instance.
        /// </summary>
        public static PaletteSampleCreater Converter
        {
            get
            {
                return new PaletteSampleCreater();
            }
        }

        public ColorPaletteComboBox()
        {
            this.InitializeComponent();
            this.cmb.ItemsSource = PaletteManager.LoadedIPalettes;
            
        }


    }
}
