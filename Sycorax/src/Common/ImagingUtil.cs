/*
 * Converts DICOM pixel data into WPF bitmap sources, saves images as JPEG, crops bitmaps and
 * renders visuals into bitmaps. The Save overloads chain down: a file becomes the DcmImage for
 * frame 0, which yields a DcmBitmap for an optional display setting, which becomes a BitmapSource
 * that is JPEG-encoded. Indexed bitmaps take a 256-entry palette from the caller or the grayscale
 * palette. Most results are frozen, so they can be read from other threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Themisto.IO;
using Themisto.Imaging;
using Themisto.Imaging.Palette;
using System.Windows.Media.Animation;

namespace Sycorax.Common
{
    /// <summary>
    /// 画像操作に関するユーティリティメソッド集。ほとんどはDcmBitmapで動くがWPFのレンダリング仕様に
    /// 合わせると使い勝手が悪い場合があるので、専用ユーティリティクラスを作成。
    /// </summary>
    public static class ImagingUtil
    {
        /// <summary>
        /// System.Drawing.BitmapからBitmapImageを取得
        /// </summary>
        public static BitmapImage GetBitmapImage(System.Drawing.Bitmap src)
        {
            BitmapImage image = new BitmapImage();
            using (MemoryStream ms = new MemoryStream())
            {
                // WPF cannot read a System.Drawing.Bitmap directly, so it is round-tripped through
                // BMP bytes. The rewind makes the decoder start at the first byte.
                src.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                ms.Seek(0, System.IO.SeekOrigin.Begin);
                image.BeginInit();
                image.StreamSource = ms;
                // OnLoad decodes the whole stream inside EndInit, which lets the MemoryStream be
                // disposed at the end of the using block while the image stays usable.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                if (image.CanFreeze) image.Freeze();
            }
            return image;
        }

        public static void Save(DcmFile file, string path)
        {
            // Frame index 0 selects the first image in the file. No display info is passed on.
            var image = new DcmImage(file, 0);
            Save(image, null, path);
        }

        public static void Save(DcmImage image, string path)
        {
            Save(image, null, path);
        }

        public static void Save(DcmImage image, DcmDisplayInfo display, string path)
        {
            var bmp = image.GetBitmap(display);
            var src = GetBitmapSource(bmp);
            Save(src, path);
        }

        public static void Save(BitmapSource src, string path)
        {
            // The output is always JPEG whatever the path's extension, and File.Create overwrites
            // any existing file.
            JpegBitmapEncoder encoder = new JpegBitmapEncoder();
            var frame = BitmapFrame.Create(src);
            encoder.Frames.Add(frame);
            using (FileStream fs = File.Create(path))
            {
                encoder.Save(fs);
            }
        }

        public static PixelFormat GetPixelFormat(DcmImageInfo info)
        {
            // Colour images and multi-sample grayscale map to 24-bit BGR. Only single-sample
            // grayscale uses Indexed8, which needs a palette.
            if (!info.IsGrayscale)
            {
                return PixelFormats.Bgr24;
            }

            // Grayscaleはインデックスカラーで出力
            if (info.SamplesPerPixel != 1)
            {
                return PixelFormats.Bgr24;
            }
            else
            {
                return PixelFormats.Indexed8;
            }
        }

        /// <summary>
        /// ピクセルデータからBitmapSourceを作る
        /// タグはないのでDICOMとして保存はできない
        /// </summary>
        public static BitmapSource GetBitmapSource(DcmBitmap bmp)
        {
            return GetBitmapSource(bmp, null);
        }

        /// <summary>
        /// ピクセルデータからBitmapSourceを作る
        /// タグはないのでDICOMとして保存はできない
        /// </summary>
        public static BitmapSource GetBitmapSource(DcmBitmap bmp, IPalette palette)
        {
            if (bmp == null) return null;

            // Indexed8 requires a palette, so the grayscale palette is used when the caller gives
            // none.
            PixelFormat format = bmp.IsIndexedColor ? PixelFormats.Indexed8 : PixelFormats.Bgr24;
            BitmapPalette bp = null;
            if (format == PixelFormats.Indexed8)
            {
                bp = palette != null ? GetBitmapPalette(palette) : GetBitmapPalette(DcmImageInfo.GrayscalePalette);
            }
            BitmapSource output = null;
            // The pixels are wrapped at 96 DPI with the bitmap's own stride. Freezing makes the
            // source immutable and usable across threads.
            var src = BitmapSource.Create(bmp.PixelWidth, bmp.PixelHeight, 96, 96, format, bp, bmp.Pixel, bmp.Stride);
            src.Freeze();

            if (bmp.IsSameSize)
            {
                output = src;
            }
            else
            {
                // The scale is display size over stored size. For example, Width 512 over
                // PixelWidth 256 gives ScaleX 2.0, so each stored row comes out 512 pixels wide.
                var trans = new TransformGroup();
                var scale = new ScaleTransform();
                scale.ScaleX = (double)bmp.Width / bmp.PixelWidth;
                scale.ScaleY = (double)bmp.Height / bmp.PixelHeight;
                trans.Children.Add(scale);
                var scaled = new TransformedBitmap(src, trans);
                scaled.Freeze();
                output = scaled;
            }

            return output;
        }

        /// <summary>
        /// ピクセルデータからBitmapSourceを作る
        /// </summary>
        public static BitmapSource GetBitmapSource(DcmBitmap bmp, IPalette palette, int width, int height)
        {
            // bmp must be non-null, since its properties are read at once.
            PixelFormat format = bmp.IsIndexedColor ? PixelFormats.Indexed8 : PixelFormats.Bgr24;
            BitmapPalette bp = null;
            if (format == PixelFormats.Indexed8)
            {
                bp = palette != null ? GetBitmapPalette(palette) : GetBitmapPalette(DcmImageInfo.GrayscalePalette);
            }

            var src = BitmapSource.Create(
                bmp.PixelWidth, bmp.PixelHeight, 96, 96, format, bp, bmp.Pixel, bmp.Stride);
            if (src.CanFreeze) src.Freeze();

            // The source is scaled to the requested size when the sizes differ. For example,
            // 256x256 data asked for at 128x128 gets a scale of 0.5 on both axes. Otherwise the
            // two-argument overload builds the result.
            if (bmp.IsSameSize == false || bmp.PixelHeight != height || bmp.PixelWidth != width)
            {
                var writeable = new WriteableBitmap(bmp.PixelWidth, bmp.PixelHeight, 96, 96, format, bp);
                writeable.WritePixels(Int32Rect.Empty, bmp.Pixel, bmp.Stride, 0);

                var trans = new TransformGroup();
                var scale = new ScaleTransform();
                scale.ScaleX = (double)width / bmp.PixelWidth;
                scale.ScaleY = (double)height / bmp.PixelHeight;
                trans.Children.Add(scale);
                var scaled = new TransformedBitmap(src, trans);
                scaled.Freeze();
                return scaled;
            }
            else
            {
                return ImagingUtil.GetBitmapSource(bmp, palette);
            }
        }

        /// <summary>
        /// IPaletteからBitmapPaletteへの変換を行う
        /// </summary>
        public static BitmapPalette GetBitmapPalette(IPalette palette)
        {
            // Exactly 256 entries are read, matching the Indexed8 index range 0 to 255. Channels
            // 0, 1 and 2 of each entry become red, green and blue at full opacity.
            if (palette == null) return null;
            List<Color> list = new List<Color>();
            for (int i = 0; i < 256; i++)
            {
                var pt = palette[i];
                Color color = Color.FromArgb(255, pt[0], pt[1], pt[2]);
                list.Add(color);
            }
            return new BitmapPalette(list);
        }

        /// <summary>
        /// 切り出しを行う
        /// </summary>
        public static BitmapSource Clip(BitmapSource src, System.Drawing.Rectangle rect)
        {
            try
            {
                // Empty or zero-size rectangles yield null. Any exception later in the method also
                // yields null.
                if (rect.IsEmpty || rect.Width == 0 || rect.Height == 0) { return null; }
                // Rgb24 fixes 3 bytes per pixel, so the stride below is computed the same way
                // whatever the source format.
                var tmp = new FormatConvertedBitmap(src, PixelFormats.Rgb24, src.Palette, 1);
                var output = new WriteableBitmap(rect.Width, rect.Height, tmp.DpiX, tmp.DpiY, PixelFormats.Rgb24, src.Palette);

                // 作成する画像の画像からの範囲
                System.Drawing.Rectangle imgsize = new System.Drawing.Rectangle(0, 0, tmp.PixelWidth, tmp.PixelHeight);
                // 作成する画像の座標
                System.Drawing.Rectangle clip = System.Drawing.Rectangle.Intersect(imgsize, rect);
                // 作成する画像が画像の範囲外だった場合は抜ける
                if (clip.IsEmpty || clip.Width == 0 || clip.Height == 0) { return output; }

                // 切り出し文の定義
                Int32Rect src_rect = new Int32Rect(clip.X, clip.Y, clip.Width, clip.Height);

                // 切り出し
                int stride = tmp.PixelWidth * (tmp.Format.BitsPerPixel / 8);
                // The stride spans the full source width, so each copied row uses that pitch. For
                // example, a 100-pixel-wide source gives 300 bytes per row.
                byte[] pixel = new byte[stride * rect.Height];
                tmp.CopyPixels(src_rect, pixel, stride, 0);

                // 切り出し画像の修正
                Int32Rect write_rect = new Int32Rect(0, 0, src_rect.Width, src_rect.Height);
                // A rectangle reaching left of or above the image shifts the copied pixels inward.
                // For example, rect.Left -10 places them from x 10 in the output, keeping the
                // requested size and alignment.
                int ctx = (rect.Left < 0) ? Math.Abs(rect.Left) : 0;
                int cty = (rect.Top < 0) ? Math.Abs(rect.Top) : 0;
                output.WritePixels(write_rect, pixel, stride, ctx, cty);
                output.Freeze();

                return output;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static void SaveVisual(string path, BitmapEncoder encorder, Visual visual, double w, double h)
        {
            try
            {
                // The caller's encoder chooses the file format, and the rendered frame is appended
                // to its frames. Errors are written to the console and shown through
                // Util.ErrorMessage instead of being thrown.
                var render = GetVisualRenderTargetBitmap(visual, w, h);

                encorder.Frames.Add(BitmapFrame.Create(render));

                using (var stream = File.Create(path))
                {
                    encorder.Save(stream);
                    stream.Flush();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Util.ErrorMessage(ex.Message);
            }
        }

        public static RenderTargetBitmap GetVisualRenderTargetBitmap(Visual visual, double w, double h)
        {
            try
            {
                // The width and height are truncated to whole pixels at 96 DPI, for example 300.7
                // becomes 300.
                var bitmap = new RenderTargetBitmap((int)w, (int)h, 96, 96, PixelFormats.Default);

                // Painting through a VisualBrush onto a rectangle from (0,0) to (w,h) stretches
                // the visual to fill that area, so its placement within its parent does not shift
                // the capture.
                var visualBrush = new VisualBrush(visual);
                var drawingVisual = new DrawingVisual();

                using (var drawingContext = drawingVisual.RenderOpen())
                {
                    drawingContext.PushTransform(new ScaleTransform(1.0, 1.0));
                    drawingContext.DrawRectangle(visualBrush, null,
                                                    new Rect(new Point(0, 0), new Point(w, h)));
                }

                bitmap.Render(drawingVisual);

                return bitmap;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                // After logging, the exception is rethrown with its original stack trace.
                // SaveVisual catches it.
                throw;
            }
        }
    }
}
