/*
 * Streams a KCR window, or the display region around it, to browser clients as H.264 fragmented
 * MP4 over a WebSocket, behind Tailscale-login, Origin, pairing and challenge/ticket checks.
 * RunAsync resolves the target process and window, starts a minimal ASP.NET Core server, then
 * starts a ScreenRecorderLib recorder. The recorder writes into FragmentedMp4Stream, which calls
 * PublishPacket, which hands packets to the CastHub. Hub connection events pause or resume video
 * and start or stop per-process audio. The host waits for recorder completion, cancellation, a
 * debounced geometry or window change, target exit, or a catalog selection, then tears down in a
 * fixed order and returns an exit code.
 */
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using System.Text;
using System.Text.Json;
using KantaiCommsRoom.Windows.Recording;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Logging;
using ScreenRecorderLib;

namespace KantaiCommsRoom.Windows.RemoteAccess;

/// <summary>
/// KCR の表示ウィンドウを H.264 の fragmented MP4 として WebSocket 経由でモバイル端末へ配信するホストです。
/// </summary>
internal static class MobileCastHost
{
    /// <summary>キャプチャ対象の変化によりホストの再起動が必要なことを示す終了コードです。</summary>
    public const int CaptureGeometryChangedExitCode = 9;

    /// <summary>
    /// A changed capture state must stay equal for this long, measured from candidateSince, before
    /// WaitForCaptureGeometryChangeAsync ends and the host returns CaptureGeometryChangedExitCode.
    /// </summary>
    internal static TimeSpan CaptureGeometryDebounce => TimeSpan.FromSeconds(2);

