using System.Security.Cryptography;
using KantaiCommsRoom.Windows.RemoteAccess;

namespace KantaiCommsRoom.Tests.RemoteAccess;

public sealed class MobileDevicePairingStoreTests : IDisposable
{
    private readonly string directory = Path.Combine(Path.GetTempPath(), "kcr-pairing-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(directory))
        {
            Directory.Delete(directory, recursive: true);
        }
    }

    [Fact]
    public void InvitationSecretRegistersOneDeviceOnlyOnce()
    {
        var store = new MobileDevicePairingStore(directory);
        var invitation = store.CreateInvitation(TimeSpan.FromMinutes(5));
        var deviceId = Guid.NewGuid().ToString("D");

        var device = store.Register(invitation.Secret, deviceId, " Phone ", "user@example.com", NewPublicKey());

        Assert.Equal("Phone", device.DisplayName);
        Assert.Equal(device, store.Find(deviceId));
        Assert.Throws<MobilePairingException>(() =>
            store.Register(invitation.Secret, Guid.NewGuid().ToString("D"), "Other", "user@example.com", NewPublicKey()));
        Assert.Single(store.List());
    }

    [Fact]
    public void WrongSecretIsRefusedAndLeavesTheInvitationUsable()
    {
        var store = new MobileDevicePairingStore(directory);
        var invitation = store.CreateInvitation(TimeSpan.FromMinutes(5));
        var deviceId = Guid.NewGuid().ToString("D");

        Assert.Throws<MobilePairingException>(() =>
            store.Register(invitation.Secret + "x", deviceId, "Phone", "user@example.com", NewPublicKey()));
        Assert.Null(store.Find(deviceId));

        store.Register(invitation.Secret, deviceId, "Phone", "user@example.com", NewPublicKey());
        Assert.NotNull(store.Find(deviceId));
    }

    [Fact]
    public void ExpiredInvitationIsRefused()
    {
        var store = new MobileDevicePairingStore(directory);
        var invitation = store.CreateInvitation(TimeSpan.FromSeconds(-1));

        var expired = Assert.Throws<MobilePairingException>(() =>
            store.Register(invitation.Secret, Guid.NewGuid().ToString("D"), "Phone", "user@example.com", NewPublicKey()));
        var again = Assert.Throws<MobilePairingException>(() =>
            store.Register(invitation.Secret, Guid.NewGuid().ToString("D"), "Phone", "user@example.com", NewPublicKey()));

        Assert.NotEqual(expired.Message, again.Message);
        Assert.Empty(store.List());
    }

    [Fact]
    public void DeviceWithoutAGuidIdOrAP256KeyIsRefused()
    {
        var store = new MobileDevicePairingStore(directory);
        var invitation = store.CreateInvitation(TimeSpan.FromMinutes(5));
        using var p384 = ECDsa.Create(ECCurve.NamedCurves.nistP384);

        Assert.Throws<MobilePairingException>(() =>
            store.Register(invitation.Secret, "phone-1", "Phone", "user@example.com", NewPublicKey()));
        Assert.Throws<MobilePairingException>(() =>
            store.Register(invitation.Secret, Guid.NewGuid().ToString("D"), "Phone", "user@example.com",
                Base64Url.Encode(p384.ExportSubjectPublicKeyInfo())));
        Assert.Empty(store.List());
    }

    private static string NewPublicKey()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return Base64Url.Encode(key.ExportSubjectPublicKeyInfo());
    }
}
