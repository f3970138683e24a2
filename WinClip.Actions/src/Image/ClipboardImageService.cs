using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Media.Imaging;
using ZXing;

namespace WinClip.Actions.Image
{
    /// <summary>
    /// Reads the clipboard image via WPF's <see cref="Clipboard"/> API and either
    /// saves it to disk (PNG) or converts it to a <see cref="Bitmap"/> for OCR.
    /// Returns null on any failure — caller must handle gracefully.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class ClipboardImageService
    {
        /// <summary>
        /// Clipboard access throws when another process holds the clipboard, so that case is
        /// reported as "no image".
        /// </summary>
        public static bool HasClipboardImage()
        {
            try { return Clipboard.ContainsImage(); }
            catch { return false; }
        }

        /// <summary>
        /// Returns the number of bytes written, or null if no image or save failed.
        /// </summary>
        public static long? SaveAsPng(string targetPath)
        {
            // Checked first, so an empty clipboard returns null without creating the target file.
            if (!HasClipboardImage()) return null;

            try
            {
                var source = Clipboard.GetImage();
                if (source is null) return null;

                // The file is created before encoding, so if encoding fails after this point a
                // partial file may remain while null is returned.
                using var fs = File.Create(targetPath);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(source));
                encoder.Save(fs);
                // Flushes before reading Length so the returned byte count covers everything the
                // encoder wrote.
                fs.Flush();
                return fs.Length;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Converts the clipboard WPF image to a System.Drawing.Bitmap for OCR
        /// and other non-UI uses. Caller is responsible for disposing the result.
        /// </summary>
        private static Bitmap? ToBitmap(BitmapSource source)
        {
            // Goes through PNG in memory so GDI+ can load a WPF BitmapSource without converting
            // pixel formats by hand.
            using var ms = new MemoryStream();
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            encoder.Save(ms);
            // Rewinds the stream so the Bitmap constructor reads from the start of the PNG data.
            ms.Position = 0;
            return new Bitmap(ms);
        }

        /// <summary>
        /// Decodes the QR code or barcode in the clipboard image; null when there is no image or
        /// nothing could be read.
        /// </summary>
        public static string? DecodeBarcode()
        {
            if (!HasClipboardImage()) return null;

            try
            {
                var source = Clipboard.GetImage();
                if (source is null) return null;

                using var bitmap = ToBitmap(source);
                if (bitmap is null) return null;

                // ZXing reads raw pixels, so the bitmap is copied out as 32-bit BGRA.
                var area = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
                var data = bitmap.LockBits(area, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                byte[] pixels;
                try
                {
                    pixels = new byte[data.Stride * data.Height];
                    Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                }
                finally
                {
                    bitmap.UnlockBits(data);
                }

                var reader = new BarcodeReaderGeneric { AutoRotate = true, Options = { TryHarder = true } };
                var luminance = new RGBLuminanceSource(pixels, bitmap.Width, bitmap.Height, RGBLuminanceSource.BitmapFormat.BGRA32);
                return reader.Decode(luminance)?.Text;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Suggested default filename based on the current local timestamp.
        /// </summary>
        public static string SuggestedFilename() =>
            $"clipboard-{DateTime.Now:yyyyMMdd-HHmmss}.png";
    }
}
