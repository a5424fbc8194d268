/*
 * One frame of a series for the thumbnail list: the slice, its frame number, whether it is
 * selected, and its picture. BitmapSouce is read on a worker thread, so it returns a frozen bitmap
 * made afresh on each read; UpdateImageSetting asks the thumbnail to read it again ("Bitmap").
 */
using System.Windows.Media.Imaging;

using Themisto.Data;
using Themisto.Imaging;

namespace Sycorax.ViewModel
{
    /// <summary>
    /// スライス(フレーム)の ViewModel
    /// </summary>
    public class SliceViewModel : ViewModelBase
    {
        private bool _IsSelected = false;

        public DcmSeries.DcmSlice Slice { get; private set; }

        public DcmImage Image
        {
            get { return this.Slice.Image; }
        }

        /// <summary>
        /// シリーズ内のフレーム番号 (0 から)
        /// </summary>
        public uint FrameNo
        {
            get { return this.Slice.FrameNo; }
        }

        public bool IsSelected
        {
            get { return this._IsSelected; }
            set
            {
                if (this._IsSelected != value)
                {
                    this._IsSelected = value;
                    RaisePropertyChanged("IsSelected");
                }
            }
        }

        /// <summary>
        /// サムネイル画像 (Freeze 済み)
        /// </summary>
        public BitmapSource BitmapSouce
        {
            get { return ImageViewModelBase.GetBitmapSource(this.Slice.Image); }
        }

        public DataElement this[ushort group, ushort element]
        {
            get { return this.Slice[group, element]; }
        }

        public SliceViewModel(DcmSeries.DcmSlice slice)
        {
            this.Slice = slice;
        }

        /// <summary>
        /// 画像設定(ガンマ・パレット)変更時の再描画
        /// </summary>
        public void UpdateImageSetting()
        {
            RaisePropertyChanged("Bitmap");
        }
    }
}
