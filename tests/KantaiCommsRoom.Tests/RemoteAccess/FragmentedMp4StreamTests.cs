using KantaiCommsRoom.Windows.RemoteAccess;

namespace KantaiCommsRoom.Tests.RemoteAccess;

public sealed class FragmentedMp4StreamTests
{
    [Fact]
    public void EncoderOutputIsSplitIntoTheInitSegmentAndOnePacketPerFragment()
    {
        var init = Mp4Boxes.Init();
        var first = Mp4Boxes.Fragment(1, sync: true, [1, 2, 3]);
        var second = Mp4Boxes.Fragment(2, sync: false, [4, 5]);
        var packets = new List<(CastPacketKind Kind, byte[] Data, string Codec)>();
        using var stream = new FragmentedMp4Stream(1024 * 1024, null, (kind, data, codec) => packets.Add((kind, data, codec)));

        // The encoder's writes do not follow box boundaries.
        var output = init.Concat(first).Concat(second).ToArray();
        for (var offset = 0; offset < output.Length; offset += 7)
        {
            stream.Write(output, offset, Math.Min(7, output.Length - offset));
        }

        Assert.Equal([CastPacketKind.Init, CastPacketKind.Media, CastPacketKind.Media], packets.Select(packet => packet.Kind));
        Assert.Equal([init, first, second], packets.Select(packet => packet.Data));
        Assert.All(packets, packet => Assert.Equal(Mp4Boxes.Codec, packet.Codec));
        Assert.Equal(2, stream.FragmentCount);
        Assert.Equal(0, stream.BufferedBytes);
    }

    [Fact]
    public void BoxLargerThanTheBufferFailsTheWrite()
    {
        using var stream = new FragmentedMp4Stream(64, null, (_, _, _) => { });
        var box = Mp4Boxes.Box("mdat", new byte[100]);

        Assert.Throws<IOException>(() => stream.Write(box, 0, box.Length));
    }
}
