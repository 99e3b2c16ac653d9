/*
 * Declares immutable data records for mobile device pairing and challenge-signature verification,
 * plus the entry kept for each registered device; they hold values only and define no behavior.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using KantaiCommsRoom.Core;

namespace KantaiCommsRoom.Windows.RemoteAccess;

internal sealed record PairDeviceRequest(string Secret, string DeviceId, string DisplayName, string PublicKeySpki);
internal sealed record ChallengeRequest(string DeviceId);
internal sealed record VerifyRequest(string DeviceId, string ChallengeId, string Signature);
/// <summary>
/// DateTimeOffset keeps the expiry as an absolute instant, independent of local time zone.
/// </summary>
internal sealed record MobilePairingInvitation(string Secret, DateTimeOffset ExpiresAt);

/// <summary>
/// Unlike the internal request records, this one is public; being a record, two entries with equal
/// fields compare equal.
/// </summary>
public sealed record RegisteredMobileDevice(
    string DeviceId,
    string DisplayName,
    string TailscaleLogin,
    string PublicKeySpki,
    DateTimeOffset RegisteredAt,
    DateTimeOffset LastSeenAt);
