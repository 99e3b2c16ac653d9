using System.Security.Cryptography;

namespace KantaiCommsRoom.Windows.RemoteAccess;

/// <summary>
/// Challenge and response for paired devices: the phone signs the challenge bytes with its P-256
/// key (ECDSA SHA-256, the 64-byte r||s form WebCrypto produces), and a good signature buys one
/// cast ticket. Challenges and tickets are single use, short-lived and bound to the Tailscale
/// login that asked for the challenge.
/// </summary>
internal sealed class MobileCastAuthenticator
{
    private static readonly TimeSpan ChallengeLifetime = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan TicketLifetime = TimeSpan.FromSeconds(30);
    private readonly MobileDevicePairingStore _store;
    private readonly object _sync = new();
    private readonly Dictionary<string, PendingChallenge> _challenges = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PendingTicket> _tickets = new(StringComparer.Ordinal);

    public MobileCastAuthenticator(MobileDevicePairingStore store)
    {
        _store = store;
    }

    public MobileAuthChallenge CreateChallenge(string deviceId, string tailscaleLogin)
    {
        var device = _store.Find(deviceId ?? string.Empty);
        if (device is null || !string.Equals(device.TailscaleLogin, tailscaleLogin, StringComparison.Ordinal))
        {
            throw new MobileAuthenticationException("この端末は登録されていません。");
        }
        var challenge = new MobileAuthChallenge(
            Base64Url.Encode(RandomNumberGenerator.GetBytes(16)),
            Base64Url.Encode(RandomNumberGenerator.GetBytes(32)),
            DateTimeOffset.UtcNow.Add(ChallengeLifetime));
        lock (_sync)
        {
            Prune(DateTimeOffset.UtcNow);
            _challenges[challenge.ChallengeId] = new PendingChallenge(deviceId!, tailscaleLogin, challenge.Challenge, challenge.ExpiresAt);
        }
        return challenge;
    }

    public string Verify(string deviceId, string challengeId, string signature)
    {
        PendingChallenge? pending;
        lock (_sync)
        {
            // Removed before the check, so a challenge is spent by any answer, right or wrong.
            _challenges.Remove(challengeId ?? string.Empty, out pending);
        }
        if (pending is null || pending.ExpiresAt <= DateTimeOffset.UtcNow ||
            !string.Equals(pending.DeviceId, deviceId, StringComparison.Ordinal))
        {
            throw new MobileAuthenticationException("認証の有効期限が切れました。もう一度接続してください。");
        }
        var device = _store.Find(deviceId)
            ?? throw new MobileAuthenticationException("この端末は登録されていません。");
        if (!IsValidSignature(device.PublicKeySpki, pending.Challenge, signature))
        {
            throw new MobileAuthenticationException("端末の署名を確認できません。");
        }
        var ticket = Base64Url.Encode(RandomNumberGenerator.GetBytes(32));
        lock (_sync)
        {
            _tickets[ticket] = new PendingTicket(deviceId, pending.TailscaleLogin, DateTimeOffset.UtcNow.Add(TicketLifetime));
        }
        return ticket;
    }

    public bool TryConsumeTicket(string ticket, string tailscaleLogin, out string deviceId)
    {
        PendingTicket? pending;
        lock (_sync)
        {
            _tickets.Remove(ticket, out pending);
        }
        deviceId = pending?.DeviceId ?? string.Empty;
        return pending is not null &&
               pending.ExpiresAt > DateTimeOffset.UtcNow &&
               string.Equals(pending.TailscaleLogin, tailscaleLogin, StringComparison.Ordinal);
    }

    private static bool IsValidSignature(string publicKeySpki, string challenge, string signature)
    {
        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Base64Url.Decode(publicKeySpki), out _);
            return key.VerifyData(
                Base64Url.Decode(challenge),
                Base64Url.Decode(signature ?? string.Empty),
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException)
        {
            return false;
        }
    }

    private void Prune(DateTimeOffset now)
    {
        foreach (var expired in _challenges.Where(item => item.Value.ExpiresAt <= now).Select(item => item.Key).ToArray())
        {
            _challenges.Remove(expired);
        }
        foreach (var expired in _tickets.Where(item => item.Value.ExpiresAt <= now).Select(item => item.Key).ToArray())
        {
            _tickets.Remove(expired);
        }
    }

    private sealed record PendingChallenge(string DeviceId, string TailscaleLogin, string Challenge, DateTimeOffset ExpiresAt);

    private sealed record PendingTicket(string DeviceId, string TailscaleLogin, DateTimeOffset ExpiresAt);
}

/// <summary>
/// The phone signs the base64url-decoded Challenge bytes and answers with ChallengeId.
/// </summary>
internal sealed record MobileAuthChallenge(string ChallengeId, string Challenge, DateTimeOffset ExpiresAt);

internal sealed class MobileAuthenticationException : Exception
{
    public MobileAuthenticationException(string message) : base(message)
    {
    }
}
