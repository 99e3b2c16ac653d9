/*
 * Covers the side margins beside the game's rendered area with a blurred copy of the game's own
 * picture. Callers pass a context key, and a one-second DispatcherTimer debounces the requests. On
 * each tick the WebView2 preview is captured as JPEG. On a pool thread it is then decoded, cropped
 * to the rendered area from the fit controller's sizes, halved and given a baked box blur,
 * producing a frozen brush. Back on the UI thread the brush goes onto the back Border and the two
 * Borders swap roles while crossfading. The request methods and the tick share the updating flag
 * and the two context fields, and a missing margin, pane or visible view hides both hosts.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using KantaiCommsRoom.Core.Layout;
using Serilog;
using Color = System.Windows.Media.Color;

namespace KantaiCommsRoom.Windows.Browser;

/// <summary>
/// ゲーム領域の左右余白を、ゲーム自身の表示をキャプチャして作ったぼかし背景で覆う。
/// キャプチャを切り出して縮小し、アプリ側でぼかしを焼き込んだブラシを2つのホストでクロスフェードする。
/// </summary>
public sealed class GameBackdropView
{
    /// <summary>
    /// Margin width in WPF units (pane width minus rendered width) at or below which no backdrop is
    /// drawn; pane 1208 with rendered 1200 leaves 8, so the hosts are hidden.
    /// </summary>
    private const double SideBarThreshold = 8.0;
    /// <summary>
    /// Opacity the incoming host fades up to, so the backdrop always stays half transparent over
    /// whatever lies beneath.
    /// </summary>
    private const double TargetOpacity = 0.5;
    /// <summary>
    /// Blur radius in pixels of the half-size image; each pass averages a window of up to 2 * 5 + 1
    /// = 11 pixels.
    /// </summary>
    private const int BakedBlurRadius = 5;
    /// <summary>
    /// Quiet time after the latest request before a capture runs; every request restarts it, so a
    /// burst of requests yields one capture.
    /// </summary>
    private static readonly TimeSpan SettleDelay = TimeSpan.FromMilliseconds(1000);
    private static readonly Duration CrossfadeDuration = new(TimeSpan.FromMilliseconds(420));

    private readonly IWebView2 webView;
    private readonly FrameworkElement webViewElement;
    private readonly GameFitController fit;
    private readonly DispatcherTimer debounce;
    /// <summary>
    /// Front and back swap in CrossfadeTo, so each Border alternates between showing and receiving
    /// the next brush.
    /// </summary>
    private Border front;   // 表示中
    private Border back;    // 次のブラシを載せる裏スロット
    /// <summary>
    /// Set while UpdateAsync runs, because the async void tick handler lets the timer fire again
    /// while a capture or build is still awaited.
    /// </summary>
    private bool updating;
    /// <summary>
    /// Key of the last completed update, also set when a check finds no margin, so RequestUpdate
    /// ignores repeats of it; it starts null, which means a null key is ignored until another key
    /// has been captured.
    /// </summary>
    private object? lastCapturedContext;
    /// <summary>
    /// Key that the next tick records on success; RequestUpdateForResize resets it to the last
    /// captured key.
    /// </summary>
    private object? pendingContext;

    public bool Enabled { get; set; } = true;

    public GameBackdropView(IWebView2 webView, GameFitController fit, Border hostA, Border hostB)
    {
        this.webView = webView;
        // The element view is needed for the Visibility check in UpdateAsync.
        this.webViewElement = webView as FrameworkElement
            ?? throw new ArgumentException("The WebView2 control must be a FrameworkElement.", nameof(webView));
        this.fit = fit;
        front = hostA;
        back = hostB;
        // A DispatcherTimer ticks on the dispatcher of the thread that builds it, so this object
        // has to be built on the UI thread.
        debounce = new DispatcherTimer { Interval = SettleDelay };
        debounce.Tick += OnDebounceTick;
    }

    public void RequestUpdate(object? contextKey)
    {
        if (!Enabled)
        {
            return;
        }

        // Static Equals treats two nulls as equal and otherwise defers to the key's own Equals.
        if (Equals(contextKey, lastCapturedContext))
        {
            return;
        }
        pendingContext = contextKey;
        // Stop then Start restarts the full interval instead of keeping the older deadline.
        debounce.Stop();
        debounce.Start();
    }

    public void RequestUpdateForResize()
    {
        if (!Enabled)
        {
            return;
        }

        // A resize keeps the same key, bypassing the equality check, because the geometry changed
        // even if the content did not.
        pendingContext = lastCapturedContext;
        debounce.Stop();
        debounce.Start();
    }

    /// <summary>
    /// Cancels any pending tick and clears both hosts at once; an update already awaiting its
    /// capture still runs to the end.
    /// </summary>
    public void Stop()
    {
        debounce.Stop();
        Hide();
    }

    private async void OnDebounceTick(object? sender, EventArgs e)
    {
        // DispatcherTimer repeats, so it is stopped here to make each burst of requests cause one
        // update.
        debounce.Stop();
        await UpdateAsync();
    }

    private async Task UpdateAsync()
    {
        // A tick during a running update is rescheduled, not dropped, so the latest pending key is
        // still handled.
        if (updating)
        {
            debounce.Stop();
            debounce.Start();
            return;
        }

        updating = true;
        // Snapshot of the key, because pendingContext can change during the awaits below and the
        // recorded key must match what was captured.
        var updateContext = pendingContext;
        try
        {
            if (!Enabled
                || webView.CoreWebView2 is null
                || webViewElement.Visibility != Visibility.Visible)
            {
                Hide();
                return;
            }

            var result = fit.ComputeCurrent();
            if (result.PaneWidth < 4
                || result.PaneHeight < 4)
            {
                Hide();
                return;
            }

            // The key is recorded even though nothing is drawn, so the same key does not trigger
            // another capture while there is no margin.
            if (result.PaneWidth - result.RenderedWidth <= SideBarThreshold)
            {
                lastCapturedContext = updateContext;
                Hide();
                return;
            }

            // WebView2の表示内容をJPEGでキャプチャする。
            var totalStartedAt = Stopwatch.GetTimestamp();
            var captureStartedAt = Stopwatch.GetTimestamp();
            using var captureStream = new MemoryStream();
            await webView.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Jpeg, captureStream);
            var captureMilliseconds = ElapsedMilliseconds(captureStartedAt);
            // An empty capture leaves the current backdrop and lastCapturedContext untouched, so a
            // later request with the same key can retry.
            if (captureStream.Length == 0)
            {
                return;
            }

            var captureBytes = captureStream.Length;
            var paneWidth = result.PaneWidth;
            var paneHeight = result.PaneHeight;
            var renderedWidth = result.RenderedWidth;
            var renderedHeight = result.RenderedHeight;

            var buildStartedAt = Stopwatch.GetTimestamp();
            // Decode, crop and blur run on the thread pool; every bitmap and the brush are frozen,
            // which lets the UI thread use them after the await resumes on the dispatcher.
            var built = await Task.Run(() => BuildBackdropBrush(
                captureStream,
                paneWidth,
                paneHeight,
                renderedWidth,
                renderedHeight));
            var buildMilliseconds = ElapsedMilliseconds(buildStartedAt);
            // A failed build returns without hiding, so the previous backdrop stays visible.
            if (built is null)
            {
                return;
            }

            // UIスレッド: 完成済みブラシを裏スロットへ載せてクロスフェードする。
            var applyStartedAt = Stopwatch.GetTimestamp();
            CrossfadeTo(built.Brush);
            var applyMilliseconds = ElapsedMilliseconds(applyStartedAt);
            LogTiming(
                updateContext,
                result.PaneWidth,
                result.PaneHeight,
                result.RenderedWidth,
                result.RenderedHeight,
                captureBytes,
                captureMilliseconds,
                buildMilliseconds,
                applyMilliseconds,
                ElapsedMilliseconds(totalStartedAt),
                built.Metrics);
            // Recorded only after the crossfade started, so failed updates do not block a retry of
            // the same key.
            lastCapturedContext = updateContext;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "ゲーム背景(ハーフトーン)の更新に失敗");
            // Any error hides both hosts rather than leaving a stale or half-applied brush.
            Hide();
        }
        finally
        {
            // Cleared on every exit path, including early returns, so later ticks are not
            // rescheduled forever.
            updating = false;
        }
    }

    private void CrossfadeTo(ImageBrush brush)
    {
        var incoming = back;
        var outgoing = front;

        // Removing the animation clock is needed before the local Opacity set takes effect, since
        // a finished animation keeps holding its end value.
        incoming.BeginAnimation(UIElement.OpacityProperty, null);
        incoming.Opacity = 0;
        incoming.Background = brush;
        incoming.Visibility = Visibility.Visible;

        // With no From the fade starts at the current value, which was just set to 0.
        incoming.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation
        {
            To = TargetOpacity,
            Duration = CrossfadeDuration,
        });

        // Fades from the outgoing host's current opacity, so an interrupted earlier fade continues
        // smoothly.
        var fadeOut = new DoubleAnimation
        {
            To = 0.0,
            Duration = CrossfadeDuration,
        };
        // Once faded out, the old host is collapsed and its brush released so it holds no bitmap
        // while idle.
        fadeOut.Completed += (_, _) =>
        {
            outgoing.BeginAnimation(UIElement.OpacityProperty, null);
            outgoing.Opacity = 0;
            outgoing.Visibility = Visibility.Collapsed;
            outgoing.Background = null;
        };
        outgoing.BeginAnimation(UIElement.OpacityProperty, fadeOut);

        front = incoming;
        back = outgoing;
    }

    /// <summary>
    /// キャプチャからゲームの描画領域を切り出して半分に縮小し、ぼかしを焼き込んだブラシを作る。
    /// </summary>
    private static BackdropBuildResult? BuildBackdropBrush(
        MemoryStream captureStream,
        double paneWidth,
        double paneHeight,
        double renderedWidth,
        double renderedHeight)
    {
        // The stream is disposed once the bitmap is decoded or the build fails.
        using (captureStream)
        {
            try
            {
                var decodeStartedAt = Stopwatch.GetTimestamp();
                // The capture left the position at the end, so it is rewound before decoding.
                captureStream.Position = 0;
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad decodes the whole stream inside EndInit, so the stream can be disposed
                // afterwards.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = captureStream;
                bitmap.EndInit();
                bitmap.Freeze();
                var decodeMilliseconds = ElapsedMilliseconds(decodeStartedAt);

                if (paneWidth < 1 || paneHeight < 1)
                {
                    return null;
                }

                // WPFのペイン座標からテクスチャピクセルへの対応比。
                var scaleX = bitmap.PixelWidth / paneWidth;
                var scaleY = bitmap.PixelHeight / paneHeight;

                // The rendered area is centred, so half the margin is skipped on each side; pane
                // 1600 and rendered 1200 give (400 / 2) * 1.25 = 250 pixels, and the width becomes
                // 1200 * 1.25 = 1500.
                var cropX = (int)Math.Round((paneWidth - renderedWidth) / 2.0 * scaleX);
                var cropY = (int)Math.Round((paneHeight - renderedHeight) / 2.0 * scaleY);
                var cropWidth = (int)Math.Round(renderedWidth * scaleX);
                var cropHeight = (int)Math.Round(renderedHeight * scaleY);

                // Clamping keeps the rectangle inside the bitmap with at least one pixel per side,
                // even when rounding or odd sizes overshoot.
                cropX = Math.Clamp(cropX, 0, Math.Max(0, bitmap.PixelWidth - 1));
                cropY = Math.Clamp(cropY, 0, Math.Max(0, bitmap.PixelHeight - 1));
                cropWidth = Math.Clamp(cropWidth, 1, bitmap.PixelWidth - cropX);
                cropHeight = Math.Clamp(cropHeight, 1, bitmap.PixelHeight - cropY);

                // 描画領域を切り出し、半分に縮小する。
                var transformStartedAt = Stopwatch.GetTimestamp();
                var cropped = new CroppedBitmap(
                    bitmap,
                    new Int32Rect(cropX, cropY, cropWidth, cropHeight));
                cropped.Freeze();
                // Halving cuts the pixels to blur to about a quarter and widens the blur once the
                // brush scales it back up.
                var transformed = new TransformedBitmap(cropped, new ScaleTransform(0.5, 0.5));
                transformed.Freeze();
                var transformMilliseconds = ElapsedMilliseconds(transformStartedAt);

                var blurStartedAt = Stopwatch.GetTimestamp();
                var backdrop = CreateBakedBlurredBitmap(transformed, BakedBlurRadius);
                var blurMilliseconds = ElapsedMilliseconds(blurStartedAt);
                
                var brushStartedAt = Stopwatch.GetTimestamp();
                // ホスト全体を覆うように中央基準で拡大する。
                var brush = new ImageBrush(backdrop)
                {
                    Stretch = Stretch.UniformToFill,
                    AlignmentX = AlignmentX.Center,
                    AlignmentY = AlignmentY.Center,
                };
                brush.Freeze();
                var brushMilliseconds = ElapsedMilliseconds(brushStartedAt);

                return new BackdropBuildResult(
                    brush,
                    new BackdropBuildMetrics(
                        bitmap.PixelWidth,
                        bitmap.PixelHeight,
                        backdrop.PixelWidth,
                        backdrop.PixelHeight,
                        cropX,
                        cropY,
                        cropWidth,
                        cropHeight,
                        decodeMilliseconds,
                        transformMilliseconds,
                        blurMilliseconds,
                        brushMilliseconds));
            }
            catch (Exception ex)
            {
                // Errors are logged and reported as null, which UpdateAsync treats as no new
                // brush.
                Log.Debug(ex, "ゲーム背景ブラシの生成に失敗");
                return null;
            }
        }
    }

    /// <summary>
    /// Pbgra32のピクセルへ水平・垂直のボックスブラーを焼き込んだビットマップを返す。
    /// </summary>
    internal static BitmapSource CreateBakedBlurredBitmap(BitmapSource source, int radius)
    {
        // A zero radius or a one-pixel dimension leaves nothing to average, so the source returns
        // unchanged, frozen when possible so it can cross threads.
        if (radius <= 0 || source.PixelWidth <= 1 || source.PixelHeight <= 1)
        {
            if (source.CanFreeze && !source.IsFrozen)
            {
                source.Freeze();
            }
            return source;
        }

        var prepared = source;
        // The passes assume four bytes per pixel in Pbgra32 order, so other formats are converted
        // first.
        if (prepared.Format != PixelFormats.Pbgra32)
        {
            var converted = new FormatConvertedBitmap(prepared, PixelFormats.Pbgra32, null, 0);
            converted.Freeze();
            prepared = converted;
        }
        else if (prepared.CanFreeze && !prepared.IsFrozen)
        {
            prepared.Freeze();
        }
        
        var width = prepared.PixelWidth;
        var height = prepared.PixelHeight;
        // checked makes an oversized image throw OverflowException instead of wrapping to a wrong
        // buffer size.
        var stride = checked(width * 4);
        var pixels = new byte[checked(stride * height)];
        var destination = new byte[pixels.Length];
        
        // The rows are copied packed with stride width * 4, matching the offsets the passes
        // compute.
        prepared.CopyPixels(pixels, stride, 0);
        // The horizontal pass writes into destination and the vertical pass writes back into
        // pixels, so the finished image ends up there.
        BoxBlurHorizontal(pixels, destination, width, height, stride, radius);
        BoxBlurVertical(destination, pixels, width, height, stride, radius);
        
        var blurred = BitmapSource.Create(
            width,
            height,
            prepared.DpiX,
            prepared.DpiY,
            PixelFormats.Pbgra32,
            null,
            pixels,
            stride);
        blurred.Freeze();
        return blurred;
    }

    /// <summary>
    /// Sliding-window box blur along each row and channel: the running sum holds the window's
    /// bytes, so each pixel costs one add and one subtract whatever the radius.
    /// </summary>
    private static void BoxBlurHorizontal(
        byte[] source,
        byte[] destination,
        int width,
        int height,
        int stride,
        int radius)
    {
        for (var y = 0; y < height; y++)
        {
            var row = y * stride;
            for (var channel = 0; channel < 4; channel++)
            {
                var sum = 0;
                // Primes the sum with the window for x = 0, which spans pixels 0 to radius, or the
                // whole row if it is shorter.
                for (var x = 0; x <= Math.Min(width - 1, radius); x++)
                    sum += source[row + x * 4 + channel];

                for (var x = 0; x < width; x++)
                {
                    // Edge windows shrink instead of padding; with radius 5, x = 0 averages 6
                    // pixels and x = 10 averages 11.
                    var left = Math.Max(0, x - radius);
                    var right = Math.Min(width - 1, x + radius);
                    var count = right - left + 1;
                    var offset = row + x * 4;
                    // Adding half the count rounds to nearest; a sum of 65 over 6 pixels gives (65
                    // + 3) / 6 = 11.
                    destination[offset + channel] = (byte)((sum + count / 2) / count);

                    // After writing x the sum moves to the window for x + 1, dropping the pixel
                    // that leaves and adding the one that enters.
                    var removeX = x - radius;
                    if (removeX >= 0)
                    {
                        sum -= source[row + removeX * 4 + channel];
                    }

                    var addX = x + radius + 1;
                    if (addX < width)
                    {
                        sum += source[row + addX * 4 + channel];
                    }
                }
            }
        }
    }

    /// <summary>
    /// The vertical pass walks each column and channel separately, since the horizontal pass has
    /// already blurred the rows.
    /// </summary>
    private static void BoxBlurVertical(
        byte[] source,
        byte[] destination,
        int width,
        int height,
        int stride,
        int radius)
    {
        for (var x = 0; x < width; x++)
        {
            for (var channel = 0; channel < 4; channel++)
            {
                BlurVerticalChannel(source, destination, x, channel, height, stride, radius);
            }
        }
    }

    /// <summary>
    /// Same sliding sum as the horizontal pass, stepping by stride down one column of one channel.
    /// </summary>
    private static void BlurVerticalChannel(
        byte[] source,
        byte[] destination,
        int x,
        int channel,
        int height,
        int stride,
        int radius)
    {
        var columnOffset = x * 4 + channel;
        var sum = 0;
        // Primes the sum with rows 0 to radius, clamped to the image height.
        for (var y = 0; y <= Math.Min(height - 1, radius); y++)
            sum += source[y * stride + columnOffset];

        for (var y = 0; y < height; y++)
        {
            var top = Math.Max(0, y - radius);
            var bottom = Math.Min(height - 1, y + radius);
            var count = bottom - top + 1;
            destination[y * stride + columnOffset] = (byte)((sum + count / 2) / count);

            // Moves the window from y to y + 1 once the row has been written.
            var removeY = y - radius;
            if (removeY >= 0)
                sum -= source[removeY * stride + columnOffset];

            var addY = y + radius + 1;
            if (addY < height)
                sum += source[addY * stride + columnOffset];
        }
    }

    /// <summary>
    /// Writes one structured log line with the stage timings and sizes from UpdateAsync and the
    /// build metrics.
    /// </summary>
    private static void LogTiming(
        object? context,
        double paneWidth,
        double paneHeight,
        double renderedWidth,
        double renderedHeight,
        long captureBytes,
        double captureMilliseconds,
        double buildMilliseconds,
        double applyMilliseconds,
        double totalMilliseconds,
        BackdropBuildMetrics metrics)
    {
        Log.Information(
            "ゲーム背景更新: context={Context} pane={PaneWidth:F0}x{PaneHeight:F0} rendered={RenderedWidth:F0}x{RenderedHeight:F0} capture={CaptureMilliseconds:F1}ms build={BuildMilliseconds:F1}ms apply={ApplyMilliseconds:F1}ms total={TotalMilliseconds:F1}ms bytes={CaptureBytes} source={SourceWidth}x{SourceHeight} crop={CropX},{CropY},{CropWidth}x{CropHeight} backdrop={BackdropWidth}x{BackdropHeight} decode={DecodeMilliseconds:F1}ms transform={TransformMilliseconds:F1}ms blur={BlurMilliseconds:F1}ms brush={BrushMilliseconds:F1}ms",
            context?.ToString() ?? "<none>",
            paneWidth,
            paneHeight,
            renderedWidth,
            renderedHeight,
            captureMilliseconds,
            buildMilliseconds,
            applyMilliseconds,
            totalMilliseconds,
            captureBytes,
            metrics.SourceWidth,
            metrics.SourceHeight,
            metrics.CropX,
            metrics.CropY,
            metrics.CropWidth,
            metrics.CropHeight,
            metrics.BackdropWidth,
            metrics.BackdropHeight,
            metrics.DecodeMilliseconds,
            metrics.TransformMilliseconds,
            metrics.BlurMilliseconds,
            metrics.BrushMilliseconds);
    }

    /// <summary>
    /// Converts a Stopwatch timestamp into elapsed milliseconds.
    /// </summary>
    private static double ElapsedMilliseconds(long startedAt) =>
        Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds;

    /// <summary>
    /// Both hosts are cleared at once, cutting off any running crossfade.
    /// </summary>
    private void Hide()
    {
        HideHost(front);
        HideHost(back);
    }

    private static void HideHost(Border host)
    {
        // The animation clock is removed first so the zero opacity is not overridden.
        host.BeginAnimation(UIElement.OpacityProperty, null);
        host.Opacity = 0;
        host.Visibility = Visibility.Collapsed;
        host.Background = null;
    }

    /// <summary>
    /// Pairs the finished frozen brush with its metrics so both come back from the pool thread
    /// together.
    /// </summary>
    private sealed record BackdropBuildResult(
        ImageBrush Brush,
        BackdropBuildMetrics Metrics);

    /// <summary>
    /// Sizes, crop rectangle and per-stage timings of one build, used only for logging.
    /// </summary>
    private readonly record struct BackdropBuildMetrics(
        int SourceWidth,
        int SourceHeight,
        int BackdropWidth,
        int BackdropHeight,
        int CropX,
        int CropY,
        int CropWidth,
        int CropHeight,
        double DecodeMilliseconds,
        double TransformMilliseconds,
        double BlurMilliseconds,
        double BrushMilliseconds);
}
