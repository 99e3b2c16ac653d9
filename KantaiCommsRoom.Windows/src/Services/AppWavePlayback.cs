/*
 * Plays short in-memory WAV clips through WASAPI shared mode and keeps at most one clip as the
 * current output. Play sends the work to the thread pool. There, under the gate, it asks the
 * current clip to stop and starts a new CrossProcessWaveOut on its own render thread. That thread
 * reads the WAV through a volume stage and refills the endpoint buffer each time the event is
 * signalled. On exit it disposes its resources and calls OnPlaybackStopped, which clears
 * currentOutput only if it still points at that sender. Dispose sets a flag under the same gate so
 * that Play tasks already queued do nothing.
 */
#nullable enable

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Serilog;

namespace KantaiCommsRoom.Windows.Services;

/// <summary>
/// アプリ内で生成した短い効果音を、メモリ上のWAVからWASAPI共有モードで再生する。
/// WASAPIイベント駆動ループを自前で持ち、Stop()で再生中の効果音を止められる。
/// 出力はアプリの音声セッション（AppAudioSession）に載せるので、アプリの音設定の
/// 一覧からも見えて消音/音量調整できる。既定の multimedia ロールの出力先に再生する。
/// </summary>
public sealed class AppWavePlayback : IDisposable
{
    /// <summary>再生ループで次のバッファ要求を待つ上限（ミリ秒）。</summary>
    private const int DesiredLatencyMilliseconds = 100;

    /// <summary>currentOutput と disposed を守るロック。Stop と競合しないよう読み書きは常にlock内。</summary>
    private readonly object gate = new();
    private CrossProcessWaveOut? currentOutput;
    private bool disposed;

