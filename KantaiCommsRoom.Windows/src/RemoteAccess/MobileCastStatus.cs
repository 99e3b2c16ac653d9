namespace KantaiCommsRoom.Windows.RemoteAccess;

/// <summary>
/// Running means the host is serving; Starting means it has been asked to run and is not serving
/// yet. Url is the phone's address while the host runs.
/// </summary>
public sealed record MobileCastStatus(bool Running, bool Starting, string? Url, string Message);
