using System.Buffers.Binary;
using Concentus;
using KantaiCommsRoom.Windows.RemoteAccess;

namespace KantaiCommsRoom.Tests.RemoteAccess;

public sealed class OpusAudioPacketizerTests
{
    [Fact]
    public void OneSecondOfPcmInTenMillisecondChunksGivesFiftyDecodableTwentyMillisecondPackets()
    {
        const int chunkFrames = OpusAudioPacketizer.InputSampleRate / 100;
        var packets = new List<byte[]>();
        using (var packetizer = new OpusAudioPacketizer(packets.Add))
        {
            for (var chunk = 0; chunk < 100; chunk++)
            {
                packetizer.Push(Tone(chunk * chunkFrames, chunkFrames));
            }
        }

        var expected = OpusAudioPacketizer.SampleRate / OpusAudioPacketizer.FrameSamples;
        // The resampler holds back a few output frames of latency, so the last packet may still be pending.
        Assert.InRange(packets.Count, expected - 1, expected);
        var decoder = OpusCodecFactory.CreateDecoder(OpusAudioPacketizer.SampleRate, OpusAudioPacketizer.Channels);
        var pcm = new short[OpusAudioPacketizer.FrameSamples * OpusAudioPacketizer.Channels];
        foreach (var packet in packets)
        {
            Assert.Equal(OpusAudioPacketizer.FrameSamples, decoder.Decode(packet, pcm, OpusAudioPacketizer.FrameSamples));
        }
    }

    private static byte[] Tone(int firstFrame, int frames)
    {
        var bytes = new byte[frames * 4];
        for (var frame = 0; frame < frames; frame++)
        {
            var sample = (short)(8000 * Math.Sin(2 * Math.PI * 440 * (firstFrame + frame) / OpusAudioPacketizer.InputSampleRate));
            BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(frame * 4), sample);
            BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(frame * 4 + 2), sample);
        }
        return bytes;
    }
}