    public void Play(byte[] wav, double volume)
    {
        // Volume is clamped to 0..1, so 1.5 plays at full level, while -0.2 or 0 returns without
        // starting anything.
        double effectiveVolume = Math.Clamp(volume, 0, 1);
        if (wav == null || wav.Length == 0 || effectiveVolume <= 0)
        {
            return;
        }
        // 再生スレッドの生成とWASAPIの初期化は呼び出し側で待たせない。
        // 既存の効果音の停止と新しい効果音の開始は、このタスク内でlockを取って直列化する。
        Task.Run(() =>
        {
            try
            {
                lock (this.gate)
                {
                    // This is checked inside the lock because a task queued before Dispose would
                    // otherwise start a clip after disposal.
                    if (this.disposed)
                    {
                        return;
                    }

                    // The old clip is only asked to stop. Its later callback cannot clear the new
                    // output because OnPlaybackStopped compares references.
                    StopCurrentLocked();
                    CrossProcessWaveOut output = new(wav, (float)effectiveVolume, this.OnPlaybackStopped);
                    output.Start();
                    this.currentOutput = output;
                }

                AppAudioSessionLabeler.ScheduleLabel();
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "効果音の再生に失敗(無視)");
            }
        });
    }

    public void Stop()
    {
        try
        {
            lock (this.gate)
            {
                StopCurrentLocked();
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "効果音の停止に失敗(無視)");
        }
    }

    public void Dispose()
    {
        lock (this.gate)
        {
            this.disposed = true;
            StopCurrentLocked();
        }
    }

    private void OnPlaybackStopped(CrossProcessWaveOut sender)
    {
        try
        {
            lock (this.gate)
            {
                // An older clip that finishes after a newer one has started must not null out the
                // newer reference.
                if (ReferenceEquals(sender, this.currentOutput))
                {
                    this.currentOutput = null;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "効果音の後片付けに失敗(無視)");
        }
    }

    private void StopCurrentLocked()
    {
        // This only signals the render thread and does not wait for it; all cleanup happens on
        // that thread.
        this.currentOutput?.RequestStop();
        this.currentOutput = null;
    }

    /// <summary>
    /// 効果音をCROSS_PROCESS指定でアプリの音声セッションに載せて再生する専用出力クラス。
    /// WAVを投げてすぐ戻る契約（fire-and-forget）は、再生スレッドがメモリ上のWAVを最後まで
    /// 再生してから自発的に終了する運用で保つ。
    /// </summary>
    private sealed class CrossProcessWaveOut
    {
        private const int CrossProcess = 0x00010000;
        private const int EventCallback = 0x00040000;
        private const int AutoConvertPcm = unchecked((int)0x80000000);
        private const int SrcDefaultQuality = 0x08000000;

        private readonly byte[] wav;
        private readonly float volume;
        private readonly Action<CrossProcessWaveOut> onStopped;
        private volatile bool stopRequested;
        /// <summary>
        /// WASAPI signals this auto-reset event when buffer space frees up, and RequestStop also
        /// sets it to wake the loop early.
        /// </summary>
        private readonly EventWaitHandle frameEvent = new(false, EventResetMode.AutoReset);

        public CrossProcessWaveOut(
            byte[] wav,
            float volume,
            Action<CrossProcessWaveOut> onStopped)
        {
            this.wav = wav;
            this.volume = volume;
            this.onStopped = onStopped;
        }

        public void Start()
        {
            Thread thread = new(this.RenderLoop)
            {
                IsBackground = true,
                Name = "AppWavePlayback",
                Priority = ThreadPriority.AboveNormal,
            };
            thread.Start();
        }

        public void RequestStop()
        {
            this.stopRequested = true;
            try
            {
                // The render thread disposes this event when it exits, so a stop request that
                // arrives later is ignored.
                this.frameEvent.Set();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void RenderLoop()
        {
            WaveFileReader? reader = null;
            AudioClient? client = null;
            try
            {
                reader = new WaveFileReader(new MemoryStream(this.wav, false));
                // Samples are converted to float so the volume can be applied, then turned back
                // into a wave provider for byte reads.
                IWaveProvider provider = new VolumeSampleProvider(reader.ToSampleProvider())
                {
                    Volume = this.volume,
                }.ToWaveProvider();

                using MMDeviceEnumerator enumerator = new();
                using MMDevice device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                client = device.AudioClient;
                // The stream is event-driven and auto-converts PCM, so the endpoint accepts the
                // WAV's own format. The cross-process flag together with SessionGuid places the
                // stream in the app's session. The duration is in 100 ns units, so 1_000_000 means
                // 100 ms.
                client.Initialize(
                    AudioClientShareMode.Shared,
                    unchecked((AudioClientStreamFlags)(EventCallback | AutoConvertPcm | SrcDefaultQuality | CrossProcess)),
                    1_000_000,
                    0,
                    provider.WaveFormat,
                    AppAudioSession.SessionGuid);
                client.SetEventHandle(this.frameEvent.SafeWaitHandle.DangerousGetHandle());

                AudioRenderClient render = client.AudioRenderClient;
                int bufferFrames = client.BufferSize;
                int blockAlign = provider.WaveFormat.BlockAlign;
                // BufferSize counts frames, so staging holds one full buffer: 4800 frames at block
                // align 4 gives 19,200 bytes.
                byte[] staging = new byte[bufferFrames * blockAlign];

                // The whole buffer is filled before Start so playback never begins on an empty
                // buffer.
                bool endOfData = Fill(render, provider, staging, blockAlign, bufferFrames);
                client.Start();
                while (!this.stopRequested)
                {
                    // The loop wakes on the audio event, on RequestStop, or after 100 ms at the
                    // latest.
                    this.frameEvent.WaitOne(DesiredLatencyMilliseconds);
                    if (this.stopRequested)
                    {
                        break;
                    }

                    int padding = client.CurrentPadding;
                    // Once the last data is queued, the loop keeps waiting until padding reaches
                    // zero, so the tail of the clip is not cut off.
                    if (endOfData)
                    {
                        if (padding == 0)
                        {
                            break;
                        }
                        continue;
                    }
                    // Only free frames are written: with 4800 frames and 3000 still queued, 1800
                    // are filled.
                    endOfData = Fill(render, provider, staging, blockAlign, bufferFrames - padding);
                }
                client.Stop();
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "効果音の再生ループが中断(無視)");
            }
            finally
            {
                // This runs on every exit path, including exceptions. The callback comes last, so
                // the owner sees the output as finished only after cleanup.
                client?.Dispose();
                reader?.Dispose();
                this.frameEvent.Dispose();
                this.onStopped(this);
            }
        }

        private static bool Fill(
            AudioRenderClient render,
            IWaveProvider provider,
            byte[] staging,
            int blockAlign,
            int frames)
        {
            // Having no free frames does not mean end of data, so returning false keeps the loop
            // waiting.
            if (frames <= 0)
            {
                return false;
            }

            int desired = frames * blockAlign;
            int filled = 0;
            // Read may return fewer bytes than requested, so it repeats until the chunk is full or
            // the source returns zero.
            while (filled < desired)
            {
                int read = provider.Read(staging, filled, desired - filled);
                if (read <= 0)
                {
                    break;
                }

                filled += read;
            }

            // A short read marks the end, and the remainder is zeroed so that silence is sent
            // instead of leftover bytes from the previous pass.
            bool endOfData = filled < desired;
            if (filled < desired)
            {
                Array.Clear(staging, filled, desired - filled);
            }

            // GetBuffer and ReleaseBuffer use the same frame count, even when part of it is
            // silence.
            nint buffer = render.GetBuffer(frames);
            System.Runtime.InteropServices.Marshal.Copy(staging, 0, buffer, desired);
            render.ReleaseBuffer(frames, AudioClientBufferFlags.None);
            return endOfData;
        }
    }
}
