/*
 * Dialog for adjusting the display gamma. Its view model starts from the global DcmImage.Gamma.
 * Every change to Gamma writes straight back to that global, recomputes the response curve and
 * asks the main view model to refresh the image settings, so the effect shows live. The dialog
 * reports acceptance only through DialogResult, and Gamma exposes the last value chosen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using Sycorax.ViewModel;

namespace Sycorax.Dialogs
{
    /// <summary>
    /// GammaSettingDlg.xaml の相互作用ロジック
    /// </summary>
    public partial class GammaSettingDlg : Window
    {
        GammaSettingViewModel vm = null;
        public double Gamma { get { return vm.Gamma; } }

        public GammaSettingDlg()
        {
            InitializeComponent();
            vm = new GammaSettingViewModel(Themisto.Imaging.DcmImage.Gamma);
            this.DataContext = vm;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // The gamma is already applied; the caller restores the old one unless this is true.
            this.DialogResult = true;
        }

        /// <summary>
        ///     Gamma 補正設定用ビューモデル
        /// </summary>
        public class GammaSettingViewModel : ViewModelBase
        {
            #region property

            public BitmapSource GammaImage
            {
                get
                {
                    return GetImage(Gamma);
                }
            }
            public BitmapSource SampleImage
            {
                get
                {
                    return _SampleImage;
                }
            }
            /// <summary>
            ///     ガンマ補正値
            /// </summary>
            public double Gamma
            {
                get
                {
                    return _Gamma;
                }
                // The equality test stops repeated sets from recomputing the curve and raising
                // notifications again. Points is rebuilt before its change is raised so listeners
                // read the new curve. GammaImage needs no cache because its getter rebuilds the
                // bitmap.
                set
                {
                    if (_Gamma == value)
                    {
                        return;
                    }
                    _Gamma = value;
                    _Points = GetPoints(_Gamma);
                    RaisePropertyChanged("Gamma");
                    RaisePropertyChanged("Points");
                    RaisePropertyChanged("GammaImage");
                    // The new gamma reaches the shared imaging state only at this point; the
                    // constructor sets the field alone and changes nothing global.
                    Themisto.Imaging.DcmImage.Gamma = value;
                    App.MainVM.UpdateImageSetting();
                }
            }
            /// <summary>
            ///     ガンマ補正値最小値
            /// </summary>
            public double Min
            {
                get
                {
                    return Themisto.Imaging.LUT.PerceptionLUT.GammaMin;
                }
            }
            /// <summary>
            ///     ガンマ補正値最大値
            /// </summary>
            public double Max
            {
                get
                {
                    return Themisto.Imaging.LUT.PerceptionLUT.GammaMax;
                }
            }
            /// <summary>
            ///     ガンマ補正曲線
            /// </summary>
            public PointCollection Points
            {
                get
                {
                    return _Points;
                }
            }


            #endregion

            #region Private Field

            double _Gamma = 1.0;
            PointCollection _Points = new PointCollection();

            #endregion
            public GammaSettingViewModel(double gamma)
            {
                _Gamma = gamma;
                // Taken once from the starting gamma and never rebuilt, so it keeps showing the
                // original curve while GammaImage follows the current one.
                _SampleImage = GetImage(gamma);
                _Points = GetPoints(gamma);
            }
            /// <summary>
            /// Builds 256 points, one per input level, with y = 255 - 255·(i/255)^(1/gamma)
            /// truncated. With gamma 2 and i = 64: 64/255 ≈ 0.251, its square root ≈ 0.501, times
            /// 255 ≈ 127.8, truncated to 127, so y = 128.
            /// </summary>
            PointCollection GetPoints(double gamma)
            {
                //Graph のインデックスと値は上下反対になっている
                PointCollection points = new PointCollection();
                for (int i = 0; i < 256; i++)
                {
                    var val = 255 - Math.Min(255, (int)((255.0 * Math.Pow(i / 255.0, 1 / gamma))));
                    points.Add(new Point(i, val));
                }
                return points;
            }
            BitmapSource GetImage(double gamma)
            {
                PixelFormat format = PixelFormats.Rgb24;
                List<byte> imageData = new List<byte>(256 * 3);
                // Rows run from level 255 down to 0, so the top of the strip is brightest, and
                // each row holds the corrected grey value in all three channels.
                for (int r = 255; r >= 0; r--)
                {
                    byte val = (byte)Math.Min(255, (int)((255.0 * Math.Pow(r / 255.0, 1 / gamma))));
                    imageData.Add(val);//rgb-r
                    imageData.Add(val);// rg-g
                    imageData.Add(val);// -b
                }

                // One pixel wide and 256 rows high, with a stride of three bytes per row; frozen
                // so bindings can share it.
                BitmapSource bitmap = BitmapSource.Create(1, 256, 96, 96, format, null, imageData.ToArray(), 3);
                bitmap.Freeze();
                return bitmap;
            }

            private BitmapSource _SampleImage;
        }

    }


}
