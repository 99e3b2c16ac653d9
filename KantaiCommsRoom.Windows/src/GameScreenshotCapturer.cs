/*
 * Captures the game area of a WebView2 page as a PNG of a fixed 1200×720 size. The caller first
 * runs MeasureGameRectAsync to get the game surface's position in CSS pixels, then passes that
 * rectangle to CaptureAsync. CaptureAsync grabs the whole visible page, crops it to the rectangle
 * scaled into bitmap pixels, and resizes the crop to the fixed size if needed. Empty captures and
 * empty crops come back as an empty byte array rather than an exception.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;

namespace KantaiCommsRoom.Windows;

internal sealed class GameScreenshotCapturer
{
    /// <summary>
    /// Output size that every returned screenshot is scaled to.
    /// </summary>
    private const int ScreenshotGameWidth = 1200;
    private const int ScreenshotGameHeight = 720;

    public async Task<GameCaptureRect?> MeasureGameRectAsync(CoreWebView2 webView)
    {
        // The script uses the 'game_frame' element, or 'htmlWrap' if that is absent, and clips its
        // rectangle to the viewport. It returns null when neither element exists or nothing of it
        // is visible. ExecuteScriptAsync hands back that result as JSON text, which is parsed
        // here.
        using var document = JsonDocument.Parse(await webView.ExecuteScriptAsync(
            """
            (() => {
              const surface =
                document.getElementById('game_frame') ||
                document.getElementById('htmlWrap');
              if (!surface) {
                return null;
              }

              const rect = surface.getBoundingClientRect();
              const viewportWidth = document.documentElement.clientWidth || window.innerWidth || 0;
              const viewportHeight = document.documentElement.clientHeight || window.innerHeight || 0;
              const left = Math.max(0, rect.left);
              const top = Math.max(0, rect.top);
              const right = Math.min(viewportWidth, rect.right);
              const bottom = Math.min(viewportHeight, rect.bottom);
              if (right <= left || bottom <= top) {
                return null;
              }

              return {
                left,
                top,
                width: right - left,
                height: bottom - top,
                viewportWidth,
                viewportHeight
              };
            })();
            """));

        // A script result of null parses to a Null root, so no game rectangle is reported.
        if (document.RootElement.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return null;
        }

        return new GameCaptureRect(
            document.RootElement.GetProperty("left").GetDouble(),
            document.RootElement.GetProperty("top").GetDouble(),
            document.RootElement.GetProperty("width").GetDouble(),
            document.RootElement.GetProperty("height").GetDouble(),
            document.RootElement.GetProperty("viewportWidth").GetDouble(),
            document.RootElement.GetProperty("viewportHeight").GetDouble());
    }

    public async Task<byte[]> CaptureAsync(CoreWebView2 webView, GameCaptureRect gameRect)
    {
        using var stream = new MemoryStream();
        // The capture covers the whole visible page, not just the game surface.
        await webView.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
        if (stream.Length == 0)
        {
            return Array.Empty<byte>();
        }

        return CropAndNormalizeScreenshotPng(stream.ToArray(), gameRect);
    }

    private static byte[] CropAndNormalizeScreenshotPng(byte[] pngBytes, GameCaptureRect gameRect)
    {
        using var source = new MemoryStream(pngBytes);
        var decoder = BitmapDecoder.Create(source, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        var frame = decoder.Frames[0];
        // Converts CSS pixels to bitmap pixels, e.g. a 1500-pixel-wide capture of a 1000-wide
        // viewport gives scaleX 1.5. Math.Max(1, …) prevents division by zero when the viewport
        // size is 0.
        var scaleX = frame.PixelWidth / Math.Max(1, gameRect.ViewportWidth);
        var scaleY = frame.PixelHeight / Math.Max(1, gameRect.ViewportHeight);

        // Left and top round down while right and bottom round up, so pixels only partly covered
        // stay in the crop. For example, left 10.4 at scale 1.5 becomes 15, and right 810.4
        // becomes 1216. The clamps keep the crop inside the frame and at least one pixel wide and
        // tall.
        var left = Math.Clamp((int)Math.Floor(gameRect.Left * scaleX), 0, Math.Max(0, frame.PixelWidth - 1));
        var top = Math.Clamp((int)Math.Floor(gameRect.Top * scaleY), 0, Math.Max(0, frame.PixelHeight - 1));
        var right = Math.Clamp((int)Math.Ceiling((gameRect.Left + gameRect.Width) * scaleX), left + 1, frame.PixelWidth);
        var bottom = Math.Clamp((int)Math.Ceiling((gameRect.Top + gameRect.Height) * scaleY), top + 1, frame.PixelHeight);
        if (right <= left || bottom <= top)
        {
            return Array.Empty<byte>();
        }

        var cropped = new CroppedBitmap(frame, new Int32Rect(left, top, right - left, bottom - top));
        return NormalizeScreenshotBitmap(cropped);
    }

    private static byte[] NormalizeScreenshotBitmap(BitmapSource source)
    {
        // A crop that is already 1200×720 is encoded directly, skipping the resample.
        if (source.PixelWidth == ScreenshotGameWidth && source.PixelHeight == ScreenshotGameHeight)
        {
            return EncodeScreenshotPng(source);
        }

        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            // Stretches the crop to exactly 1200×720 without keeping its aspect ratio.
            context.DrawImage(source, new Rect(0, 0, ScreenshotGameWidth, ScreenshotGameHeight));
        }

        // At 96 DPI one drawing unit equals one pixel, so the 1200×720 drawing fills the bitmap
        // exactly.
        var bitmap = new RenderTargetBitmap(
            ScreenshotGameWidth,
            ScreenshotGameHeight,
            96,
            96,
            PixelFormats.Pbgra32);
        bitmap.Render(visual);
        return EncodeScreenshotPng(bitmap);
    }

    private static byte[] EncodeScreenshotPng(BitmapSource source)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }
}
