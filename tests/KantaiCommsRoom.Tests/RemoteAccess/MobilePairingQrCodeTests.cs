using System.Buffers.Binary;
using KantaiCommsRoom.Windows.RemoteAccess;

namespace KantaiCommsRoom.Tests.RemoteAccess;

public sealed class MobilePairingQrCodeTests
{
    [Fact]
    public void PairingUrlBecomesASquarePngWithEightPixelModules()
    {
        var png = MobilePairingQrCode.CreatePng("https://kcr-host.tail0000.ts.net/pair#secret=abc");

        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, png[..8]);
        var width = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16, 4));
        var height = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20, 4));
        Assert.Equal(width, height);
        Assert.Equal(0, width % 8);
    }

    [Theory]
    [InlineData("http://kcr-host.tail0000.ts.net/pair")]
    [InlineData("/pair")]
    public void NonHttpsUrlIsRefused(string url)
    {
        Assert.Throws<ArgumentException>(() => MobilePairingQrCode.CreatePng(url));
    }
}
