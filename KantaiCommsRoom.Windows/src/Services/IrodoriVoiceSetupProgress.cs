namespace KantaiCommsRoom.Windows.Services;

/// <summary>
/// A status line and the overall percentage (0-100) of the voice pack setup.
/// </summary>
public sealed record IrodoriVoiceSetupProgress(string Message, double Percent);

/// <summary>
/// InstalledBytes is the sum of the manifest's file sizes, not a size measured on disk.
/// </summary>
public sealed record IrodoriVoiceSetupResult(string PackVersion, long InstalledBytes);
