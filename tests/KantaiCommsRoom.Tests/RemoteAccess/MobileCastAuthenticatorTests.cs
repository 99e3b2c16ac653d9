using System.Security.Cryptography;
using KantaiCommsRoom.Windows.RemoteAccess;

namespace KantaiCommsRoom.Tests.RemoteAccess;

public sealed class MobileCastAuthenticatorTests : IDisposable
{
    private const string Login = "user@example.com";
    private readonly string directory = Path.Combine(Path.GetTempPath(), "kcr-auth-" + Guid.NewGuid().ToString("N"));
    private readonly ECDsa deviceKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly MobileDevicePairingStore store;
    private readonly string deviceId = Guid.NewGuid().ToString("D");

    public MobileCastAuthenticatorTests()
    {
        store = new MobileDevicePairingStore(directory);
        var invitation = store.CreateInvitation(TimeSpan.FromMinutes(5));
        store.Register(invitation.Secret, deviceId, "Phone", Login, Base64Url.Encode(deviceKey.ExportSubjectPublicKeyInfo()));
    }

    public void Dispose()
    {
        deviceKey.Dispose();
        if (Directory.Exists(directory))
        {
            Directory.Delete(directory, recursive: true);
        }
    }

    [Fact]
    public void SignedChallengeBuysOneTicketForTheSameLogin()
    {
        var authenticator = new MobileCastAuthenticator(store);
        var challenge = authenticator.CreateChallenge(deviceId, Login);

        var ticket = authenticator.Verify(deviceId, challenge.ChallengeId, Sign(deviceKey, challenge));

        Assert.True(authenticator.TryConsumeTicket(ticket, Login, out var ticketDevice));
        Assert.Equal(deviceId, ticketDevice);
        Assert.False(authenticator.TryConsumeTicket(ticket, Login, out _));
    }

    [Fact]
    public void TicketIsRefusedToAnotherLogin()
    {
        var authenticator = new MobileCastAuthenticator(store);
        var challenge = authenticator.CreateChallenge(deviceId, Login);
        var ticket = authenticator.Verify(deviceId, challenge.ChallengeId, Sign(deviceKey, challenge));

        Assert.False(authenticator.TryConsumeTicket(ticket, "other@example.com", out _));
    }

    [Fact]
    public void WrongSignatureIsRefusedAndSpendsTheChallenge()
    {
        var authenticator = new MobileCastAuthenticator(store);
        var challenge = authenticator.CreateChallenge(deviceId, Login);
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        Assert.Throws<MobileAuthenticationException>(() =>
            authenticator.Verify(deviceId, challenge.ChallengeId, Sign(otherKey, challenge)));
        Assert.Throws<MobileAuthenticationException>(() =>
            authenticator.Verify(deviceId, challenge.ChallengeId, Sign(deviceKey, challenge)));
    }

    [Theory]
    [InlineData(null, "other@example.com")]
    [InlineData("6f1d3a52-0000-4000-8000-000000000000", Login)]
    public void ChallengeIsRefusedToAnUnpairedDeviceOrAnotherLogin(string? otherDevice, string login)
    {
        var authenticator = new MobileCastAuthenticator(store);

        Assert.Throws<MobileAuthenticationException>(() => authenticator.CreateChallenge(otherDevice ?? deviceId, login));
    }

    [Fact]
    public void RevokedDeviceCannotAnswerItsChallenge()
    {
        var authenticator = new MobileCastAuthenticator(store);
        var challenge = authenticator.CreateChallenge(deviceId, Login);
        store.RevokeAll();

        Assert.Throws<MobileAuthenticationException>(() =>
            authenticator.Verify(deviceId, challenge.ChallengeId, Sign(deviceKey, challenge)));
    }

    private static string Sign(ECDsa key, MobileAuthChallenge challenge) =>
        Base64Url.Encode(key.SignData(
            Base64Url.Decode(challenge.Challenge),
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
}
