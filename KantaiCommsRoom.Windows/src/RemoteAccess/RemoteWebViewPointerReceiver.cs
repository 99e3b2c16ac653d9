/*
 * Serves a uniquely named input pipe from a listen loop that the constructor starts and that never
 * ends, taking one connection at a time. Each line read is deserialized and run on the WebView's
 * dispatcher, and the read waits until that dispatch finishes, so events reach the page in order
 * on the UI thread. DispatchAsync and ReleaseIfPressedAsync share _pressed, and both run only on
 * the dispatcher. When a host disconnects, a release is sent for any held press. Any failure is
 * logged, and the pipe is recreated after a one-second pause.
 */
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Windows;
using Microsoft.Web.WebView2.Wpf;
using Serilog;

namespace KantaiCommsRoom.Windows.RemoteAccess;

/// <summary>
/// KCR's end of the cast host's input pipe. Each pointer event, a physical screen point, is mapped
/// onto the game WebView and dispatched as a DevTools mouse event; points outside the WebView are
/// rejected, except a release, which is clamped to its edge so a press never stays held.
/// </summary>
internal sealed class RemoteWebViewPointerReceiver
{
    private readonly WebView2 _webView;
    /// <summary>
    /// True between a forwarded Down and the next Up; it decides whether an Up outside the WebView
    /// is still delivered.
    /// </summary>
    private bool _pressed;

    public RemoteWebViewPointerReceiver(WebView2 webView)
    {
        _webView = webView;
        // The process id and a fresh GUID (in "N" form, without dashes) make the name unique per
        // receiver; the host learns it through PipeName.
        PipeName = $"KantaiCommsRoom.RemotePointer.{Environment.ProcessId}.{Guid.NewGuid():N}";
        // Fire-and-forget: the loop catches failures inside each attempt, so the discarded task is
        // not awaited anywhere.
        _ = ListenAsync();
    }

    public string PipeName { get; }

