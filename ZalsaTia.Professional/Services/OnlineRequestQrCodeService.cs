/*
 * Turns a responder URL into a QR code PNG, and optionally a poster PNG that places the code on a
 * white plate over a background picture. Both files go to fixed paths in the app data folder.
 * Generate always writes the code first. It then either deletes any earlier poster, or picks the
 * caller's background (falling back to the default image) and renders a new poster over the old
 * one. The result carries both paths, with a null poster path when no poster was made or no
 * background file exists. DeleteGeneratedImages removes both outputs.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;

namespace ZalsaTia.Professional.Services
{
    public sealed class OnlineRequestQrCodeService
    {
        public OnlineRequestQrCodeResult Generate(
            string responderUrl,
            string? backgroundImagePath,
            string overlayPosition,
            bool createPoster = true)
        {
            if (string.IsNullOrWhiteSpace(responderUrl))
            {
                throw new InvalidOperationException("Enable an online request session before generating its QR code.");
            }

            // WriteAllBytes needs the folder to exist, so it is created first; an existing folder
            // is left as is.
            Directory.CreateDirectory(AppPaths.AppDataFolderPath);
            var qrBytes = GenerateQrPngBytes(responderUrl);
            File.WriteAllBytes(AppPaths.OnlineRequestQrPath, qrBytes);

            if (!createPoster)
            {
                // Removing a poster from an earlier call keeps a stale poster with an old code
                // from surviving next to the new code.
                DeleteIfExists(AppPaths.OnlineRequestPosterPath);
                return new OnlineRequestQrCodeResult(AppPaths.OnlineRequestQrPath, null);
            }

            // A blank or missing custom path falls back to the default background; if that file is
            // also missing, posterPath stays null and only the code path is returned.
            var sourceBackgroundPath = !string.IsNullOrWhiteSpace(backgroundImagePath) && File.Exists(backgroundImagePath)
                ? backgroundImagePath
                : AppPaths.DefaultBackgroundImagePath;
            var posterPath = File.Exists(sourceBackgroundPath)
                ? GeneratePosterPng(qrBytes, sourceBackgroundPath, QrCodeOverlayPositionService.Normalize(overlayPosition))
                : null;
            return new OnlineRequestQrCodeResult(AppPaths.OnlineRequestQrPath, posterPath);
        }

        public void DeleteGeneratedImages()
        {
            DeleteIfExists(AppPaths.OnlineRequestQrPath);
            DeleteIfExists(AppPaths.OnlineRequestPosterPath);
        }

        private static byte[] GenerateQrPngBytes(string responderUrl)
        {
            using var generator = new QRCodeGenerator();
            // Error correction level Q lets a scanner still read the code with roughly a quarter
            // of it damaged or covered.
            using var data = generator.CreateQrCode(responderUrl, QRCodeGenerator.ECCLevel.Q);
            var qrCode = new PngByteQRCode(data);
            // The argument is pixels per QR module, so each module becomes an 18-pixel square.
            return qrCode.GetGraphic(18);
        }

        private static string GeneratePosterPng(byte[] qrBytes, string backgroundImagePath, string overlayPosition)
        {
            var source = LoadBitmap(backgroundImagePath);
            var qr = LoadBitmap(qrBytes);
            // The canvas is at least 1280x720, and a smaller background is stretched to fill it.
            // Example: an 800x600 source gives a 1280x720 canvas, qrSize 720*0.37 = 266.4, margin
            // 76.8 and verticalMargin 93.6.
            var width = Math.Max(1280, source.PixelWidth);
            var height = Math.Max(720, source.PixelHeight);
            var qrSize = Math.Min(width, height) * 0.37d;
            var margin = width * 0.06d;
            var verticalMargin = height * 0.13d;
            // With the numbers above, left positions give 76.8, right positions give
            // 1280-76.8-266.4 = 936.8, and any other value centres the code at 506.8.
            var left = overlayPosition switch
            {
                "Top Left" or "Bottom Left" => margin,
                "Top Right" or "Bottom Right" => width - margin - qrSize,
                _ => (width - qrSize) / 2d
            };
            // Bottom positions give 720-93.6-266.4 = 360, "Center screen" gives 226.8, and every
            // other value, including the top ones, uses 93.6.
            var top = overlayPosition switch
            {
                "Bottom Left" or "Bottom Right" or "Bottom Center" => height - verticalMargin - qrSize,
                "Center screen" => (height - qrSize) / 2d,
                _ => verticalMargin
            };

            var drawing = new DrawingVisual();
            using (var context = drawing.RenderOpen())
            {
                // The black fill shows through any transparent parts of the background.
                context.DrawRectangle(Brushes.Black, null, new System.Windows.Rect(0, 0, width, height));
                context.DrawImage(source, new System.Windows.Rect(0, 0, width, height));
                // The plate is at least 16 pixels wider than the code on each side; for qrSize
                // 266.4, 14.65 rounds up to 16.
                var plateMargin = Math.Max(16d, qrSize * 0.055);
                context.DrawRectangle(
                    Brushes.White,
                    null,
                    new System.Windows.Rect(left - plateMargin, top - plateMargin, qrSize + plateMargin * 2d, qrSize + plateMargin * 2d));
                context.DrawImage(qr, new System.Windows.Rect(left, top, qrSize, qrSize));
            }

            // At 96 DPI one drawing unit equals one pixel, so the rectangles above map directly to
            // pixel positions.
            var rendered = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            rendered.Render(drawing);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(rendered));
            using var stream = File.Create(AppPaths.OnlineRequestPosterPath);
            encoder.Save(stream);
            return AppPaths.OnlineRequestPosterPath;
        }

        internal static BitmapImage LoadBitmap(string path)
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes the whole image during EndInit, so the file is not held open. Freeze
            // lets the bitmap be used from any thread. The poster and the code are rewritten at the
            // same paths, so WPF's image cache must not hand back an earlier picture.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            // Uri(string) expects an absolute path here; a relative path throws
            // UriFormatException.
            bitmap.UriSource = new Uri(path);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }

        private static BitmapImage LoadBitmap(byte[] bytes)
        {
            // Disposing the stream after EndInit is fine because OnLoad has already decoded all
            // the bytes.
            using var stream = new MemoryStream(bytes);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }

        private static void DeleteIfExists(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }

    public sealed record OnlineRequestQrCodeResult(string QrCodePath, string? PosterPath);
}
