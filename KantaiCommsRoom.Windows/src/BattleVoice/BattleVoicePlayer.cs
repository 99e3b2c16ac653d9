using System.IO;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace KantaiCommsRoom.Windows.BattleVoice;

/// <summary>
/// Plays one synthesized WAV at a time on the default output device. A new line or Stop ends the one
/// playing.
/// </summary>
internal sealed class BattleVoicePlayer : IDisposable
{
    private readonly Lock gate = new();
    private WasapiOut? currentOutput;

    public async Task PlayAsync(byte[] wav, double volume, CancellationToken cancellationToken = default)
    {
        using var reader = new WaveFileReader(new MemoryStream(wav, writable: false));
        using var output = new WasapiOut(AudioClientShareMode.Shared, 100);
        var samples = new SampleChannel(reader) { Volume = (float)volume };
        output.Init(samples);
        var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        output.PlaybackStopped += (_, e) =>
        {
            if (e.Exception is { } exception)
            {
                finished.TrySetException(exception);
            }
            else
            {
                finished.TrySetResult();
            }
        };

        WasapiOut? previous;
        lock (gate)
        {
            previous = currentOutput;
            currentOutput = output;
        }

        previous?.Stop();
        output.Play();
        try
        {
            using (cancellationToken.Register(static state => ((WasapiOut)state!).Stop(), output))
            {
                await finished.Task.ConfigureAwait(false);
            }
        }
        finally
        {
            lock (gate)
            {
                if (ReferenceEquals(currentOutput, output))
                {
                    currentOutput = null;
                }
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
    }

    public void Stop()
    {
        WasapiOut? output;
        lock (gate)
        {
            output = currentOutput;
        }

        output?.Stop();
    }

    public void Dispose() => Stop();
}