    /// <summary>
    /// Returns 0 for help or a normal stop, and CaptureGeometryChangedExitCode for a geometry
    /// change, a catalog selection, or a capture window that vanished while KCR still runs. Each
    /// startup check has its own non-zero code: 6, 2, 5, 3 and 10, with 4 for a recorder failure.
    /// </summary>
    public static async Task<int> RunAsync(string[] args)
    {
        var options = MobileCastHostOptions.Parse(args);
        if (options.ShowHelp)
        {
            MobileCastHostOptions.PrintHelp();
            return 0;
        }

        if (options.PublicOrigin is {} publicOrigin &&
            (!Uri.TryCreate(publicOrigin, UriKind.Absolute, out var origin)
             || origin.Scheme is not ("http" or "https")
             || !string.IsNullOrEmpty(origin.Query)
             || !string.IsNullOrEmpty(origin.Fragment)))
        {
            Console.Error.WriteLine(
                "--public-origin は query/fragment を含まない http(s) origin を指定してください。"
            );
            return 6;
        }

        // FindTargetProcess returns null when the given pid is gone or no named process has a
        // window. The pattern also rejects a process whose main window handle is 0, and both cases
        // exit with code 2.
        var process = FindTargetProcess(options);
        if (process is not { MainWindowHandle: not 0 })
        {
            Console.Error.WriteLine("KCR のメインウィンドウが見つかりません。");
            return 2;
        }

        // The selection store lives under AuthDirectory and is keyed by process id. Its stored
        // value for this pid is passed to ResolvePresentationWindow together with the main window
        // handle.
        var (processId, captureSelection) = (checked((uint)process.Id),
            new MobileCaptureSelectionStore(options.AuthDirectory));
        var captureWindow = KcrWindowGeometry.ResolvePresentationWindow(
            processId,
            process.MainWindowHandle,
            captureSelection.Read(processId));
        // Saves a handle as uppercase hex without a prefix; handle 0x1A2B is stored as "1A2B". The
        // geometry watcher also calls this when it picks a replacement window.
        void SaveCaptureSelection(nint window) => captureSelection.TrySave(
            processId,
            window.ToInt64().ToString("X", CultureInfo.InvariantCulture));
        // The resolved window is saved before the minimized and bounds checks, so it stays
        // persisted even when startup then exits with code 5 or 3.
        SaveCaptureSelection(captureWindow);
        if (KcrWindowGeometry.IsMinimized(captureWindow))
        {
            Console.Error.WriteLine("KCR は最小化されています。通常表示へ戻してから再実行してください。");
            return 5;
        }
        if (!KcrWindowGeometry.TryGetCaptureBounds(captureWindow, out var bounds))
        {
            Console.Error.WriteLine("KCR のキャプチャ矩形を取得できません。");
            return 3;
        }

        DisplayCaptureTarget? displayCapture = null;
        if (options.IncludeOverlays)
        {
            // With overlays requested, capture uses a display region when one can be resolved for
            // these bounds. Otherwise it falls back to plain window capture and logs the reason.
            if (KcrWindowGeometry.TryGetDisplayCaptureTarget(captureWindow, bounds, out var displayTarget))
                displayCapture = displayTarget;
            else
                Console.WriteLine(
                    "capture fallback=window reason=target spans display bounds overlays=unavailable");
        }
        // Shrinks the capture bounds to fit MaxWidth×MaxHeight and never enlarges them; see Fit
        // for the even-size rounding.
        var outputSize = Fit(
            bounds.Width,
            bounds.Height,
            options.MaxWidth,
            options.MaxHeight);
        var pairingStore = new MobileDevicePairingStore(options.AuthDirectory);
        var authenticator = new MobileCastAuthenticator(pairingStore);
        Directory.CreateDirectory(options.ArtifactDirectory);
        var tracePath = Path.Combine(
            options.ArtifactDirectory,
            $"stream-contract-{DateTime.Now:yyyyMMdd-HHmmss}.jsonl");
        // Only display capture gives the pointer relay an initial geometry state; window capture
        // passes null.
        var initialCaptureState = displayCapture is not null
            ? new CaptureGeometryState(bounds)
            : null;
        // A pipe sender is attempted only when the main window is captured; another selected
        // window gets a null sink. The using declaration disposes it when RunAsync returns.
        using var remotePointerSink = captureWindow == process.MainWindowHandle
            ? RemotePointerPipeSender.TryCreate(options.InputPipeName)
            : null;
        // Input on the main window depends on the pipe, so a failed connection aborts with code 10
        // rather than running without input. A secondary window still gets a relay, with a null
        // sink.
        if (options.AllowInput && captureWindow == process.MainWindowHandle && remotePointerSink is null)
        {
            Console.Error.WriteLine("input disabled: KCR 本体の入力パイプへ接続できません。");
            return 10;
        }
        var pointerRelay = options.AllowInput
            ? new RemotePointerRelay(captureWindow, processId, initialCaptureState, remotePointerSink)
            : null;
        // Completed through the catalog's callback and raced in the main WhenAny.
        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside that
        // callback.
        var selectionRestart = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // The catalog receives a save callback and a restart trigger. When it invokes them, the
        // new selection is persisted and the main wait ends with restartRequired set.
        var windowCatalog = new RemoteWindowCatalog(
            processId,
            process.MainWindowHandle,
            captureWindow,
            selected => captureSelection.TrySave(processId, selected),
            () => selectionRestart.TrySetResult());
        // await using disposes the hub when RunAsync unwinds, after hub.StopAsync has already run
        // in the finally block.
        await using var hub = new CastHub(
            options.QueueCapacity,
            options.CacheBytes,
            pointerRelay,
            windowCatalog);
        // Encoded audio goes straight to the hub. Because using declarations unwind in reverse,
        // the packetizer is disposed before the hub.
        using var audioPacketizer = new OpusAudioPacketizer(hub.PublishAudio);
        // The local functions below capture these and they are assigned only once capture starts.
        // The null-conditional calls turn any earlier callback into a no-op.
        FileStream? packetDump = null;
        TaskCompletionSource? completion = null;
        // Called once per output chunk from FragmentedMp4Stream. When dumping is on, each chunk is
        // written and flushed before the hub sees it, so the dump file on disk is always current
        // up to the last packet.
        void PublishPacket(CastPacketKind kind, byte[] data, string codec)
        {
            packetDump?.Write(data);
            packetDump?.Flush();
            hub.Publish(kind, data, codec);
        }
        // A recorder failure faults completion, which ends the main wait and later chooses between
        // a restart and exit code 4.
        void OnRecordingFailed(object? _, RecordingFailedEventArgs eventArgs) =>
            completion?.TrySetException(new InvalidOperationException(eventArgs.Error));
        void OnRecordingComplete(object? _, RecordingCompleteEventArgs _1) => completion?.TrySetResult();

        try
        {
            // Logging providers are cleared so that only this method's console lines appear. The
            // server listens over plain HTTP on ListenAddress:Port.
            var builder = WebApplication.CreateSlimBuilder(args);
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls($"http://{options.ListenAddress}:{options.Port}");
            var app = builder.Build();
            // With this interval, ping frames are sent on /cast sockets even while no packets
            // flow.
            app.UseWebSockets(new WebSocketOptions
            {
                KeepAliveInterval = TimeSpan.FromSeconds(15),
            });
            // Registered before the endpoints, so every response, including 400/401/403 results,
            // carries these headers. connect-src allows ws: and wss: so the page can open /cast.
            app.Use(async (context, next) =>
            {
                context.Response.Headers.XContentTypeOptions = "nosniff";
                context.Response.Headers["Referrer-Policy"] = "no-referrer";
                context.Response.Headers["Content-Security-Policy"] =
                    "default-src 'self'; script-src 'self' 'unsafe-inline'; " +
                    "style-src 'self' 'unsafe-inline'; connect-src 'self' wss: ws:; " +
                    "media-src blob:; object-src 'none'; frame-ancestors 'none'; base-uri 'none'";
                await next();
            });
            // Serves the client page without any authorization check; only the API and socket
            // endpoints are gated.
            app.MapGet("/", async context =>
            {
                // 端末更新時も古いペアリング UI を残さないように強制的にキャッシュを抑制
                context.Response.Headers.CacheControl
                    = "no-store, no-cache, must-revalidate";
                context.Response.Headers.Pragma = "no-cache";
                context.Response.Headers.Expires = "0";
                context.Response.ContentType = "text/html; charset=utf-8";
                await context.Response.SendFileAsync(
                    Path.Combine(AppContext.BaseDirectory, "wwwroot", "index.html"),
                    context.RequestAborted);
            });
            // Unauthenticated; returns the hub snapshot as JSON.
            app.MapGet("/health", () => Results.Json(hub.GetSnapshot()));
            // Pairing records the Tailscale login taken from the header alongside the device. A
            // MobilePairingException becomes 401 with its message.
            app.MapPost("/pair", (HttpContext context, PairDeviceRequest request) =>
            {
                if (!TryAuthorizeBrowserRequest(
                        context,
                        options,
                        out var tailscaleLogin,
                        out var denied))
                    return denied;
                try
                {
                    var device = pairingStore.Register(
                        request.Secret,
                        request.DeviceId,
                        request.DisplayName,
                        tailscaleLogin,
                        request.PublicKeySpki);
                    return Results.Json(new { deviceId = device.DeviceId, device.DisplayName });
                }
                catch (MobilePairingException exception)
                {
                    return Results.Json(new { message = exception.Message }, statusCode: 401);
                }
            });
            // The challenge is bound to the device id and the same Tailscale login. An
            // authentication failure returns 401 with its message.
            app.MapPost("/auth/challenge", (HttpContext context, ChallengeRequest request) =>
            {
                if (!TryAuthorizeBrowserRequest(
                        context,
                        options,
                        out var tailscaleLogin,
                        out var denied))
                    return denied;
                try
                {
                    return Results.Json(authenticator.CreateChallenge(
                        request.DeviceId,
                        tailscaleLogin));
                }
                catch (MobileAuthenticationException exception)
                {
                    return Results.Json(new { message = exception.Message }, statusCode: 401);
                }
            });
            // The returned ticket is what /cast later consumes through TryConsumeTicket together
            // with the caller's login.
            app.MapPost("/auth/verify", (HttpContext context, VerifyRequest request) =>
            {
                if (!TryAuthorizeBrowserRequest(
                        context,
                        options,
                        out var tailscaleLogin,
                        out var denied))
                    return denied;
                try
                {
                    return Results.Json(new
                    {
                        ticket = authenticator.Verify(
                            request.DeviceId,
                            request.ChallengeId,
                            request.Signature),
                    });
                }
                catch (MobileAuthenticationException exception)
                {
                    return Results.Json(new { message = exception.Message }, statusCode: 401);
                }
            });
            // Checks run in order: not a WebSocket gives 400. Then the browser checks, the
            // "kcr-cast" subprotocol, a ticket query value, and ticket consumption for the same
            // login must all pass. Any of those failing yields 401; the 403 result from an Origin
            // mismatch is discarded here.
            app.Map("/cast", async context =>
            {
                if (!context.WebSockets.IsWebSocketRequest)
                {
                    context.Response.StatusCode = StatusCodes.Status400BadRequest;
                    return;
                }

                if (!TryAuthorizeBrowserRequest(
                        context,
                        options,
                        out var tailscaleLogin,
                        out var denied) ||
                    !context.WebSockets.WebSocketRequestedProtocols.Contains(
                        "kcr-cast", StringComparer.Ordinal) ||
                    !context.Request.Query.TryGetValue("ticket", out var ticket) ||
                    !authenticator.TryConsumeTicket(
                        ticket.ToString(), tailscaleLogin, out var deviceId))
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }

                // Accepting with the same subprotocol echoes it back, which browsers require when
                // they requested one.
                using var socket = await context.WebSockets.AcceptWebSocketAsync("kcr-cast");
                // Cancelled either by the request aborting or by the finally below; it stops both
                // the hub attachment and the device monitor.
                using var authorized = CancellationTokenSource.CreateLinkedTokenSource(
                    context.RequestAborted);
                // Runs beside the attachment and aborts the socket soon after the device is
                // removed from the pairing store.
                var authorizationMonitor = MonitorDeviceAuthorizationAsync(
                    pairingStore,
                    deviceId,
                    socket,
                    authorized.Token);
                try
                {
                    await hub.AttachAsync(socket, authorized.Token);
                }
                finally
                {
                    // Must cancel before awaiting, because the monitor only ends on cancellation
                    // or device removal; awaiting first would hang the request.
                    authorized.Cancel();
                    try
                    {
                        await authorizationMonitor;
                    }
                    catch (OperationCanceledException)
                    {
                        // Normal attachment shutdown.
                    }
                }
            });
            // The server starts before the recorder, so clients can pair and authenticate during
            // StartupDelay.
            await app.StartAsync();
            uint? audioProcessId = null;
            if (options.AudioEnabled)
            {
                // The audio source is a direct child of KCR named msedgewebview2.exe. If none is
                // found, audio stays off and video continues.
                audioProcessId = KcrProcessTree.FindDirectChild(
                    checked((uint)process.Id),
                    "msedgewebview2.exe");
                if (audioProcessId is null)
                {
                    Console.Error.WriteLine(
                        "audio disabled: KCR の WebView2 browser process が見つかりません。");
                }
                else
                {
                    hub.SetAudioAvailable(true);
                    Console.WriteLine(
                        $"audio target pid={audioProcessId.Value} process=msedgewebview2 " +
                        "(取り込みは視聴開始時)");
                }
            }

            var browserHost = IPAddress.IsLoopback(IPAddress.Parse(options.ListenAddress))
                ? "127.0.0.1"
                : options.ListenAddress;
            var browserOrigin = options.PublicOrigin?.TrimEnd('/')
                ?? $"http://{browserHost}:{options.Port}";
            Console.WriteLine(
                $"target pid={process.Id} hwnd=0x{captureWindow.ToInt64():X} " +
                $"bounds={bounds.Width}x{bounds.Height}");
            Console.WriteLine(
                $"output={outputSize.Width}x{outputSize.Height} bitrate={options.Bitrate} fps={options.Framerate}");
            Console.WriteLine(displayCapture is { } captureTarget
                ? $"capture=composited display={captureTarget.DeviceName} " +
                  $"rect={captureTarget.Left},{captureTarget.Top}," +
                  $"{captureTarget.Width}x{captureTarget.Height} overlays=enabled"
                : "capture=window overlays=disabled");
            Console.WriteLine(pointerRelay is null
                ? "input=disabled"
                : "input=enabled (target window only)");
            Console.WriteLine(
                !audioProcessId.HasValue
                    ? "audio=disabled"
                    : "audio=enabled (target process tree Opus 256kbps)");
            Console.WriteLine($"open: {browserOrigin}/");
            Console.WriteLine($"stream trace: {tracePath}");
            if (options.StartupDelay > TimeSpan.Zero)
            {
                Console.WriteLine($"capture starts in {options.StartupDelay.TotalSeconds:F0}s");
                // Capture is delayed, while the HTTP endpoints are already serving.
                await Task.Delay(options.StartupDelay);
            }
            var dumpPath = Path.Combine(
                options.ArtifactDirectory,
                $"packet-dump-{DateTime.Now:yyyyMMdd-HHmmss}.mp4");
            // The dump is created only with DumpMp4. FileShare.Read lets other readers open it
            // while it is being written.
            packetDump = options.DumpMp4 ? new FileStream(dumpPath, FileMode.Create, FileAccess.Write, FileShare.Read) : null;
            if (packetDump is not null)
                Console.WriteLine($"packet dump: {dumpPath}");
            // Receives the recorder's MP4 output and forwards it through PublishPacket. It writes
            // the trace to tracePath only when TraceStream is set.
            using var stream = new FragmentedMp4Stream(
                options.StreamBufferBytes,
                options.TraceStream ? tracePath : null,
                PublishPacket);
            var recordingSource = BuildRecordingSource(captureWindow, displayCapture);

            // Recorder audio is disabled; audio is captured separately per process and sent
            // through the Opus packetizer.
            using var recorder = Recorder.CreateRecorder(
                BuildRecorderOptions(recordingSource, outputSize, options));
            // Created and subscribed before Record, so a failure or completion raised right away
            // still lands in this task.
            completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            recorder.OnRecordingFailed += OnRecordingFailed;
            recorder.OnRecordingComplete += OnRecordingComplete;
            recorder.OnStatusChanged += (_, eventArgs) =>
                Console.WriteLine($"recorder status={eventArgs.Status}");

            // 音声の取り込みは視聴者が接続している間だけ行う。
            ProcessLoopbackWavRecorder? audioRecorder = null;
            // Serializes starts and stops so that rapid connect/disconnect flips apply in order
            // and never leave two loopback recorders running.
            using var audioGate = new SemaphoreSlim(1, 1);
            var audioShutdown = false;
            // On connect it returns early when shut down, when there is no audio target, or when a
            // recorder is already running. A failed start disposes the new recorder and leaves
            // audio off until the next connect. On disconnect it detaches the recorder, stops it,
            // logs any stop error and still disposes it.
            async Task SynchronizeAudioAsync(bool connected)
            {
                await audioGate.WaitAsync().ConfigureAwait(false);
                try
                {
                    if (connected)
                    {
                        if (audioShutdown || audioProcessId is null || audioRecorder is not null)
                            return;
                        var startingRecorder = new ProcessLoopbackWavRecorder(
                            audioProcessId.Value,
                            audioPacketizer.Push);
                        try
                        {
                            await startingRecorder.StartAsync().ConfigureAwait(false);
                            audioRecorder = startingRecorder;
                            Console.WriteLine($"audio capture started: pid={audioProcessId.Value}");
                        }
                        catch (Exception exception)
                        {
                            startingRecorder.Dispose();
                            Console.Error.WriteLine(
                                "audio capture failed: " + exception.Message);
                        }
                        return;
                    }

                    // The field is cleared before the await, so it is null even when StopAsync
                    // throws.
                    var stoppingRecorder = audioRecorder;
                    audioRecorder = null;
                    if (stoppingRecorder is null)
                        return;
                    try
                    {
                        await stoppingRecorder.StopAsync().ConfigureAwait(false);
                    }
                    catch (Exception exception)
                    {
                        Console.Error.WriteLine(
                            "audio stop failed: " + exception.Message);
                    }
                    stoppingRecorder.Dispose();
                    Console.WriteLine("audio capture stopped: no client");
                }
                finally
                {
                    audioGate.Release();
                }
            }
            // Fire-and-forget from the event handler. The continuation runs only on fault and logs
            // the base exception, so failures are reported instead of lost.
            void RequestAudioSynchronization(bool connected) =>
                _ = SynchronizeAudioAsync(connected).ContinueWith(
                    task => Console.Error.WriteLine(
                        "audio capture state change failed: " +
                        task.Exception?.GetBaseException().Message),
                    TaskContinuationOptions.OnlyOnFaulted);

            using var cancellation = new CancellationTokenSource();
            // Setting Cancel keeps the process alive, so the Ctrl+C only cancels the token and the
            // finally blocks below still run.
            void OnCancelKeyPress(object? _, ConsoleCancelEventArgs eventArgs)
            {
                eventArgs.Cancel = true;
                cancellation.Cancel();
            }
            Console.CancelKeyPress += OnCancelKeyPress;

            // Audio synchronization is queued first and video is resumed or paused next. An
            // InvalidOperationException from the recorder is logged and otherwise ignored.
            void ApplyClientConnection(bool connected)
            {
                RequestAudioSynchronization(connected);
                try
                {
                    if (connected)
                    {
                        recorder.Resume();
                        Console.WriteLine("capture resumed: client connected");
                    }
                    else
                    {
                        recorder.Pause();
                        Console.WriteLine("capture paused: no client");
                    }
                }
                catch (InvalidOperationException exception)
                {
                    // The recorder can reject state changes while it is stopping.
                    Console.Error.WriteLine("capture state change ignored: " + exception.Message);
                }
            }
            // Subscribed before Record so that connection changes during startup are applied. If
            // nobody is connected once recording starts, capture is paused at once.
            hub.ClientConnectionChanged += ApplyClientConnection;
            recorder.Record(stream);
            if (!hub.GetSnapshot().ClientConnected)
                ApplyClientConnection(false);
            // These background tasks share the cancellation token, which the finally block cancels
            // before awaiting them.
            var metricsTask = ReportMetricsAsync(process, stream, hub, cancellation.Token);
            var targetExitTask = process.WaitForExitAsync(cancellation.Token);
            var geometryTask = WaitForCaptureGeometryChangeAsync(
                processId,
                captureWindow,
                bounds,
                displayCapture,
                options.IncludeOverlays,
                SaveCaptureSelection,
                cancellation.Token);
            var restartRequired = false;

            try
            {
                // A positive Duration limits the run. Cancelling the token completes the Delay
                // task as cancelled, and WhenAny returns it without throwing.
                if (options.Duration > TimeSpan.Zero)
                    cancellation.CancelAfter(options.Duration);
                var stopped = await Task.WhenAny(
                    completion.Task,
                    Task.Delay(Timeout.InfiniteTimeSpan, cancellation.Token),
                    geometryTask,
                    targetExitTask,
                    selectionRestart.Task);
                // A restart happens only when the geometry task finished successfully (on shutdown
                // it ends cancelled instead) or when the catalog completed selectionRestart.
                restartRequired =
                    stopped == geometryTask && geometryTask.IsCompletedSuccessfully ||
                    stopped == selectionRestart.Task && selectionRestart.Task.IsCompletedSuccessfully;
                if (restartRequired)
                    Console.WriteLine("capture geometry changed; restarting host");
                if (stopped == targetExitTask && targetExitTask.IsCompletedSuccessfully)
                    Console.WriteLine("KCR parent exited; stopping mobile cast host");
            }
            catch (OperationCanceledException)
            {
                // Normal Ctrl+C/timeout shutdown.
            }
            finally
            {
                // Unsubscribing first keeps Stop from triggering pause calls. The recorder then
                // gets up to 10 seconds to signal completion before audio is shut down.
                hub.ClientConnectionChanged -= ApplyClientConnection;
                recorder.Stop();
                await Task.WhenAny(completion.Task, Task.Delay(TimeSpan.FromSeconds(10)));
                // The recorder has finished; make this the final AudioGate transition
                // so no already-queued producer start can block host shutdown.
                audioShutdown = true;
                await SynchronizeAudioAsync(false);
                // Stops the metrics, geometry and exit-wait loops. Each is awaited with its
                // cancellation swallowed; a task that already completed simply returns.
                cancellation.Cancel();
                try { await metricsTask; } catch (OperationCanceledException) { }
                try { await geometryTask; } catch (OperationCanceledException) { }
                try { await targetExitTask; } catch (OperationCanceledException) { }
                // The hub is stopped before the web server so that attached sockets end first.
                await hub.StopAsync();
                await app.StopAsync();
            }

            // After a recorder failure: if KCR is still running but the capture window no longer
            // qualifies, the host restarts to choose a new one. Otherwise the base error is
            // printed and the code is 4.
            if (completion.Task.IsFaulted)
            {
                if (!process.HasExited && !KcrWindowGeometry.IsPresentationWindow(captureWindow, processId))
                {
                    // The target window closed while KCR is still running; restart
                    // the host so that a new target is selected.
                    Console.WriteLine("capture target closed; restarting host");
                    return CaptureGeometryChangedExitCode;
                }

                Console.Error.WriteLine(completion.Task.Exception?.GetBaseException().Message);
                return 4;
            }
            if (restartRequired)
                return CaptureGeometryChangedExitCode;
            // Prints final stream counters and the hub's overflow count for a normal stop.
            var snapshot = hub.GetSnapshot();
            Console.WriteLine(
                $"complete writes={stream.WriteCount} boxes={stream.BoxCount} " +
                $"fragments={stream.FragmentCount} bytes={stream.TotalWriteBytes} queueOverflows={snapshot.QueueOverflows}");
            if (audioRecorder is not null)
            {
                var audioStats = audioRecorder.Stats;
                Console.WriteLine(
                    $"audio complete pcmBytes={audioStats.DataBytes} encodedBytes={snapshot.AudioBytes} peak={audioStats.PeakSample} " +
                    $"nonZeroSamples={audioStats.NonZeroSamples} packets={snapshot.AudioPackets} dropped={snapshot.AudioDroppedPackets}");
            }
            return 0;
        }
        finally
        {
            // Disposed in the outer finally, because the dump is opened inside the try and must be
            // closed on every exit path, including exceptions.
            packetDump?.Dispose();
        }
    }

    /// <summary>
    /// Tailscale が付与した利用者ログインと、公開 origin に一致する Origin ヘッダーを
    /// ブラウザからの要求に求めます。
    /// </summary>
    private static bool TryAuthorizeBrowserRequest(
        HttpContext context,
        MobileCastHostOptions options,
        out string tailscaleLogin,
        out IResult error)
    {
        // A missing header and a whitespace-only value both count as blank after trimming and
        // produce 401.
        tailscaleLogin = context.Request.Headers["Tailscale-User-Login"]
                             .ToString().Trim();
        if (string.IsNullOrWhiteSpace(tailscaleLogin))
        {
            error = Results.Json(
                new { message = "Tailscale経由の利用者を確認できません。" },
                statusCode: StatusCodes.Status401Unauthorized);
            return false;
        }

        var origin = context.Request.Headers.Origin.ToString().TrimEnd('/');
        var expected = options.PublicOrigin?.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(expected) ||
            !string.Equals(origin, expected, StringComparison.OrdinalIgnoreCase))
        {
            // 公開 origin 以外のページからの要求は許可しない。
            error = Results.Json(
                new { message = "接続元を確認できません。" },
                statusCode: StatusCodes.Status403Forbidden);
            return false;
        }

        // The out parameter must be assigned on success; callers ignore it when true is returned.
        error = Results.Empty;
        return true;
    }

    private static async Task MonitorDeviceAuthorizationAsync(
        MobileDevicePairingStore store,
        string deviceId,
        WebSocket socket,
        CancellationToken cancellationToken)
    {
        // Polls the pairing store once per second. Cancellation makes Task.Delay throw
        // OperationCanceledException, which the /cast handler catches.
        while (!cancellationToken.IsCancellationRequested)
        {
            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
            if (store.Find(deviceId) is not null)
                continue;
            // Abort errors are swallowed because the socket may already be closed; the monitor
            // ends once the device is gone.
            try { socket.Abort(); } catch { }
            return;
        }
    }

    private static RecorderOptions BuildRecorderOptions(
        RecordingSourceBase recordingSource,
        OutputSize outputSize,
        MobileCastHostOptions options) =>
        new()
        {
            SourceOptions = new SourceOptions { RecordingSources = [recordingSource] },
            OutputOptions = new OutputOptions
            {
                RecorderMode = RecorderMode.Video,
                OutputFrameSize = new ScreenSize(outputSize.Width, outputSize.Height),
            },
            AudioOptions = new AudioOptions
            {
                IsAudioEnabled = false,
                IsInputDeviceEnabled = false,
                IsOutputDeviceEnabled = false,
            },
            MouseOptions = new MouseOptions { IsMousePointerEnabled = true },
            VideoEncoderOptions = new VideoEncoderOptions
            {
                Encoder = new H264VideoEncoder
                {
                    BitrateMode = H264BitrateControlMode.CBR,
                    EncoderProfile = H264Profile.Main,
                },
                Bitrate = options.Bitrate,
                Framerate = options.Framerate,
                IsFragmentedMp4Enabled = true,
                IsHardwareEncodingEnabled = true,
                IsLowLatencyEnabled = true,
                IsMp4FastStartEnabled = true,
                IsFixedFramerate = true,
            },
        };

    /// <summary>
    /// Display capture crops the named display to the target rectangle; otherwise the window handle
    /// is recorded directly. The cursor is captured and no border is drawn in both cases.
    /// </summary>
    private static RecordingSourceBase BuildRecordingSource(
        nint hwnd,
        DisplayCaptureTarget? displayCapture) =>
        displayCapture is { } target
            ? new DisplayRecordingSource(target.DeviceName)
            {
                SourceRect = new ScreenRect(
                    target.Left,
                    target.Top,
                    target.Width,
                    target.Height),
                IsCursorCaptureEnabled = true,
                IsBorderRequired = false,
            }
            : new WindowRecordingSource(hwnd)
            {
                IsCursorCaptureEnabled = true,
                IsBorderRequired = false,
            };

    private static async Task WaitForCaptureGeometryChangeAsync(
        uint processId,
        nint captureWindow,
        WindowBounds initialBounds,
        DisplayCaptureTarget? initialDisplay,
        bool includeOverlays,
        Action<nint> captureChanged,
        CancellationToken cancellationToken)
    {
        // The current state is compared with initialState using record equality. candidate and
        // candidateSince hold a pending change until it has lasted long enough.
        var initialState = new CaptureTargetState(initialBounds, initialDisplay);
        var candidate = initialState;
        var candidateWindow = captureWindow;
        var candidateSince = Stopwatch.GetTimestamp();

        while (true)
        {
            // Polls every 100 ms. Cancellation throws from Task.Delay, so the task ends cancelled
            // and RunAsync does not count it as a restart.
            await Task.Delay(TimeSpan.FromMilliseconds(100), cancellationToken);
            // When the capture window no longer qualifies, a foreground replacement is saved if
            // one exists and the task completes, which RunAsync treats as a restart.
            if (!KcrWindowGeometry.IsPresentationWindow(captureWindow, processId))
            {
                if (KcrWindowGeometry.TryGetForegroundPresentationWindow(
                        processId,
                        out var replacement))
                {
                    captureChanged(replacement);
                }
                return;
            }
            var selected = KcrWindowGeometry.TryGetForegroundPresentationWindow(
                processId,
                out var foregroundWindow)
                ? foregroundWindow
                : captureWindow;
            // A different foreground window must remain the same candidate for 500 ms before it is
            // saved and triggers a restart. A new candidate restarts that timer.
            if (selected != captureWindow)
            {
                if (selected != candidateWindow)
                {
                    candidateWindow = selected;
                    candidateSince = Stopwatch.GetTimestamp();
                    continue;
                }
                if (Stopwatch.GetElapsedTime(candidateSince) >= TimeSpan.FromMilliseconds(500))
                {
                    captureChanged(selected);
                    return;
                }
                continue;
            }
            // Once the foreground is the capture window again, any pending window candidate is
            // dropped. A minimized window or missing bounds skips the tick without touching the
            // geometry candidate.
            candidateWindow = captureWindow;
            if (KcrWindowGeometry.IsMinimized(captureWindow) ||
                !KcrWindowGeometry.TryGetCaptureBounds(captureWindow, out var bounds))
            {
                continue;
            }

            DisplayCaptureTarget? display = null;
            if (includeOverlays &&
                KcrWindowGeometry.TryGetDisplayCaptureTarget(
                    captureWindow,
                    bounds,
                    out var displayTarget))
            {
                display = displayTarget;
            }
            var current = new CaptureTargetState(bounds, display);
            // Returning to the initial state cancels any pending change. For example, a resize at
            // t=0 that is undone at t=1 s never restarts.
            if (current == initialState)
            {
                candidate = current;
                candidateSince = Stopwatch.GetTimestamp();
                continue;
            }
            if (current != candidate)
            {
                // A change must persist before we restart.
                candidate = current;
                candidateSince = Stopwatch.GetTimestamp();
                continue;
            }
            // A new state seen unchanged for 2 s ends the loop. With 100 ms polling, a resize held
            // steady restarts roughly 2 to 2.1 s after it is first seen.
            if (Stopwatch.GetElapsedTime(candidateSince) >= CaptureGeometryDebounce)
                break;
        }
    }

    private static async Task ReportMetricsAsync(
        Process target,
        FragmentedMp4Stream stream,
        CastHub hub,
        CancellationToken cancellationToken)
    {
        // Every 5 seconds, CPU use is the processor-time delta divided by wall time and core
        // count. For example, 2,000 ms of CPU over 5,000 ms on 4 cores gives 10%. The loop ends
        // only when cancellation makes Task.Delay throw.
        using var current = Process.GetCurrentProcess();
        var previousCpu = current.TotalProcessorTime;
        var previousTicks = Stopwatch.GetTimestamp();
        while (true)
        {
            await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
            current.Refresh();
            target.Refresh();
            var now = Stopwatch.GetTimestamp();
            var cpu = current.TotalProcessorTime;
            var elapsed = Stopwatch.GetElapsedTime(previousTicks, now);
            var cpuPercent = (cpu - previousCpu).TotalMilliseconds / elapsed.TotalMilliseconds
                * 100 / Environment.ProcessorCount;
            var snapshot = hub.GetSnapshot();
            Console.WriteLine(
                $"metrics cpu={cpuPercent:F1}% workingMiB={current.WorkingSet64 / 1048576.0:F1} " +
                $"writes={stream.WriteCount} fragments={stream.FragmentCount} " +
                $"bufferedMiB={stream.BufferedBytes / 1048576.0:F1} client={snapshot.ClientConnected} " +
                $"sentMiB={snapshot.SentBytes / 1048576.0:F1} overflows={snapshot.QueueOverflows}");
            previousCpu = cpu;
            previousTicks = now;
        }
    }

    private static Process? FindTargetProcess(MobileCastHostOptions options)
    {
        // An explicit pid wins; GetProcessById throws ArgumentException when no such process runs,
        // which becomes null.
        if (options.ProcessId is { } processId)
        {
            try { return Process.GetProcessById(processId); }
            catch (ArgumentException) { return null; }
        }

        // Among processes with this name that have a main window, the one that started most
        // recently is chosen.
        return Process.GetProcessesByName(options.ProcessName)
            .Where(candidate => candidate.MainWindowHandle != 0)
            .OrderByDescending(candidate => candidate.StartTime)
            .FirstOrDefault();
    }

    private static OutputSize Fit(int width, int height, int maxWidth, int maxHeight)
    {
        // The scale is capped at 1 so output is never larger than the source. Clearing the low bit
        // rounds each side down to an even value, and Max keeps it at least 2. For example,
        // 1001×601 with larger limits gives 1000×600; 1920×1080 into 1280×720 gives scale 0.667
        // and 1280×720.
        var scale = Math.Min(1d, Math.Min(maxWidth / (double)width, maxHeight / (double)height));
        // H.264 requires even dimensions.
        return new OutputSize(
            Math.Max(2, (int)Math.Floor(width * scale) & ~1),
            Math.Max(2, (int)Math.Floor(height * scale) & ~1));
    }

    private readonly record struct OutputSize(int Width, int Height);

    /// <summary>
    /// Its value equality over bounds and display target is what the geometry watcher uses to
    /// detect and debounce changes.
    /// </summary>
    private readonly record struct CaptureTargetState(
        WindowBounds Bounds,
        DisplayCaptureTarget? Display);
}
