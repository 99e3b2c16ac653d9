using System.IO;
using NAudio.Utils;
using NAudio.Wave;

namespace KantaiCommsRoom.Windows.Services;

/// <summary>
/// 通知音（二音のチャイム）をアプリ内で合成し、AppWavePlayback でアプリの音声セッションから鳴らす。
/// 音量は呼び出しごとに指定する。
/// </summary>
public sealed class NotificationSoundPlayer
{
    private const int SampleRate = 44100;
    /// <summary>
    /// Built once on the first Play and shared by every later call.
    /// </summary>
    private static readonly Lazy<byte[]> Chime = new(CreateChimeWav);
    private readonly AppWavePlayback playback = new();

    public void Play(double volume) => playback.Play(Chime.Value, volume);

    /// <summary>
    /// 16-bit mono PCM: a high note, then a lower one, each fading out, about 0.7 seconds in all.
    /// </summary>
    private static byte[] CreateChimeWav()
    {
        (double Frequency, double Seconds)[] notes = [(1318.51, 0.28), (987.77, 0.42)];
        using var stream = new MemoryStream();
        // IgnoreDisposeStream keeps the MemoryStream open when the writer is disposed. The
        // writer's disposal completes the WAV header, which is why ToArray runs after this block.
        using (var writer = new WaveFileWriter(new IgnoreDisposeStream(stream), new WaveFormat(SampleRate, 16, 1)))
        {
            foreach (var (frequency, seconds) in notes)
            {
                // Example: 44100 × 0.28 = 12348 samples for the first note.
                var count = (int)(SampleRate * seconds);
                var samples = new float[count];
                for (var i = 0; i < count; i++)
                {
                    var t = (double)i / SampleRate;
                    // A 5 ms attack avoids a click at the start of each note; the exponential
                    // decay gives the bell-like tail.
                    var envelope = Math.Min(1.0, t / 0.005) * Math.Exp(-t * 6.0);
                    samples[i] = (float)(0.6 * envelope * Math.Sin(2 * Math.PI * frequency * t));
                }

                writer.WriteSamples(samples, 0, count);
            }
        }

        return stream.ToArray();
    }
}
