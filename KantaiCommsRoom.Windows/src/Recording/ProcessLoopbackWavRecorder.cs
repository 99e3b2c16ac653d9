/*
 * Captures the audio that one process and its child processes render, through WASAPI process
 * loopback, as 16-bit stereo 44.1 kHz PCM, and writes it to a WAV file and/or passes each chunk to
 * a callback. StartAsync launches a dedicated background thread that activates the audio client,
 * writes the WAV header, starts the stream and then completes startedCompletion. The thread then
 * waits on an auto-reset event and drains packets until the shared cancellation source fires.
 * StopAsync, Dispose and start-failure cleanup all cancel that source, set the event and wait on
 * stoppedCompletion. The thread completes it after stopping the stream, draining what is left,
 * patching the header sizes and releasing the COM objects.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace KantaiCommsRoom.Windows.Recording;

/// <summary>指定プロセスの音声出力だけを取得する Process Loopback recorder。</summary>
internal sealed class ProcessLoopbackWavRecorder : IDisposable
{
    /// <summary>
    /// StartAsync refuses to run below this build unless skipOsSupportCheck is set.
    /// </summary>
    public const int RequiredWindowsBuild = 20348;
    /// <summary>
    /// Default limit for start, stop, dispose and activation waits when a public constructor is
    /// used.
    /// </summary>
    internal static readonly TimeSpan OperationTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Passed to ActivateAudioInterfaceAsync in place of a device id to request process loopback
    /// activation.
    /// </summary>
    private const string VirtualAudioDeviceProcessLoopback = "VAD\\Process_Loopback";
    /// <summary>
    /// Both interface IDs are copied to locals before use because the native calls take them by
    /// ref.
    /// </summary>
    private static readonly Guid IAudioClientId = new("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2");
    private static readonly Guid IAudioCaptureClientId = new("C8ADBD64-E71E-48a0-A4DE-185C395CD317");
    /// <summary>
    /// Bounds each event wait so the loop rechecks cancellation at least once a second, even when
    /// no buffers arrive.
    /// </summary>
    private const int SampleReadyWaitTimeoutMs = 1000;
    /// <summary>
    /// PROPVARIANT type tag for a blob, which wraps the activation parameters.
    /// </summary>
    private const int VtBlob = 65;
    internal static readonly string CaptureSessionDisplayName = "艦隊通信部室 音声取り込み";
    /// <summary>
    /// EventCallback makes the engine signal sampleReadyEvent, and AutoConvertPcm lets the stream
    /// deliver captureFormat.
    /// </summary>
    internal const AudioClientStreamFlags CaptureStreamFlags =
        AudioClientStreamFlags.Loopback |
        AudioClientStreamFlags.EventCallback |
        AudioClientStreamFlags.AutoConvertPcm;
    private readonly uint processId;
    private readonly string? outputPath;
    /// <summary>
    /// Audio chunks are fresh arrays, but silence chunks are slices of one zero array that is
    /// reused within a single WriteSilence call.
    /// </summary>
    private readonly Action<ReadOnlyMemory<byte>>? packetSink;
    private readonly TimeSpan operationTimeout;
    private readonly bool skipOsSupportCheck;
    /// <summary>
    /// Runs on the capture thread before activation and receives the cancellation token.
    /// </summary>
    private readonly Action<CancellationToken>? beforeInitializeForTest;
    /// <summary>
    /// Stop signal shared between callers and the capture thread; it is never reset once cancelled.
    /// </summary>
    private readonly CancellationTokenSource cancellation = new();
    /// <summary>
    /// Completed by the capture thread once streaming begins, or faulted with the start error.
    /// Asynchronous continuations keep awaiting code off the capture thread.
    /// </summary>
    private readonly TaskCompletionSource startedCompletion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Completed after the capture thread has released everything. It is faulted with the first
    /// error from the run, the stop or the finalization.
    /// </summary>
    private readonly TaskCompletionSource stoppedCompletion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Used both for IAudioClient.Initialize and for the WAV header; its nBlockAlign of 4 converts
    /// frames to bytes.
    /// </summary>
    private readonly WaveFormatEx captureFormat = WaveFormatEx.PcmStereo44100();
    private IAudioClient? audioClient;
    private IAudioCaptureClient? captureClient;
    private EventWaitHandle? sampleReadyEvent;
    private FileStream? outputStream;
    private Thread? captureThread;
    /// <summary>
    /// Counts every PCM byte delivered, silence included; FixWavHeader writes it into the header.
    /// </summary>
    private long dataBytes;
    /// <summary>
    /// This and nonZeroSamples are updated only for non-silent packets.
    /// </summary>
    private int peakSample;
    private long nonZeroSamples;
    /// <summary>
    /// True only between a successful IAudioClient.Start and cleanup, so Stop is called only on a
    /// started client.
    /// </summary>
    private bool started;
    private bool disposed;

    /// <summary>
    /// Records to a WAV file with the default timeout and the OS check enabled.
    /// </summary>
    public ProcessLoopbackWavRecorder(uint processId, string outputPath)
        : this(processId, outputPath, packetSink: null, OperationTimeout, false, null)
    {
    }

    /// <summary>取得した PCM データをコールバックへ渡す recorder。</summary>
    public ProcessLoopbackWavRecorder(uint processId, Action<ReadOnlyMemory<byte>> packetSink)
        : this(processId, outputPath: null, packetSink ?? throw new ArgumentNullException(nameof(packetSink)), OperationTimeout, false, null)
    {
    }

    /// <summary>
    /// Allows a custom timeout, skipping the OS check and a pre-initialize hook, with no packet
    /// sink. A null outputPath writes no file.
    /// </summary>
    internal ProcessLoopbackWavRecorder(
        uint processId,
        string? outputPath,
        TimeSpan operationTimeout,
        bool skipOsSupportCheck,
        Action<CancellationToken>? beforeInitializeForTest)
        : this(processId, outputPath, packetSink: null, operationTimeout, skipOsSupportCheck, beforeInitializeForTest)
    {
    }

    private ProcessLoopbackWavRecorder(
        uint processId,
        string? outputPath,
        Action<ReadOnlyMemory<byte>>? packetSink,
        TimeSpan operationTimeout,
        bool skipOsSupportCheck,
        Action<CancellationToken>? beforeInitializeForTest)
    {
        // Rejected because the value bounds every wait.
        if (operationTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(operationTimeout),
                operationTimeout,
                "Timeout must be positive.");
        }

        this.processId = processId;
        this.outputPath = outputPath;
        this.packetSink = packetSink;
        this.operationTimeout = operationTimeout;
        this.skipOsSupportCheck = skipOsSupportCheck;
        this.beforeInitializeForTest = beforeInitializeForTest;
    }

    /// <summary>
    /// Builds a new snapshot on each read; the counters are never reset. One second of audio gives
    /// 176,400 bytes.
    /// </summary>
    public ProcessLoopbackStats Stats => new(dataBytes, peakSample, nonZeroSamples);

    public static bool IsSupportedByCurrentOs =>
        Environment.OSVersion.Version.Build >= RequiredWindowsBuild;

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // A repeated call waits for the same start result instead of starting a second thread.
        if (captureThread is not null)
        {
            await startedCompletion.Task
                .WaitAsync(operationTimeout, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        if (!skipOsSupportCheck && !IsSupportedByCurrentOs)
        {
            throw new PlatformNotSupportedException(
                $"Process loopback capture requires Windows build {RequiredWindowsBuild} or later. Current build: {Environment.OSVersion.Version.Build}.");
        }

        // Captured so cleanup gets only what is left of the budget. A timeout at 10 s leaves zero,
        // so cleanup does not wait again.
        var startTimestamp = TimeProvider.System.GetTimestamp();
        StartCaptureThread();
        try
        {
            // Throws TimeoutException or OperationCanceledException when nothing is signalled in
            // time; the thread keeps running until cleanup cancels it.
            await startedCompletion.Task
                .WaitAsync(operationTimeout, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (TimeoutException timeout)
        {
            // Rewraps the timeout with the configured limit in the message and keeps the original
            // as the inner exception.
            await CleanupAfterStartFailureAsync(GetRemainingTimeout(startTimestamp)).ConfigureAwait(false);
            throw new TimeoutException(
                $"Process loopback audio initialization timed out after {FormatTimeout(operationTimeout)}.",
                timeout);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Caller cancellation is rethrown unchanged after cleanup.
            await CleanupAfterStartFailureAsync(GetRemainingTimeout(startTimestamp)).ConfigureAwait(false);
            throw;
        }
        catch
        {
            // Any other error, including a fault set by the capture thread, is rethrown after
            // cleanup.
            await CleanupAfterStartFailureAsync(GetRemainingTimeout(startTimestamp)).ConfigureAwait(false);
            throw;
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        // Returns at once when nothing was started or a previous stop finished.
        if (captureThread is null) return;

        cancellation.Cancel();
        // Setting the event wakes the loop now instead of after up to one second.
        sampleReadyEvent?.Set();
        try
        {
            // A fault stored by the capture thread surfaces here.
            await stoppedCompletion.Task
                .WaitAsync(operationTimeout, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // Cleared only once the thread has finished, so a stop that timed out can be awaited
            // again.
            if (stoppedCompletion.Task.IsCompleted) captureThread = null;
        }
    }

    private void StartCaptureThread()
    {
        // A dedicated thread because the loop blocks on WaitOne; as a background thread it does
        // not keep the process alive.
        captureThread = new Thread(RunCapture)
        {
            IsBackground = true,
            Name = "KCR process loopback recorder",
        };
        // The COM audio objects are created and used on this multithreaded-apartment thread.
        captureThread.SetApartmentState(ApartmentState.MTA);
        captureThread.Start();
    }

    private async Task CleanupAfterStartFailureAsync(TimeSpan cleanupTimeout)
    {
        cancellation.Cancel();
        sampleReadyEvent?.Set();
        try
        {
            // Waits only for the remaining budget. With none left, it awaits only an already
            // finished task, whose stored fault goes to the Debug log, and otherwise logs a
            // warning.
            if (cleanupTimeout > TimeSpan.Zero)
            {
                await stoppedCompletion.Task
                    .WaitAsync(cleanupTimeout)
                    .ConfigureAwait(false);
            }
            else if (stoppedCompletion.Task.IsCompleted)
            {
                await stoppedCompletion.Task.ConfigureAwait(false);
            }
            else
            {
                Serilog.Log.Warning("録画音声の開始失敗後、開始タイムアウト内に停止完了を確認できませんでした");
            }
        }
        catch (TimeoutException timeout)
        {
            Serilog.Log.Warning(timeout, "録画音声の開始失敗後、開始タイムアウト内に停止完了を確認できませんでした");
        }
        catch (Exception cleanupError)
        {
            Serilog.Log.Debug(cleanupError, "録画音声の開始失敗後の停止待ちに失敗");
        }
        finally
        {
            // Releases the thread reference only when the thread is known to have stopped.
            if (stoppedCompletion.Task.IsCompleted) captureThread = null;
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (disposed) return;
        disposed = true;
        try
        {
            // Skips waiting when a stop or start cleanup already cancelled.
            if (!cancellation.IsCancellationRequested)
            {
                cancellation.Cancel();
                sampleReadyEvent?.Set();
                // Blocks synchronously. A faulted stoppedCompletion makes Wait throw
                // AggregateException, which the empty catch ignores.
                if (!stoppedCompletion.Task.Wait(operationTimeout))
                {
                    Serilog.Log.Warning("録画音声 recorder の破棄待ちがタイムアウトしました");
                }

                if (stoppedCompletion.Task.IsCompleted) captureThread = null;
            }
        }
        catch
        {
        }
        // Disposed last, after the thread has been signalled.
        cancellation.Dispose();
    }

    private void RunCapture()
    {
        Exception? failure = null;
        try
        {
            if (outputPath is not null)
            {
                // Creates the WAV file's folder before the header is opened.
                Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
            }
            // The order matters: activation, then the 44-byte header, then Start, so the first
            // packet lands after the header.
            Initialize();
            WriteWavHeader();
            ThrowIfFailed(audioClient!.Start(), "IAudioClient.Start");
            started = true;
            // Labels the audio session with CaptureSessionDisplayName once streaming has begun.
            KantaiCommsRoom.Windows.Services.AppAudioSessionLabeler.
                ScheduleCaptureLabel(CaptureSessionDisplayName);
            startedCompletion.TrySetResult();

            while (!cancellation.IsCancellationRequested)
            {
                // Timed wait keeps shutdown responsive after the last callback.
                sampleReadyEvent!.WaitOne(SampleReadyWaitTimeoutMs);
                // Each wake reads every queued packet; after a timed-out wait with no data it
                // returns at once.
                DrainPackets();
            }
        }
        catch (Exception exception)
        {
            failure = exception;
            // After a successful start, this TrySetException has no effect, and the error reaches
            // callers only through stoppedCompletion.
            startedCompletion.TrySetException(exception);
        }
        finally
        {
            try
            {
                // A stop error is kept only if no earlier error exists.
                if (started) ThrowIfFailed(audioClient!.Stop(), "IAudioClient.Stop");
            }
            catch (Exception stopFailure)
            {
                failure ??= stopFailure;
            }

            try
            {
                // Picks up packets queued between the last wait and Stop; skipped when activation
                // failed before the capture client existed.
                if (captureClient is not null) DrainPackets();
                FixWavHeader();
            }
            catch (Exception finalizeFailure)
            {
                failure ??= finalizeFailure;
            }

            // Resources are released even after errors, then nulled so no later call reaches them.
            started = false;
            outputStream?.Dispose();
            sampleReadyEvent?.Dispose();
            ReleaseComObject(captureClient);
            ReleaseComObject(audioClient);
            outputStream = null;
            sampleReadyEvent = null;
            captureClient = null;
            audioClient = null;

            if (failure is null) stoppedCompletion.TrySetResult();
            else stoppedCompletion.TrySetException(failure);
        }
    }

    private void Initialize()
    {
        // The hook may block or cancel; the following check aborts before activation when a stop
        // came in meanwhile.
        beforeInitializeForTest?.Invoke(cancellation.Token);
        cancellation.Token.ThrowIfCancellationRequested();
        audioClient = ActivateProcessLoopbackAudioClient();
        var format = captureFormat;
        // Requests captureFormat in shared mode with zero buffer duration and periodicity, passing
        // a local copy by ref.
        ThrowIfFailed(audioClient.Initialize(
            AudioClientShareMode.Shared,
            CaptureStreamFlags,
            0,
            0,
            ref format,
            IntPtr.Zero), "IAudioClient.Initialize");

        var captureClientId = IAudioCaptureClientId;
        ThrowIfFailed(audioClient.GetService(ref captureClientId, out var captureObject),
            "IAudioClient.GetService");
        captureClient = (IAudioCaptureClient)captureObject;

        // Auto-reset, so a signal that arrives while draining stays set for the next wait.
        sampleReadyEvent = new EventWaitHandle(initialState: false, EventResetMode.AutoReset);
        // The engine sets this handle when capture data is ready.
        ThrowIfFailed(
            audioClient.SetEventHandle(sampleReadyEvent.SafeWaitHandle.DangerousGetHandle()),
            "IAudioClient.SetEventHandle");
    }

    /// <summary>
    /// Activation is asynchronous. It copies the parameters to unmanaged memory, wraps the pointer
    /// in a blob PROPVARIANT, starts activation with a completion handler, then blocks on the
    /// handler for up to operationTimeout.
    /// </summary>
    private IAudioClient ActivateProcessLoopbackAudioClient()
    {
        // IncludeTargetProcessTree captures processId together with its child processes.
        var activationParams = new AudioClientActivationParams
        {
            ActivationType = AudioClientActivationType.ProcessLoopback,
            ProcessLoopbackParams = new AudioClientProcessLoopbackParams
            {
                TargetProcessId = processId,
                ProcessLoopbackMode = ProcessLoopbackMode.IncludeTargetProcessTree,
            },
        };

        // The blob holds a raw pointer, so the parameters live in unmanaged memory until the outer
        // finally frees them.
        var activationParamsPointer = Marshal.AllocHGlobal(Marshal.SizeOf<AudioClientActivationParams>());
        var propVariant = new PropVariant
        {
            vt = VtBlob,
            blob = new Blob
            {
                cbSize = (uint)Marshal.SizeOf<AudioClientActivationParams>(),
                pBlobData = activationParamsPointer,
            },
        };

        var handler = new ActivateAudioInterfaceCompletionHandler();
        try
        {
            Marshal.StructureToPtr(activationParams, activationParamsPointer, fDeleteOld: false);
            var clientId = IAudioClientId;
            ThrowIfFailed(
                ActivateAudioInterfaceAsync(
                    VirtualAudioDeviceProcessLoopback,
                    ref clientId,
                    ref propVariant,
                    handler,
                    out var asyncOperation),
                nameof(ActivateAudioInterfaceAsync));
            try
            {
                // Throws TimeoutException when the completion callback does not arrive in time.
                handler.Wait(operationTimeout);
                // Two HRESULTs are checked: the call that fetches the result, then the activation
                // itself.
                ThrowIfFailed(handler.OperationResult, "IActivateAudioInterfaceAsyncOperation.GetActivateResult");
                ThrowIfFailed(handler.ActivateResult, "ActivateAudioInterfaceAsync activation");
                return (IAudioClient)handler.ActivatedInterface!;
            }
            finally
            {
                ReleaseComObject(asyncOperation);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(activationParamsPointer);
        }
    }

    [DllImport("Mmdevapi.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int ActivateAudioInterfaceAsync(
        string deviceInterfacePath,
        ref Guid riid,
        ref PropVariant activationParams,
        IActivateAudioInterfaceCompletionHandler completionHandler,
        out IActivateAudioInterfaceAsyncOperation activationOperation);

    /// <summary>
    /// Writes the 44-byte header only in file mode. The RIFF size at offset 4 and the data size at
    /// offset 40 start as zero.
    /// </summary>
    private void WriteWavHeader()
    {
        if (outputPath is null) return;
        outputStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.Read);
        using var writer = new BinaryWriter(outputStream, Encoding.ASCII, leaveOpen: true);
        writer.Write("RIFF"u8);
        writer.Write(0);
        writer.Write("WAVE"u8);
        writer.Write("fmt "u8);
        // The fmt chunk has 16 bytes, plain PCM without cbSize.
        writer.Write(16);
        writer.Write(captureFormat.wFormatTag);
        writer.Write(captureFormat.nChannels);
        writer.Write(captureFormat.nSamplesPerSec);
        writer.Write(captureFormat.nAvgBytesPerSec);
        writer.Write(captureFormat.nBlockAlign);
        writer.Write(captureFormat.wBitsPerSample);
        writer.Write("data"u8);
        writer.Write(0);
    }

    /// <summary>
    /// Patches both sizes. For 176,400 data bytes, 176,436 goes at offset 4 and 176,400 at offset
    /// 40. Past int.MaxValue, about 3.38 hours at 176,400 bytes per second, the checked cast
    /// throws.
    /// </summary>
    private void FixWavHeader()
    {
        if (outputStream is null) return;
        outputStream.Flush();
        outputStream.Seek(4, SeekOrigin.Begin);
        using (var writer = new BinaryWriter(outputStream, Encoding.ASCII, leaveOpen: true))
        {
            writer.Write(checked((int)(36 + dataBytes)));
            outputStream.Seek(40, SeekOrigin.Begin);
            writer.Write(checked((int)dataBytes));
            // Returns to the end after the two patches.
            outputStream.Seek(0, SeekOrigin.End);
            outputStream.Flush();
        }
    }

    /// <summary>
    /// Loops until the next packet size is zero. Each GetBuffer is matched by ReleaseBuffer, even
    /// when writing throws.
    /// </summary>
    private void DrainPackets()
    {
        while (true)
        {
            ThrowIfFailed(captureClient!.GetNextPacketSize(out var packetSize),
                "IAudioCaptureClient.GetNextPacketSize");
            if (packetSize == 0) return;

            ThrowIfFailed(
                captureClient.GetBuffer(out var data, out var frames, out var flags,
                    out _, out _),
                "IAudioCaptureClient.GetBuffer");
            try
            {
                // Converts frames to bytes; 441 frames times 4 gives 1,764 bytes.
                var byteCount = checked((int)(frames * captureFormat.nBlockAlign));
                // Silent packets are written as zeros rather than read, and they skip the peak and
                // nonzero statistics.
                if ((flags & AudioClientBufferFlags.Silent) != 0) WriteSilence(byteCount);
                else WriteAudio(data, byteCount);
            }
            finally
            {
                ThrowIfFailed(captureClient.ReleaseBuffer(frames),
                    "IAudioCaptureClient.ReleaseBuffer");
            }
        }
    }

    private void WriteSilence(int byteCount)
    {
        // Caps the zero buffer at 8 KiB; 20,000 bytes are written as 8,192, 8,192 and 3,616.
        var zeros = new byte[Math.Min(byteCount, 8 * 1024)];
        var remaining = byteCount;
        while (remaining > 0)
        {
            var count = Math.Min(remaining, zeros.Length);
            outputStream?.Write(zeros, 0, count);
            packetSink?.Invoke(zeros.AsMemory(0, count));
            remaining -= count;
        }
        dataBytes += byteCount;
    }

    private void WriteAudio(IntPtr data, int byteCount)
    {
        var buffer = new byte[byteCount];
        // Copied out because the engine buffer is released right after this call.
        Marshal.Copy(data, buffer, 0, buffer.Length);
        AnalyzePcm16(buffer);
        outputStream?.Write(buffer, 0, buffer.Length);
        packetSink?.Invoke(buffer);
        dataBytes += buffer.Length;
    }

    /// <summary>
    /// Reads little-endian 16-bit samples of both channels. The absolute value of -32768 is 32768,
    /// so the peak ranges from 0 to 32768.
    /// </summary>
    private void AnalyzePcm16(byte[] buffer)
    {
        for (var i = 0; i + 1 < buffer.Length; i += 2)
        {
            var sample = unchecked((short)(buffer[i] | (buffer[i + 1] << 8)));
            if (sample != 0) nonZeroSamples++;
            var absolute = Math.Abs((int)sample);
            if (absolute > peakSample) peakSample = absolute;
        }
    }

    private static void ThrowIfFailed(int hresult, string operation)
    {
        // Only negative HRESULTs fail; positive success codes pass.
        if (hresult >= 0) return;
        throw new InvalidOperationException(
            $"{operation} failed: 0x{hresult:X8}",
            Marshal.GetExceptionForHR(hresult));
    }

    private static string FormatTimeout(TimeSpan timeout) =>
        $"{timeout.TotalSeconds:0.###} seconds";

    private TimeSpan GetRemainingTimeout(long startTimestamp)
    {
        var remaining = operationTimeout - TimeProvider.System.GetElapsedTime(startTimestamp);
        // Clamped so callers never get a negative wait.
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    private static void ReleaseComObject(object? comObject)
    {
        // Drops every runtime-callable-wrapper reference; null and non-COM objects are ignored.
        if (comObject is not null && Marshal.IsComObject(comObject))
            Marshal.FinalReleaseComObject(comObject);
    }
}

/// <summary>
/// Handed to the activation call. ActivateCompleted stores the results and sets the event that Wait
/// blocks on.
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
internal sealed class ActivateAudioInterfaceCompletionHandler : IActivateAudioInterfaceCompletionHandler
{
    private readonly ManualResetEventSlim completed = new();

    public int OperationResult { get; private set; }
    public int ActivateResult { get; private set; }
    public object? ActivatedInterface { get; private set; }

    public int ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation)
    {
        OperationResult = operation.GetActivateResult(out var activateResult, out var activatedInterface);
        ActivateResult = activateResult;
        ActivatedInterface = activatedInterface;
        completed.Set();
        // Always returns S_OK; failures are reported through the stored HRESULT properties.
        return 0;
    }

    public void Wait(TimeSpan timeout)
    {
        if (!completed.Wait(timeout))
        {
            throw new TimeoutException(
                $"Audio interface activation timed out after {timeout.TotalSeconds:0.###} seconds.");
        }
    }
}

/// <summary>
/// The field order matches WAVEFORMATEX so the struct can be passed by ref to Initialize.
/// </summary>
internal readonly struct WaveFormatEx
{
    public readonly ushort wFormatTag;
    public readonly ushort nChannels;
    public readonly uint nSamplesPerSec;
    public readonly uint nAvgBytesPerSec;
    public readonly ushort nBlockAlign;
    public readonly ushort wBitsPerSample;
    public readonly ushort cbSize;

    private WaveFormatEx(
        ushort formatTag,
        ushort channels,
        uint samplesPerSecond,
        uint averageBytesPerSecond,
        ushort blockAlign,
        ushort bitsPerSample,
        ushort size)
    {
        wFormatTag = formatTag;
        nChannels = channels;
        nSamplesPerSec = samplesPerSecond;
        nAvgBytesPerSec = averageBytesPerSecond;
        nBlockAlign = blockAlign;
        wBitsPerSample = bitsPerSample;
        cbSize = size;
    }

    public static WaveFormatEx PcmStereo44100()
    {
        const ushort channels = 2;
        const ushort bitsPerSample = 16;
        const uint sampleRate = 44_100;
        // blockAlign is 2×16/8 = 4, and the average byte rate is 44,100×4 = 176,400.
        const ushort blockAlign = channels * bitsPerSample / 8;
        return new WaveFormatEx(1, channels, sampleRate, sampleRate * blockAlign, blockAlign, bitsPerSample, 0);
    }
}
