/*
 * Abstract base for image view models. It declares the image, frame, windowing, overlay,
 * annotation and display-state members that each concrete viewer supplies, and adds shared logic
 * built on them. The nested ImageTransformation holds rotation, scale, offset and flips, converts
 * them to a System.Drawing RotateFlipType, and saves or loads them as XML elements named by the
 * Prop* constants. Sync flags for scrolling, scale and window level/width live in the static
 * SeriesSyncManager.SyncItem bit set, so every instance shares them. Two static GetBitmapSource
 * overloads build a frozen WPF bitmap from pixel data, applying size correction, then flips, then
 * rotation. Dispose and the finalizer both lead to the subclass's CleanUp.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Resources;

using Themisto.Imaging;
using Themisto.Imaging.Palette;

using Sycorax.Common;
using Sycorax.Model;
using SD = System.Drawing;
using System.Xml;
using System.Windows.Controls;

namespace Sycorax.ViewModel
{
    public abstract class ImageViewModelBase : ViewModelBase,IDisposable
    {
        /// <summary>
        /// RotateLeft and RotateRight keep Rotate in degrees within [0, 360) in steps of 90.
        /// GetRotateFlipType recognises only 0, 90, 180 and 270.
        /// </summary>
        public class ImageTransformation
        {
            public double Rotate
            {
                get;
                set;
            }

            public double Scale
            {
                get;
                set;
            }

            public Point Position
            {
                get;
                set;
            }

            public bool FlipVertical
            {
                get;
                set;
            }

            public bool FlipHorizontal
            {
                get;
                set;
            }

            public ImageTransformation()
            {
                Rotate = 0;
                // Scale starts at -1, and Load keeps that value when the element gives none.
                Scale = -1;
                Position = new Point(0, 0);
                FlipVertical = false;
                FlipHorizontal = false;
            }

            /// <param name="src"></param>
            public ImageTransformation(ImageTransformation src)
            {
                // Copies every field, so changing the copy leaves src untouched.
                this.Rotate = src.Rotate;
                this.Scale = src.Scale;
                this.Position = new Point(src.Position.X,src.Position.Y);
                this.FlipHorizontal = src.FlipHorizontal;
                this.FlipVertical = src.FlipVertical;
            }

            /// <param name="element"></param>
            public ImageTransformation(XmlElement element)
            {
                // Load runs with the fields still at their C# defaults (0, a zero point and
                // false), not the -1 scale set by the parameterless constructor, so those defaults
                // are what Load passes as the current values.
                Load(element);
            }

            /// <summary>
            /// 反時計回りに90度回転
            /// </summary>
            public void RotateLeft()
            {
                // Example: 0 - 90 = -90, wrapped to 270. Since the start value lies in [0, 360),
                // one wrap is enough.
                var rotate = this.Rotate-90;
                if (rotate < 0) rotate += 360;
                this.Rotate = rotate;

            }

            /// <summary>
            /// 時計回りに90度回転
            /// </summary>
            public void RotateRight()
            {
                // Example: 270 + 90 = 360, wrapped to 0.
                var rotate = this.Rotate + 90;
                if (rotate >= 360) rotate -= 360;
                this.Rotate = rotate;
            }

            public SD.RotateFlipType GetRotateFlipType()
            {
                // The comparisons use exact double equality, so any Rotate other than 0, 90, 180
                // or 270 falls through to this no-rotate, no-flip value.
                var rfType = SD.RotateFlipType.RotateNoneFlipNone;
                if (!FlipHorizontal && !FlipVertical)
                {
                    if (this.Rotate == 0) rfType = SD.RotateFlipType.RotateNoneFlipNone;
                    else if (this.Rotate == 90) rfType = SD.RotateFlipType.Rotate90FlipNone;
                    else if (this.Rotate == 180) rfType = SD.RotateFlipType.Rotate180FlipNone;
                    else if (this.Rotate == 270) rfType = SD.RotateFlipType.Rotate270FlipNone;
                }
                else if (FlipHorizontal && !FlipVertical)
                {
                    if (this.Rotate == 0) rfType = SD.RotateFlipType.RotateNoneFlipX;
                    else if (this.Rotate == 90) rfType = SD.RotateFlipType.Rotate90FlipX;
                    else if (this.Rotate == 180) rfType = SD.RotateFlipType.Rotate180FlipX;
                    else if (this.Rotate == 270) rfType = SD.RotateFlipType.Rotate270FlipX;
                }
                else if (FlipHorizontal && FlipVertical)
                {
                    // Flipping both axes equals a half turn, so the pair is folded into the
                    // rotation. Example: Rotate 90 with both flips gives 90 + 180 = 270, that is
                    // Rotate270FlipNone.
                    if (this.Rotate == 0) rfType = SD.RotateFlipType.Rotate180FlipNone;
                    else if (this.Rotate == 90) rfType = SD.RotateFlipType.Rotate270FlipNone;
                    else if (this.Rotate == 180) rfType = SD.RotateFlipType.RotateNoneFlipNone;
                    else if (this.Rotate == 270) rfType = SD.RotateFlipType.Rotate90FlipNone;
                }
                else if (!FlipHorizontal && FlipVertical)
                {
                    // A vertical flip equals a horizontal flip plus a half turn. So Rotate 0 maps
                    // to Rotate180FlipX and Rotate 180 maps to RotateNoneFlipX.
                    if (this.Rotate == 0) rfType = SD.RotateFlipType.Rotate180FlipX;
                    else if (this.Rotate == 90) rfType = SD.RotateFlipType.Rotate270FlipX;
                    else if (this.Rotate == 180) rfType = SD.RotateFlipType.RotateNoneFlipX;
                    else if (this.Rotate == 270) rfType = SD.RotateFlipType.Rotate90FlipX;
                }
                return rfType;
            }

            /// <param name="writer"></param>
            public void Save(XmlWriter writer)
            {
                // Writes one Transformation element with Scale, Offset, FlipVertical,
                // FlipHorizontal and Rotate children. Load reads the same names, so the two
                // methods must change together.
                writer.WriteStartElement(PropTransformation);

                writer.WriteElementString(PropScale, Scale.ToString());
                writer.WriteElementString(PropOffset, Position.ToString());
                writer.WriteElementString("FlipVertical",FlipVertical.ToString());
                writer.WriteElementString("FlipHorizontal",FlipHorizontal.ToString());
                writer.WriteElementString("Rotate", Rotate.ToString());
                writer.WriteEndElement();
            }

            /// <param name="element"></param>
            public void Load(XmlElement element)
            {
                // Reads the child names Save writes and passes each field's current value along,
                // so what an absent entry yields depends on what the object already held.
                this.Scale = element.GetDoubleValue(PropScale, this.Scale);
                this.Position= element.GetPointValue(PropOffset,this.Position);
                this.Rotate= element.GetDoubleValue("Rotate",this.Rotate);
                this.FlipHorizontal = element.GetBooleanValue("FlipHorizontal",this.FlipHorizontal);
                this.FlipVertical = element.GetBooleanValue("FlipVertical", this.FlipVertical);
            }

        }
        #region Properties

        /// <summary>
        /// Transformation, Scale and Offset are also the XML element names used by
        /// ImageTransformation.Save and Load.
        /// </summary>
        public const string PropTransformation = "Transformation";

        public const string PropWLWW = "SelectedWLWWSetting";

        public const string PropCurrentImage = "CurrentImage";

        public const string PropSelectedFrameNo = "SelectedFrameNo";

        public const string PropScale = "Scale";

        public const string PropOffset = "Offset";

        public const string PropShowOverlay = "ShowOverlay";

        public const string PropSync = "Sync";

        public const string PropSyncAll = "IsSyncAllView";

        public const string PropOverlaySetting = "OverlaySetting";

        public const string PropShowAnnotation = "ShowAnnotation";

        public const string PropEnbableSync = "EnbableSync";

        public const string PropCurrentAnnotation = "CurrentAnnotation";

        public const string PropInvert = "Invert";

        public const string PropActive = "Active";

        /// <summary>
        /// These are static, so loupe size and magnification are shared by all view models.
        /// LoupeSize returns the size from any instance.
        /// </summary>
        public static int LoupeSizeValue = 256;
        public static double LoupeMagnificationValue = 2.0;

        
        /// <summary>
        /// True only when every selected series shown as an image has Sync set. Series of other
        /// view types are skipped, and an empty selection gives true.
        /// </summary>
        public bool IsSyncAllView
        {
            get
            {

                foreach (var series in App.MainVM.SelectedSeriesList)
                {
                    if (series.ViewType == SeriesViewModel.DcmViewType.Image)
                    {
                        if (!series.ImageViewModel.Sync) return false;
                    }
                }
                return true;
            }
        }

        
        /// <summary>
        /// The first constructed instance creates this static command, and all later instances
        /// return the same one. Its action reads IsSyncAllView, which depends only on App.MainVM,
        /// so it doesn't matter which instance made it. It toggles: when all image series are
        /// synced it asks for unsync, otherwise it asks to sync all.
        /// </summary>
        static DelegateCommand _SyncViewCommnad = null;

        public DelegateCommand SyncViewCommnad
        {
            get
            {
                return _SyncViewCommnad;
            }
        }

        public ImageTransformation Transformation
        {
            get;
            protected set;
        }

        /// <summary>
        /// 現在表示中の画像
        /// </summary>
        public abstract BitmapSource CurrentImage
        {
            get;
        }

        /// <summary>
        /// 画像情報
        /// </summary>
        public abstract DcmImageInfo ImageInfo
        {
            get;
        }

        public abstract OverlayTextViewModel Overlay
        {
            get;
        }

        public abstract SeriesViewModel SeriesVm
        {
            get;
        }

        public abstract int SelectedFrameNo
        {
            get;
            set;
        }

        public abstract int PrevSelectedFrameNo
        {
            get;
        }

        public abstract double CurrentSliceLocation { get; }
       
        public abstract bool EnbableSync
        {
            get;
            set;
        }

        public abstract bool Sync
        {
            get;
            set;
        }

        /// <summary>
        /// SyncScrolling, SyncScale and SyncWLWW read and write the shared static flag set, so
        /// setting one on any instance changes it for every instance.
        /// </summary>
        public bool SyncScrolling
        {
            get
            {
                return IsSync(SeriesSyncManager.Sync.Scroll);
            }
            set
            {
                SetSyncFlag(value, SeriesSyncManager.Sync.Scroll);
            }
        }

        public bool SyncScale
        {
            get
            {
                return IsSync(SeriesSyncManager.Sync.Scale);
            }
            set
            {
                SetSyncFlag(value, SeriesSyncManager.Sync.Scale);
            }
        }

        public bool SyncWLWW
        {
            get
            {
                return IsSync(SeriesSyncManager.Sync.WLWW);
            }
            set
            {
                SetSyncFlag(value, SeriesSyncManager.Sync.WLWW);
            }
        }

        public abstract DcmDisplayInfo DisplayInfo
        {
            get;
            set;
        }

        public abstract WindowingSettingManager.WLWWSetting SelectedWLWWSetting
        {
            get;
            set;
        }

        public abstract Point Offset
        {
            get;
            set;
        }

        public abstract double Scale
        {
            get;
            set;
        }

        public abstract AnnotationList Annotations
        {
            get;
        }

        public abstract bool HasAnnotation
        {
            get;
        }

        public abstract bool ShowAnnotation
        {
            get;
            set;
        }

        public abstract int SliceCount
        {
            get;
        }

        public abstract double PixelSpacing
        {
            get;
        }

        public abstract SliceViewModel CurrentSliceVm
        {
            get;
        }

        public abstract bool ShowOverlay
        {
            get;
            set;
        }

        public abstract IPalette SelectedPalette
        {
            get;
            set;
        }

        public abstract bool InvertImage
        {
            get;
            set;
        }

        /// <summary>
        /// MWが操作を受け付けるかどうか
        /// </summary>
        public abstract bool Active
        {
            get;
            set;
        }
        
        public abstract DelegateCommand ShowHeaderCommand
        {
            get;
        }

        public int LoupeSize
        {
            get
            {
                return LoupeSizeValue;
            }
        }

        #endregion

        public void MoveFirst()
        {
            SelectedFrameNo = 0;
        }

        public void MoveLast()
        {
            // With SliceCount 10 this selects frame 9. With SliceCount 0 it passes -1, and the
            // subclass setter decides what that does.
            SelectedFrameNo = SliceCount - 1;
        }

        #region Public Method

        public abstract void UpdateOverlaySetting();

        public abstract void UpdateAnnotationSetting();

        public abstract void UpdateImageSetting();

        /// <param name="element"></param>
        public abstract void LoadDisplayStatus(XmlElement element);

        /// <param name="writer"></param>
        public abstract void SaveDisplayStatus(XmlWriter writer);

        /// <param name="offset"></param>
        public abstract void MoveFrame(int offset);

        /// <summary>
        /// 現在表示中のスライスのアノテーションを削除
        /// </summary>
        public abstract void RemoveCurrentSliceAnnotations();

        protected abstract void CleanUp();

        #endregion

        public ImageViewModelBase()
        {
            if (_SyncViewCommnad == null)
            {
                _SyncViewCommnad =new DelegateCommand(()=>App.MainVM.SyncSeries(!IsSyncAllView));
            }
        }

        ~ImageViewModelBase()
        {
            // If Dispose is never called, CleanUp still runs here, on the finalizer thread.
            CleanUp();
        }

        public void Dispose()
        {
            CleanUp();
            // Suppressing finalization after Dispose keeps the finalizer from calling CleanUp a
            // second time.
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 現在のシリーズが現在のフレームを同期対象にしているかどうか
        /// </summary>
        /// <returns></returns>
        bool IsSync(SeriesSyncManager.Sync item)
        {
            // All bits of item must be set. Example: with SyncItem holding Scroll and Scale,
            // asking for Scale gives true and asking for WLWW gives false.
            return (SeriesSyncManager.SyncItem & item) == item;
        }

        /// <summary>
        /// 現在のシリーズが現在のフレームを同期対象にしているかどうかを設定
        /// </summary>
        void SetSyncFlag(bool on, SeriesSyncManager.Sync item)
        {
            if (on)
            {
                // Setting uses OR and clearing uses AND NOT, so the other flags keep their state.
                SeriesSyncManager.SyncItem |= item;
            }
            else
            {
                SeriesSyncManager.SyncItem &= ~item;
            }
        }


        public abstract bool EnableCineMode
        {
            get;
        }

        /// <summary>
        /// Builds a bitmap from a DcmBitmap whose pixels are already ready to show. Palette choice
        /// is the display palette if set, else the shared grayscale palette. display must not be
        /// null because its Palette is read directly.
        /// </summary>
        protected static BitmapSource GetBitmapSource(DcmBitmap bmp, DcmDisplayInfo display, ImageTransformation transform)
        {
            byte[] pixels = bmp.Pixel;
            IPalette palette = null;
            if (display.Palette != null)
            {
                palette = display.Palette;
            }
            else if (display.Palette == null)
            {
                palette = DcmImageInfo.GrayscalePalette;
            }
            else
            {
                palette = display.Palette;
            }
            var pl = ImagingUtil.GetBitmapPalette(palette);

            // One sample per pixel is shown as 8-bit indexed through the palette. Anything else is
            // treated as 24-bit BGR.
            var px = bmp.SamplesPerPixel == 1 ? PixelFormats.Indexed8 : PixelFormats.Bgr24;
            var src = BitmapSource.Create(bmp.PixelWidth, bmp.PixelHeight, 96, 96,
                px, pl, pixels, bmp.Stride);
            if (src.CanFreeze)
            {
                // A frozen bitmap cannot change and can be used from other threads. The
                // TransformedBitmap is frozen too, so the result can be passed across threads.
                src.Freeze();
            }

            var tg = new TransformGroup();
            // When the stored pixel grid differs from the logical size, a scale stretches it back.
            // Example: 256 stored pixels shown 512 wide gives ScaleX 2.
            if (!bmp.IsSameSize)
            {
                var st1 = new ScaleTransform();
                st1.ScaleX = (double)bmp.Width / bmp.PixelWidth;
                st1.ScaleY = (double)bmp.Height / bmp.PixelHeight;
                tg.Children.Add(st1);
            }

            if (transform != null)
            {
                // Flips are added before the rotation, so the image is mirrored along its own axes
                // and then turned. In the reverse order a flip would act on the other axis at 90
                // and 270 degrees. TransformedBitmap accepts only scales and quarter-turn
                // rotations, which RotateLeft and RotateRight keep Rotate to.
                var st2 = new ScaleTransform(transform.FlipHorizontal ? -1 : 1, transform.FlipVertical ? -1 : 1);
                tg.Children.Add(st2);

                if (transform.Rotate != 0)
                {
                    var rt = new RotateTransform();
                    rt.Angle = transform.Rotate;
                    tg.Children.Add(rt);
                }
            }

            var dst = new TransformedBitmap(src, tg);
            dst.Freeze();

            return dst;
        }

        public static BitmapSource GetBitmapSource(DcmImage img)
        {
            // Uses a new DcmDisplayInfo and no transformation, so only the ratio scale can apply.
            return GetBitmapSource(img, new DcmDisplayInfo(), null);
        }

        public static BitmapSource GetBitmapSource(DcmImage img, DcmDisplayInfo display, ImageTransformation transform)
        {
            // Pixels come from the image rendered with the given display settings. For grayscale
            // images, the image's own palette wins over the display palette, with the shared
            // grayscale palette as the fallback. Non-grayscale images pass a null palette.
            var pixels = img.GetPixels(display);
            var info = img.ImageInfo;
            var px = ImagingUtil.GetPixelFormat(info);
            IPalette palette = null;
            if (info.IsGrayscale)
            {
                if (info.Palette != null)
                {
                    palette = info.Palette;
                }
                else if (display == null || display.Palette == null)
                {
                    palette = DcmImageInfo.GrayscalePalette;
                }
                else
                {
                    palette = display.Palette;
                }
            }
            var pl = ImagingUtil.GetBitmapPalette(palette);

            var src = BitmapSource.Create((int)info.Width, (int)info.Height, 96, 96,
                px, pl, pixels, info.DecodedStride);
            if (src.CanFreeze)
            {
                src.Freeze();
            }

            var tg = new TransformGroup();
            // A scale is added only when either ratio differs from 1. Example: RatioX 1 and RatioY
            // 2 doubles the height.
            if (info.RatioX != 1 || info.RatioY != 1)
            {
                var st1 = new ScaleTransform();
                st1.ScaleX = info.RatioX;
                st1.ScaleY = info.RatioY;
                tg.Children.Add(st1);
            }

            if (transform != null)
            {
                var st2 = new ScaleTransform(transform.FlipHorizontal ? -1 : 1, transform.FlipVertical ? -1 : 1);
                tg.Children.Add(st2);

                if (transform.Rotate != 0)
                {
                    var rt = new RotateTransform();
                    rt.Angle = transform.Rotate;
                    tg.Children.Add(rt);
                }
            }

            // With no scale, flip or rotation, the group is empty and the result is a frozen,
            // untransformed view of src.
            var dst = new TransformedBitmap(src, tg);
            dst.Freeze();

            return dst;
        }
    }
}
