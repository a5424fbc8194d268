/*
 * Checks that imaging turns known stored pixel values into exact display bytes. Each test writes a
 * DICOM dump and turns it into a file with dump2dcm via Make, with Image supplying the
 * pixel-module lines and Words and Pixel the binary data. Some tests re-encode that file with a
 * dcmtk codec tool or opj_compress via Compress. The result is rendered through DcmImage,
 * DcmMPRImage or DcmSeries and compared byte for byte. Colour output is B, G, R, and rows are
 * padded to a multiple of four bytes, which is why several expected arrays end their rows in
 * zeros.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Themisto.Common;
using Themisto.Data;
using Themisto.Imaging;
using Themisto.Imaging.LUT;
using Themisto.Imaging.Palette;
using Themisto.IO;
using Xunit;

namespace Themisto.Tests
{
    /// <summary>
    /// Imaging: known pixel values in, exact display bytes out. Test files are made at test time
    /// with dcmtk (dump2dcm, dcmcrle, dcmcjpeg, dcmcjpls) and OpenJPEG's opj_compress.
    /// </summary>
    public class ImagingTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets its own folder, removed
        /// in Dispose.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "themisto-imaging-" + Guid.NewGuid().ToString("N"));

        public ImagingTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        #region helpers

        /// <summary>
        /// Makes a Part 10 file with dump2dcm. Values "=name" refer to binary files of <paramref name="blobs"/>.
        /// </summary>
        private string Make(string name, string ts, string[] lines, Dictionary<string, byte[]> blobs)
        {
            var text = new StringBuilder();
            // Sets the transfer syntax that dump2dcm writes; the following lines are shared by all
            // test files.
            text.AppendLine("(0002,0010) UI " + ts);
            text.AppendLine("(0008,0016) UI =SecondaryCaptureImageStorage");
            // The SOP instance UID ends in the name's hash, so files with different names in one
            // test get different UIDs.
            text.AppendLine("(0008,0018) UI 1.2.826.0.1.3680043.2.1143." + Math.Abs(name.GetHashCode()));
            text.AppendLine("(0010,0020) LO TEST");
            text.AppendLine("(0020,000d) UI 1.2.826.0.1.3680043.2.1143.1");
            text.AppendLine("(0020,000e) UI 1.2.826.0.1.3680043.2.1143.1.1");
            foreach (var line in lines)
            {
                text.AppendLine(line);
            }
            string body = text.ToString();
            // Each blob is written beside the dump, and its '=key' reference is replaced by that
            // file's path. Matching up to the line end ('\n' or '\r', whichever AppendLine wrote)
            // keeps a key from matching the start of a longer key.
            foreach (var blob in blobs ?? new Dictionary<string, byte[]>())
            {
                string file = Path.Combine(dir, name + "." + blob.Key);
                File.WriteAllBytes(file, blob.Value);
                body = body.Replace("=" + blob.Key + "\n", "=" + file + "\n").Replace("=" + blob.Key + "\r", "=" + file + "\r");
            }
            string dump = Path.Combine(dir, name + ".dump");
            File.WriteAllText(dump, body);
            string path = Path.Combine(dir, name + ".dcm");
            Dcmtk.Run("dump2dcm", "\"" + dump + "\" \"" + path + "\"");
            return path;
        }

        /// <summary>
        /// Samples per pixel are 1 for MONOCHROME1, MONOCHROME2 and PALETTE COLOR and 3 otherwise,
        /// and the high bit is stored − 1. Extra lines go before the pixel data, which is always
        /// last (OB for 8 bits, OW otherwise), so Compress and GarbageFragment can drop it with
        /// RemoveAt(Count − 1).
        /// </summary>
        private static string[] Image(int rows, int columns, string photometric, int bits, int stored, bool signed, params string[] more)
        {
            var lines = new List<string>
            {
                "(0028,0002) US " + (photometric == "MONOCHROME1" || photometric == "MONOCHROME2" || photometric == "PALETTE COLOR" ? 1 : 3),
                "(0028,0004) CS " + photometric,
                "(0028,0010) US " + rows,
                "(0028,0011) US " + columns,
                "(0028,0100) US " + bits,
                "(0028,0101) US " + stored,
                "(0028,0102) US " + (stored - 1),
                "(0028,0103) US " + (signed ? 1 : 0),
            };
            lines.AddRange(more);
            lines.Add("(7fe0,0010) " + (bits == 8 ? "OB" : "OW") + " =pixel");
            return lines.ToArray();
        }

        private static byte[] Words(IEnumerable<int> values)
        {
            // Writes little-endian 16-bit words from each value's low 16 bits, so negatives become
            // two's complement: −1000 gives 0x18, 0xFC.
            return values.SelectMany(v => new[] { (byte)v, (byte)(v >> 8) }).ToArray();
        }

        private static Dictionary<string, byte[]> Pixel(byte[] pixel)
        {
            return new Dictionary<string, byte[]> { { "pixel", pixel } };
        }

        private static byte[] Render(string path, DcmDisplayInfo display = null, uint frame = 0)
        {
            // Frame 0 goes through the one-argument overload; RleMultiFrame_RendersEachFrame calls
            // the frame overload with 0 itself.
            DcmImage image = frame == 0 ? DcmImage.GetInstance(path) : DcmImage.GetInstance(path, frame);
            return image.GetPixels(display ?? new DcmDisplayInfo());
        }

        #endregion helpers

        [Fact]
        public void Grayscale16_RescaleWindowInvertGammaAndAspect()
        {
            // stored -> HU (intercept -1024): -1024, -160, 0, 40, 76, 240, 976, 64511
            var stored = new[] { 0, 864, 1024, 1064, 1100, 1264, 2000, 65535 };
            // Spacing 1\2 makes each column twice as wide as a row is tall, so 4 pixel columns
            // display 8 wide. Window 40/400 spans HU −160..240, so HU 0 maps to 160/400·255 ≈ 102
            // and HU 40 to 127.
            string path = Make("gray16", "1.2.840.10008.1.2.1", Image(2, 4, "MONOCHROME2", 16, 16, false,
                "(0028,0030) DS 1\\2", "(0028,1050) DS 40", "(0028,1051) DS 400", "(0028,1052) DS -1024", "(0028,1053) DS 1"), Pixel(Words(stored)));

            DcmBitmap bitmap = DcmImage.GetInstance(path).GetBitmap();
            Assert.Equal(new byte[] { 0, 0, 102, 127, 150, 255, 255, 255 }, bitmap.Pixel);
            Assert.Equal(1, bitmap.SamplesPerPixel);
            Assert.Equal(4, bitmap.PixelWidth);
            Assert.Equal(8, bitmap.Width);
            Assert.Equal(2, bitmap.Height);
            Assert.False(bitmap.IsSameSize);

            // Window 0/2048 spans HU −1024..1024: HU −160 maps to 864/2048·255 ≈ 107, and
            // inverting gives 255 − 107 = 148.
            var display = new DcmDisplayInfo { UseDefault = false, WL = 0, WW = 2048, Invert = true };
            Assert.Equal(new byte[] { 255, 148, 128, 123, 119, 98, 6, 0 }, Render(path, display));

            try
            {
                // Gamma 2.0 raises by 1/2, so 102 becomes 255·√(102/255) ≈ 161. Gamma is static,
                // so finally restores 1.0 for the other tests.
                DcmImage.Gamma = 2.0;
                Assert.Equal(new byte[] { 0, 0, 161, 180, 196, 255, 255, 255 }, Render(path));
            }
            finally
            {
                DcmImage.Gamma = 1.0;
            }
        }

        [Fact]
        public void Grayscale16_DefaultWindowFromSmallestAndLargestIsRescaled()
        {
            // no window tags: stored 0..1000 -> HU -1024..-24
            var files = new List<DcmFile>();
            foreach (int z in new[] { 0, 5 })
            {
                // The smallest and largest image pixel values (0, 1000) rescale to HU −1024..−24
                // and become the window, so stored 500 maps to 127. The fourth byte pads the
                // 3-byte row.
                files.Add(new DcmFile(Make("minmax" + z, "1.2.840.10008.1.2.1", Image(1, 3, "MONOCHROME2", 16, 16, false,
                    "(0020,0013) IS " + (z / 5 + 1), "(0020,0032) DS 0\\0\\" + z, "(0020,0037) DS 1\\0\\0\\0\\1\\0", "(0028,0030) DS 1\\1",
                    "(0028,0106) US 0", "(0028,0107) US 1000", "(0028,1052) DS -1024", "(0028,1053) DS 1"), Pixel(Words(new[] { 0, 500, 1000 })))));
            }
            var expected = new byte[] { 0, 127, 255, 0 };
            Assert.Equal(expected, DcmImage.GetInstance(files[0]).GetPixels());
            // The axial MPR plane of the two slices must apply the same default window as the
            // single image.
            Assert.Equal(expected, new DcmMPRImage(DcmFile.PlaneType.Axial, new DcmSeries(files)).GetPlane(new DcmDisplayInfo(), 0).Image.Pixel);
        }

        [Fact]
        public void Gamma_EachPerceptionLutKeepsItsOwn()
        {
            // bright maps 127 to 255·√(127/255) ≈ 180 and dark maps it to 255·(127/255)² ≈ 63.
            // Neither changes the static DcmImage.Gamma.
            var bright = new PerceptionLUT(2.0);
            var dark = new PerceptionLUT(0.5);
            Assert.Equal(180, bright.Convert(127));
            Assert.Equal(63, dark.Convert(127));
            Assert.Equal(1.0, DcmImage.Gamma);
        }

        [Fact]
        public void Monochrome1_IsReversed()
        {
            string path = Make("mono1", "1.2.840.10008.1.2.1", Image(1, 4, "MONOCHROME1", 8, 8, false), Pixel(new byte[] { 0, 100, 200, 255 }));
            // MONOCHROME1 shows low values bright: each output is 255 − v.
            Assert.Equal(new byte[] { 255, 155, 55, 0 }, Render(path));
        }

        [Fact]
        public void Signed16_MasksHighBitsAndExtendsSign()
        {
            // 12-bit values -2048, -1, 0, 2047 with other bits in the unused high nibble
            string path = Make("signed", "1.2.840.10008.1.2.1", Image(1, 4, "MONOCHROME2", 16, 12, true,
                "(0028,1050) DS 0", "(0028,1051) DS 256"), Pixel(Words(new[] { 0xA800, 0x5FFF, 0xF000, 0x07FF })));
            // Only the low 12 bits count, and bit 11 is the sign: 0xA800 → −2048, 0x5FFF → −1,
            // 0xF000 → 0. Window 0/256 spans −128..128, so −1 maps to 126 and 0 to 127.
            Assert.Equal(new byte[] { 0, 126, 127, 255 }, Render(path));
        }

        [Fact]
        public void Overlay_BurntIntoGrayscaleAndColour()
        {
            var overlay = new[]
            {
                "(6000,0010) US 2", "(6000,0011) US 4", "(6000,0040) CS G", "(6000,0050) SS 1\\1",
                "(6000,0100) US 1", "(6000,0102) US 0", "(6000,3000) OW =overlay",
            };
            // pixels 1 and 6 set
            var blobs = new Dictionary<string, byte[]> { { "pixel", new byte[8] }, { "overlay", new byte[] { 0x42, 0x00 } } };
            // The 2x4 overlay starts at origin 1\1 (the first pixel) with one bit per pixel, least
            // significant first. 0x42 sets bits 1 and 6, which become 255; with ShowOverlay =
            // false the black pixels stay.
            string gray = Make("ovgray", "1.2.840.10008.1.2.1", Image(2, 4, "MONOCHROME2", 8, 8, false, overlay), blobs);
            Assert.Equal(new byte[] { 0, 255, 0, 0, 0, 0, 255, 0 }, Render(gray));
            Assert.Equal(new byte[8], Render(gray, new DcmDisplayInfo { ShowOverlay = false }));

            blobs["pixel"] = new byte[24];
            string color = Make("ovrgb", "1.2.840.10008.1.2.1", Image(2, 4, "RGB", 8, 8, false, new[] { "(0028,0006) US 0" }.Concat(overlay).ToArray()), blobs);
            var expected = new byte[24];
            foreach (int i in new[] { 1, 6 })
            {
                // In B, G, R output, the marked pixels get 255 in their first and third bytes
                // (blue and red), and green stays 0.
                expected[i * 3] = 255;
                expected[i * 3 + 2] = 255;
            }
            Assert.Equal(expected, Render(color));
        }

        [Fact]
        public void RgbPlanar1_GivesPaddedBgrRows()
        {
            // 3x2 pixels k: R=10k+1, G=10k+2, B=10k+3, stored plane by plane
            var planes = new List<byte>();
            for (int c = 1; c <= 3; c++)
                for (int k = 0; k < 6; k++)
                    planes.Add((byte)(10 * k + c));
            // Planar configuration 1 stores all R, then all G, then all B. The bitmap interleaves
            // them as B, G, R per pixel and pads each 9-byte row to a Stride of 12.
            string path = Make("rgbplanar", "1.2.840.10008.1.2.1", Image(2, 3, "RGB", 8, 8, false, "(0028,0006) US 1"), Pixel(planes.ToArray()));

            DcmBitmap bitmap = DcmImage.GetInstance(path).GetBitmap();
            Assert.Equal(new byte[] { 3, 2, 1, 13, 12, 11, 23, 22, 21, 0, 0, 0, 33, 32, 31, 43, 42, 41, 53, 52, 51, 0, 0, 0 }, bitmap.Pixel);
            Assert.Equal(12, bitmap.Stride);
            Assert.False(bitmap.IsIndexedColor);
        }

        [Fact]
        public void YbrFull_ConvertedToRgbOnce()
        {
            string path = Make("ybr", "1.2.840.10008.1.2.1", Image(1, 2, "YBR_FULL", 8, 8, false, "(0028,0006) US 0"),
                Pixel(new byte[] { 128, 128, 128, 100, 90, 200 }));
            // For (100, 90, 200): R = 100 + 1.402·72 ≈ 201, G = 100 + 0.344·38 − 0.714·72 ≈ 62, B
            // = 100 − 1.772·38 ≈ 33, written 33, 62, 201. (128, 128, 128) stays gray, and the
            // 6-byte row is padded to 8. A second conversion would change these bytes.
            Assert.Equal(new byte[] { 128, 128, 128, 33, 62, 201, 0, 0 }, Render(path));
        }

        [Fact]
        public void PaletteColor_LooksUpFromFirstMappedValue()
        {
            // 246 entries for stored values 10..255: entry j gives R=j, G=255-j, B=128
            var r = Words(Enumerable.Range(0, 246).Select(j => j << 8));
            var g = Words(Enumerable.Range(0, 246).Select(j => (255 - j) << 8));
            var b = Words(Enumerable.Range(0, 246).Select(j => 0x8000));
            // Descriptor 246\10\16 means 246 entries, first mapped value 10 and 16 bits per entry.
            // Stored 10 reads entry 0, and the display takes the high byte of each entry.
            var blobs = new Dictionary<string, byte[]> { { "pixel", new byte[] { 10, 11, 200, 12, 13, 255 } }, { "red", r }, { "green", g }, { "blue", b } };
            string path = Make("palette", "1.2.840.10008.1.2.1", Image(2, 3, "PALETTE COLOR", 8, 8, false,
                "(0028,1101) US 246\\10\\16", "(0028,1102) US 246\\10\\16", "(0028,1103) US 246\\10\\16",
                "(0028,1201) OW =red", "(0028,1202) OW =green", "(0028,1203) OW =blue"), blobs);

            DcmImage image = DcmImage.GetInstance(path);
            Assert.False(image.EnableApplyPalette);
            // Stored 200 → entry 190 → R 190, G 65, B 128, written 128, 65, 190; each 9-byte row
            // is padded to 12.
            Assert.Equal(new byte[] { 128, 255, 0, 128, 254, 1, 128, 65, 190, 0, 0, 0, 128, 253, 2, 128, 252, 3, 128, 10, 245, 0, 0, 0 },
                image.GetBitmap().Pixel);

            // the same image in Explicit VR Big Endian: the LUT words are swapped once only
            Dcmtk.Run("dcmconv", "+tb \"" + path + "\" \"" + path + ".big\"");
            // The big-endian file's bitmap must match the little-endian one byte for byte.
            Assert.Equal(image.GetBitmap().Pixel, DcmImage.GetInstance(path + ".big").GetBitmap().Pixel);
        }

        [Fact]
        public void PaletteColor_EightBitEntries()
        {
            // 256 entries of 8 bits, two to a word: entry j gives R=j, G=255-j, B=128
            var blobs = new Dictionary<string, byte[]>
            {
                { "pixel", new byte[] { 0, 1, 200, 255 } },
                { "red", Enumerable.Range(0, 256).Select(j => (byte)j).ToArray() },
                { "green", Enumerable.Range(0, 256).Select(j => (byte)(255 - j)).ToArray() },
                { "blue", Enumerable.Repeat((byte)128, 256).ToArray() },
            };
            // Descriptor 256\0\8 means entries start at stored 0 and hold 8 bits each, so each
            // blob byte is one entry; stored 200 gives 128, 55, 200.
            string path = Make("palette8", "1.2.840.10008.1.2.1", Image(1, 4, "PALETTE COLOR", 8, 8, false,
                "(0028,1101) US 256\\0\\8", "(0028,1102) US 256\\0\\8", "(0028,1103) US 256\\0\\8",
                "(0028,1201) OW =red", "(0028,1202) OW =green", "(0028,1203) OW =blue"), blobs);
            Assert.Equal(new byte[] { 128, 255, 0, 128, 254, 1, 128, 55, 200, 128, 0, 255 }, Render(path));
        }

        #region compressed pixel data

        /// <summary>
        /// 37 is odd, so the 128 values k·37 mod 256 are all distinct and range from 0 to 255.
        /// </summary>
        private static readonly byte[] Pattern = Enumerable.Range(0, 128).Select(k => (byte)(k * 37 % 256)).ToArray();

        /// <summary>
        /// 16x8 source whose display bytes (through its window) equal Pattern.
        /// "8": 8-bit unsigned; "16s": 12 of 16 bits signed, -1000..-745; "12u": 12 of 16 bits unsigned, 1000..1255.
        /// </summary>
        private string Source(string kind)
        {
            if (kind == "8")
                return Make("src8", "1.2.840.10008.1.2.1", Image(8, 16, "MONOCHROME2", 8, 8, false), Pixel(Pattern));
            // Window −872.5/255 has edges −1000 and −745, exactly the range of p − 1000, so each
            // sample displays as its Pattern byte. The 12u source does the same at 1000..1255.
            if (kind == "16s")
                return Make("src16s", "1.2.840.10008.1.2.1", Image(8, 16, "MONOCHROME2", 16, 12, true,
                    "(0028,1050) DS -872.5", "(0028,1051) DS 255"), Pixel(Words(Pattern.Select(p => p - 1000))));
            return Make("src12u", "1.2.840.10008.1.2.1", Image(8, 16, "MONOCHROME2", 16, 12, false,
                "(0028,1050) DS 1127.5", "(0028,1051) DS 255"), Pixel(Words(Pattern.Select(p => p + 1000))));
        }

        private string Compress(string source, string kind, string syntax)
        {
            // Output lands beside the source as '<source>.<syntax>.dcm'; the j2k case returns a
            // new file from Make instead.
            string path = source + "." + syntax + ".dcm";
            switch (syntax)
            {
                // Each case runs the dcmtk encoder for one syntax; Run fails the test on a nonzero
                // exit.
                case "rle": Dcmtk.Run("dcmcrle", source + " " + path); break;
                case "jpeg14": Dcmtk.Run("dcmcjpeg", "+el " + source + " " + path); break;
                case "jpeg14sv1": Dcmtk.Run("dcmcjpeg", "+e1 " + source + " " + path); break;
                case "jpegbaseline": Dcmtk.Run("dcmcjpeg", "+eb " + source + " " + path); break;
                case "jpegextended": Dcmtk.Run("dcmcjpeg", "+ee " + source + " " + path); break;
                case "jpegls": Dcmtk.Run("dcmcjpls", source + " " + path); break;
                case "j2k":
                    // codestream made by opj_compress from the source samples, wrapped as encapsulated pixel data by dump2dcm
                    bool signed = kind == "16s";
                    // The same samples as Source builds for this kind: plain bytes for 8 bits,
                    // little-endian words for 12.
                    byte[] raw = kind == "8" ? Pattern : Words(Pattern.Select(p => signed ? p - 1000 : p + 1000));
                    string rawl = Path.Combine(dir, "j2k" + kind + ".rawl");
                    string j2k = Path.Combine(dir, "j2k" + kind + ".j2k");
                    File.WriteAllBytes(rawl, raw);
                    // -F describes the raw input as width 16, height 8, one component, bit depth 8
                    // or 12 and signed or unsigned; -n 2 sets two resolution levels.
                    Dcmtk.Run("opj_compress", string.Format("-i {0} -o {1} -n 2 -F 16,8,1,{2},{3}", rawl, j2k, kind == "8" ? 8 : 12, signed ? "s" : "u"));
                    var lines = Image(8, 16, "MONOCHROME2", kind == "8" ? 8 : 16, kind == "8" ? 8 : 12, signed,
                        kind == "8" ? new string[0] : new[] { "(0028,1050) DS " + (signed ? "-872.5" : "1127.5"), "(0028,1051) DS 255" }).ToList();
                    // Drops Image's '=pixel' line for an encapsulated sequence: an empty first
                    // item (the basic offset table) and one fragment holding the codestream.
                    lines.RemoveAt(lines.Count - 1);
                    lines.Add("(7fe0,0010) OB (PixelSequence #=2)");
                    lines.Add("(fffe,e000) pi (no value available)");
                    lines.Add("(fffe,e000) pi =j2k");
                    lines.Add("(fffe,e0dd) na (SequenceDelimitationItem for re-encod.)");
                    return Make("j2k" + kind, "1.2.840.10008.1.2.4.90", lines.ToArray(), new Dictionary<string, byte[]> { { "j2k", File.ReadAllBytes(j2k) } });
            }
            return path;
        }

        [Theory]
        [InlineData("rle", "16s")]
        [InlineData("jpeg14", "16s")]
        [InlineData("jpeg14sv1", "16s")]
        [InlineData("jpeg14sv1", "8")]
        [InlineData("jpegls", "16s")]
        [InlineData("j2k", "16s")]
        public void Lossless_DecodesToSourcePixels(string syntax, string kind)
        {
            // A lossless syntax must decode to the exact source samples, so the windowed display
            // equals Pattern.
            string path = Compress(Source(kind), kind, syntax);
            Assert.True(DcmImage.GetInstance(path).ImageInfo.IsCompressed);
            Assert.Equal(Pattern, Render(path));
        }

        [Theory]
        [InlineData("jpegextended", "12u")]
        [InlineData("jpegbaseline", "8")]
        public void Lossy_DecodesCloseToSourcePixels(string syntax, string kind)
        {
            byte[] pixels = Render(Compress(Source(kind), kind, syntax));
            Assert.Equal(Pattern.Length, pixels.Length);
            // Lossy decoding may differ from the source, but no display byte may be off by more
            // than 24.
            Assert.True(Pattern.Zip(pixels, (a, b) => Math.Abs(a - b)).Max() <= 24);
        }

        [Fact]
        public void JpegBaselineColour_IsYbrConvertedOnce()
        {
            // smooth RGB ramps; dcmcjpeg stores them as YBR_FULL_422
            var rgb = new List<byte>();
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 16; x++)
                    rgb.AddRange(new[] { (byte)(x * 16), (byte)(y * 32), (byte)200 });
            string path = Make("rgb8", "1.2.840.10008.1.2.1", Image(8, 16, "RGB", 8, 8, false, "(0028,0006) US 0"), Pixel(rgb.ToArray()));
            string jpeg = Compress(path, "rgb", "jpegbaseline");
            Assert.Equal(DcmPhotometricInterpretation.YBR_FULL_422, DcmImage.GetInstance(jpeg).ImageInfo.PhotometricInterpretation);

            byte[] bgr = Render(jpeg);
            // Output is B, G, R and the source is R, G, B, so channel c is compared with source
            // channel 2 − c within ±12. Rows are 48 bytes, so no padding shifts the index.
            for (int i = 0; i < 128; i++)
            {
                for (int c = 0; c < 3; c++)
                {
                    Assert.InRange(bgr[i * 3 + c] - rgb[i * 3 + 2 - c], -12, 12);
                }
            }
        }

        [Fact]
        public void RleMultiFrame_RendersEachFrame()
        {
            var frames = Enumerable.Range(0, 16).Select(i => (byte)(i * 15)).ToArray();
            // Two 2x4 frames: frame 0 is bytes 0..7 and frame 1 is bytes 8..15.
            string path = Make("multi", "1.2.840.10008.1.2.1", Image(2, 4, "MONOCHROME2", 8, 8, false, "(0028,0008) IS 2"), Pixel(frames));
            string rle = Compress(path, "8", "rle");
            Assert.Equal(frames.Skip(8).ToArray(), Render(rle, null, 1));
            Assert.Equal(frames.Take(8).ToArray(), DcmImage.GetInstance(rle, 0).GetPixels());
        }

        [Theory]
        [InlineData("1.2.840.10008.1.2.5")]
        [InlineData("1.2.840.10008.1.2.4.52")]
        [InlineData("1.2.840.10008.1.2.4.80")]
        [InlineData("1.2.840.10008.1.2.4.91")]
        public void GarbageFragment_GivesCodecError(string syntax)
        {
            var lines = Image(2, 4, "MONOCHROME2", 8, 8, false).ToList();
            lines.RemoveAt(lines.Count - 1);
            lines.Add("(7fe0,0010) OB (PixelSequence #=2)");
            lines.Add("(fffe,e000) pi (no value available)");
            lines.Add("(fffe,e000) pi =garbage");
            lines.Add("(fffe,e0dd) na (SequenceDelimitationItem for re-encod.)");
            // The one fragment is sixteen 0xFF bytes; every listed syntax must report it as
            // CodecError.
            var garbage = Enumerable.Repeat((byte)0xFF, 16).ToArray();
            string path = Make("garbage", syntax, lines.ToArray(), new Dictionary<string, byte[]> { { "garbage", garbage } });

            var e = Assert.Throws<DcmImageException>(() => Render(path));
            Assert.Equal(ErrorCode.CodecError, e.Error);
        }

        [Fact]
        public void UnknownPhotometricInterpretation_IsUnsupportedImageFormat()
        {
            // Image gives CMYK 3 samples; the error is expected from GetInstance itself, before
            // any rendering.
            string path = Make("cmyk", "1.2.840.10008.1.2.1", Image(1, 4, "CMYK", 8, 8, false), Pixel(new byte[16]));
            var e = Assert.Throws<DcmImageException>(() => DcmImage.GetInstance(path));
            Assert.Equal(ErrorCode.UnsupportedImageFormat, e.Error);
        }

        #endregion compressed pixel data

        [Fact]
        public void AxialSeries_ThumbnailAndMprPlanes()
        {
            // three 4x3 axial slices at z = 0, 5, 10; pixel (r,c) = 10z + 4r + c
            var files = new List<DcmFile>();
            foreach (int z in new[] { 0, 5, 10 })
            {
                // Pixel i of slice z is 10z + i, so each byte shows both its slice and its
                // position.
                var pixel = Enumerable.Range(0, 12).Select(i => (byte)(10 * z + i)).ToArray();
                string path = Make("slice" + z, "1.2.840.10008.1.2.1", Image(3, 4, "MONOCHROME2", 8, 8, false,
                    "(0020,0013) IS " + (z / 5 + 1), "(0020,0032) DS 0\\0\\" + z, "(0020,0037) DS 1\\0\\0\\0\\1\\0", "(0028,0030) DS 1\\1"), Pixel(pixel));
                files.Add(new DcmFile(path));
            }
            var series = new DcmSeries(files);
            // The thumbnail holds the z = 10 slice's pixels, 100..111.
            Assert.Equal(Enumerable.Range(100, 12).Select(v => (byte)v).ToArray(), series.Thumnail.Pixel);

            var display = new DcmDisplayInfo();
            var coronal = new DcmMPRImage(DcmFile.PlaneType.Coronal, series);
            Assert.Equal(3, coronal.SliceCount);
            DcmMprPlane plane = coronal.GetPlane(display, 1);
            // Coronal plane 1 is row 1 of every slice, with the z = 10 slice on top: 104..107,
            // 54..57, 4..7. Three slices 5 apart span 10, so the plane is 10 tall.
            Assert.Equal(new byte[] { 104, 105, 106, 107, 54, 55, 56, 57, 4, 5, 6, 7 }, plane.Image.Pixel);
            Assert.Equal(4, plane.Image.PixelWidth);
            Assert.Equal(10, plane.Image.Height);

            var sagittal = new DcmMPRImage(DcmFile.PlaneType.Sagittal, series);
            Assert.Equal(4, sagittal.SliceCount);
            // Sagittal plane 2 is column 2: rows 0..2 of each slice (102, 106, 110 at z = 10),
            // with each 3-byte row padded to 4.
            Assert.Equal(new byte[] { 102, 106, 110, 0, 52, 56, 60, 0, 2, 6, 10, 0 }, sagittal.GetPlane(display, 2).Image.Pixel);

            DcmMprPlane axial = new DcmMPRImage(DcmFile.PlaneType.Axial, series).GetPlane(display, 2);
            // Axial plane 2 holds the z = 0 slice's pixels, 0..11.
            Assert.Equal(Enumerable.Range(0, 12).Select(v => (byte)v).ToArray(), axial.Image.Pixel);
            Assert.Equal(10.0, axial.SliceLoacation);
        }

        [Fact]
        public void Palettes_BuiltInSwatchesAndCustomFile()
        {
            foreach (var name in new[] { "GrayScale", "HotIron", "PET", "HotMetalBlue", "PET20Step" })
            {
                Assert.NotNull(PaletteManager.Find(name));
            }
            DcmBitmap swatch = PaletteManager.Find("HotIron").GetSample(true);
            Assert.Equal(256, swatch.PixelWidth);
            // HotIron's last swatch entry is 252, 254, 255 and its first is black; the horizontal
            // swatch is 256 pixels wide.
            Assert.Equal(new byte[] { 252, 254, 255 }, swatch.Pixel.Skip(255 * 3).Take(3).ToArray());
            Assert.Equal(new byte[] { 0, 0, 0 }, swatch.Pixel.Take(3).ToArray());
            DcmBitmap vertical = PaletteManager.Find("PET20Step").GetSample(false);
            // The vertical swatch has 256 rows.
            Assert.Equal(vertical.Stride * 256, vertical.Pixel.Length);

            // the format Grayscale.Dump() writes
            string path = Path.Combine(dir, "custom.lut");
            using (var bw = new BinaryWriter(File.Create(path)))
            {
                // The file holds ASCII 'THEMISTOCLUT', a 4-byte little-endian length, the UTF-16
                // description, then 256 three-byte entries; entry 3 is 3, 252, 7.
                bw.Write(Encoding.ASCII.GetBytes("THEMISTOCLUT"));
                byte[] desc = Encoding.Unicode.GetBytes("MyLut");
                bw.Write(desc.Length);
                bw.Write(desc);
                for (int i = 0; i < 256; i++)
                {
                    bw.Write(new[] { (byte)i, (byte)(255 - i), (byte)7 });
                }
            }
            PaletteManager.Load(path);
            IPalette custom = PaletteManager.Find("MyLut");
            Assert.True(custom.IsCustom);
            Assert.Equal(new byte[] { 3, 252, 7 }, custom[3]);

            // A file holding only the header must make CustomPalette throw DcmException.
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes("THEMISTOCLUT"));
            Assert.Throws<DcmException>(() => new CustomPalette(path));
        }
    }
}
