namespace KantaiCommsRoom.Windows.RemoteAccess;

/// <summary>
/// An HTTPS invitation URL for the phone page and the UTC time it stops being accepted.
/// </summary>
public sealed record MobilePairingLink(string Url, DateTimeOffset ExpiresAt);
