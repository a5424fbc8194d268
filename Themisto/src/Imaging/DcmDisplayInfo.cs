/*
 * Carries the display settings (window width and level, invert, overlay and palette) between the
 * view and the painting code; GrayscalePipeline reads WW, WL, UseDefault and Invert from it.
 */
using Themisto.Imaging.Palette;

namespace Themisto.Imaging 
{
    /// <summary>
    /// 화면 출력과 페인트 과정 사이의 정보를 송수신할 컨테이너 클래스.
    /// </summary>
    public class DcmDisplayInfo 
    {
        #region properties
        public double WW { get; set; }
        public double WL { get; set; }
        public bool UseDefault { get; set; }
        public bool Invert { get; set; }
        public bool ShowOverlay { get; set; }
        public IPalette Palette { get; set; }
        #endregion

        /// <summary>
        /// With UseDefault true, GrayscalePipeline uses the image's own window, and WW and WL, left
        /// at 0 here, are not used.
        /// </summary>
        public DcmDisplayInfo()
        {
            UseDefault = true;
            ShowOverlay = true;
            Invert = false;
            Palette = PaletteManager.Find("GrayScale");
        }

        /// <summary>
        /// Copies each setting; Palette refers to the same object as in src, not a new one.
        /// </summary>
        public DcmDisplayInfo(DcmDisplayInfo src)
        {
            WW = src.WW;
            WL = src.WL;
            UseDefault = src.UseDefault;
            Invert = src.Invert;
            ShowOverlay = src.ShowOverlay;
            Palette = src.Palette;
        }
    }
}