    private async Task ListenAsync()
    {
        while (true)
        {
            try
            {
                // One server instance only, so a single host can connect; await using disposes the
                // pipe at the end of each attempt, and the next iteration creates a new one.
                await using var pipe = new NamedPipeServerStream(
                    PipeName,
                    PipeDirection.In,
                    1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync().ConfigureAwait(false);
                using var reader = new StreamReader(pipe);
                // ReadLineAsync returns null once the host closes its end, which ends this
                // connection's loop.
                while (await reader.ReadLineAsync().ConfigureAwait(false) is { } line)
                {
                    // A malformed line throws here into the catch below, which abandons this
                    // connection.
                    var message = JsonSerializer.Deserialize<RemotePointerPipeMessage>(line);
                    if (message is not null)
                    {
                        // InvokeAsync yields a DispatcherOperation whose result is the dispatch
                        // Task; Unwrap waits for that inner task, so the next line is read only
                        // after the DevTools call completes.
                        await _webView.Dispatcher.InvokeAsync(() => DispatchAsync(message)).Task.Unwrap().ConfigureAwait(false);
                    }
                }
                // The host went away; the pipe is offered again for its next run.
                await _webView.Dispatcher.InvokeAsync(ReleaseIfPressedAsync).Task.Unwrap().ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                Log.Debug(exception, "遠隔入力パイプの受信に失敗(再待機)");
                // Stops a tight retry loop when pipe creation or connection keeps failing.
                await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
            }
        }
    }

    private async Task DispatchAsync(RemotePointerPipeMessage message)
    {
        // PointToScreen throws when the WebView has no PresentationSource, and without
        // CoreWebView2 nothing could receive the event.
        if (_webView.CoreWebView2 is null || PresentationSource.FromVisual(_webView) is null)
        {
            return;
        }
        // PointToScreen returns physical screen pixels, the same space as the message coordinates.
        var topLeft = _webView.PointToScreen(new Point(0, 0));
        var bottomRight = _webView.PointToScreen(new Point(_webView.ActualWidth, _webView.ActualHeight));
        var bounds = new RemoteWebViewScreenBounds(topLeft.X, topLeft.Y, bottomRight.X, bottomRight.Y);
        // Half-open test: a point exactly on the right or bottom edge counts as outside.
        var inside = message.ScreenX >= bounds.Left && message.ScreenX < bounds.Right &&
                     message.ScreenY >= bounds.Top && message.ScreenY < bounds.Bottom;
        // A WebView with zero or negative size drops every event, and outside points are dropped
        // unless they are an Up ending a held press.
        if (bounds.Right <= bounds.Left || bounds.Bottom <= bounds.Top ||
            (!inside && !(message.Kind == RemotePointerInputKind.Up && _pressed)))
        {
            return;
        }
        // Screen pixels to the WebView's DIPs, then to CSS pixels at the page zoom.
        var x = Math.Clamp((message.ScreenX - bounds.Left) / (bounds.Right - bounds.Left), 0, 1) * _webView.ActualWidth / _webView.ZoomFactor;
        // Example: bounds from 100 to 900 (800 px) with ActualWidth 400 and ZoomFactor 1.25 map
        // ScreenX 500 to 0.5 × 400 / 1.25 = 160; an Up at ScreenX 950 clamps to 1 and becomes 320.
        var y = Math.Clamp((message.ScreenY - bounds.Top) / (bounds.Bottom - bounds.Top), 0, 1) * _webView.ActualHeight / _webView.ZoomFactor;
        var type = message.Kind switch
        {
            RemotePointerInputKind.Down => "mousePressed",
            RemotePointerInputKind.Up => "mouseReleased",
            RemotePointerInputKind.Wheel => "mouseWheel",
            _ => "mouseMoved",
        };
        // Updated before the event is built, so moves after a Down report buttons = 1 and the Up
        // itself reports 0.
        _pressed = message.Kind switch
        {
            RemotePointerInputKind.Down => true,
            RemotePointerInputKind.Up => false,
            _ => _pressed,
        };
        // Press and release carry clickCount 1 and button "left"; moves and wheels report "left"
        // only while held. The wheel delta goes into deltaY with its sign unchanged.
        var pressEvent = message.Kind is RemotePointerInputKind.Down or RemotePointerInputKind.Up;
        await SendMouseEventAsync(new
        {
            type,
            x,
            y,
            button = pressEvent || _pressed ? "left" : "none",
            buttons = _pressed ? 1 : 0,
            clickCount = pressEvent ? 1 : 0,
            deltaX = 0,
            deltaY = message.Kind == RemotePointerInputKind.Wheel ? message.WheelDelta : 0,
        });
    }

    /// <summary>
    /// Runs when the host disconnects, so the page is not left believing the left button is down.
    /// </summary>
    private async Task ReleaseIfPressedAsync()
    {
        if (!_pressed || _webView.CoreWebView2 is null)
        {
            return;
        }
        _pressed = false;
        // Sent at the page origin, since no pointer position is known once the host has gone.
        await SendMouseEventAsync(new { type = "mouseReleased", x = 0, y = 0, button = "left", buttons = 0, clickCount = 1 });
    }

    /// <summary>
    /// The anonymous object serializes with its property names as written, which already match the
    /// DevTools parameter names. Errors are logged and swallowed, so one failed event does not
    /// break the listen loop.
    /// </summary>
    private async Task SendMouseEventAsync(object parameters)
    {
        try
        {
            // Callers have already checked that CoreWebView2 is not null before reaching this
            // call.
            await _webView.CoreWebView2.CallDevToolsProtocolMethodAsync(
                "Input.dispatchMouseEvent",
                JsonSerializer.Serialize(parameters));
        }
        catch (Exception exception)
        {
            Log.Debug(exception, "遠隔入力の送出に失敗");
        }
    }
}
