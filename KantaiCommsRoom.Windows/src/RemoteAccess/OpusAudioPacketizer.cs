/*
 * Accepts 44.1 kHz stereo 16-bit little-endian PCM chunks of any size and resamples them to 48
 * kHz. The samples are appended to a pending buffer, which is cut into 20 ms frames for the Opus
 * encoder. Each encoded packet goes synchronously to the publish callback, zero or more times per
 * Push. Leftover samples wait for the next Push.
 */
using System.Buffers.Binary;
using Concentus;
using Concentus.Enums;
using Concentus.Structs;

namespace KantaiCommsRoom.Windows.RemoteAccess;

/// <summary>
/// 44.1 kHz interleaved stereo 16-bit PCM を 48 kHz Opus VBR へ変換する。
/// </summary>
internal sealed class OpusAudioPacketizer : IDisposable
{
    public const int InputSampleRate = 44_100;
    public const int SampleRate = 48_000;
    public const int Channels = 2;
    public const int Bitrate = 256_000;
    /// <summary>
    /// 960 samples at 48 kHz per channel is 20 ms.
    /// </summary>
    public const int FrameSamples = 960;
    public const int FrameDurationMilliseconds = 20;
    private const int SamplesPerFrame = FrameSamples * Channels;
    private const int MaximumPacketBytes = 4000;

    private readonly Action<byte[]> _publish;
    private readonly IOpusEncoder _encoder;
    /// <summary>
    /// Resampler quality 5, converting 44,100 to 48,000 frames per second for 2 channels.
    /// </summary>
    private readonly IResampler _resampler = ResamplerFactory.CreateResampler(
        Channels,
        InputSampleRate,
        SampleRate,
        5);
    /// <summary>
    /// 5760 shorts hold 2880 stereo frames, which is 60 ms at 48 kHz.
    /// </summary>
    private readonly List<short> _pending = new(5760);
    /// <summary>
    /// Marks where the unencoded samples start, so consumed frames are not removed from the list
    /// one by one.
    /// </summary>
    private int _pendingOffset;
    private bool _disposed;

    public OpusAudioPacketizer(Action<byte[]> publish)
    {
        _publish = publish;
        _encoder = OpusCodecFactory.CreateEncoder(SampleRate, Channels, OpusApplication.OPUS_APPLICATION_AUDIO);
        _encoder.Bitrate = Bitrate;
        _encoder.UseVBR = true;
        _encoder.UseConstrainedVBR = true;
        _encoder.Complexity = 5;
        _encoder.SignalType = OpusSignal.OPUS_SIGNAL_MUSIC;
    }

    public void Push(ReadOnlyMemory<byte> pcmBytes)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var bytes = pcmBytes.Span;
        // Rounds down to whole stereo frames of 4 bytes. For example, 1026 bytes become 1024, and
        // the last 2 bytes are dropped rather than kept.
        var alignedBytes = bytes.Length & ~3;
        if (alignedBytes == 0)
        {
            return;
        }

        var source = new short[alignedBytes / 2];
        for (var index = 0; index < source.Length; index++)
        {
            source[index] = BinaryPrimitives.ReadInt16LittleEndian(bytes.Slice(index * 2, 2));
        }
        var inputFrames = source.Length / Channels;
        // For example, 441 input frames give 480 output frames, and the 32-frame margin makes 512.
        var estimatedOutputFrames =
            (int)Math.Ceiling(inputFrames * (double)SampleRate / InputSampleRate) + 32;
        var destination = new short[estimatedOutputFrames * Channels];
        var consumedFrames = inputFrames;
        var producedFrames = estimatedOutputFrames;
        _resampler.ProcessInterleaved(source, ref consumedFrames, destination, ref producedFrames);
        // No input is held back between calls, so anything left unconsumed would be lost.
        if (consumedFrames != inputFrames)
        {
            throw new InvalidOperationException(
                $"Opus resampler consumed {consumedFrames} of {inputFrames} frames.");
        }
        _pending.AddRange(destination.AsSpan(0, producedFrames * Channels).ToArray());
        EncodeAvailableFrames();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _encoder.Dispose();
    }

    private void EncodeAvailableFrames()
    {
        var output = new byte[MaximumPacketBytes];
        // Runs while at least 1920 interleaved samples (one 960-frame stereo frame) remain.
        while (_pending.Count - _pendingOffset >= SamplesPerFrame)
        {
            var frame = new short[SamplesPerFrame];
            _pending.CopyTo(_pendingOffset, frame, 0, SamplesPerFrame);
            var encodedBytes = _encoder.Encode(frame, FrameSamples, output, MaximumPacketBytes);
            _publish(output.AsSpan(0, encodedBytes).ToArray());
            _pendingOffset += SamplesPerFrame;
        }
        // The list is compacted only after 8 frames (15360 samples, 160 ms) have been consumed,
        // which keeps RemoveRange shifts rare. Any partial frame then moves to the front.
        if (_pendingOffset == 0 || _pendingOffset < SamplesPerFrame * 8)
        {
            return;
        }
        _pending.RemoveRange(0, _pendingOffset);
        _pendingOffset = 0;
    }
}
