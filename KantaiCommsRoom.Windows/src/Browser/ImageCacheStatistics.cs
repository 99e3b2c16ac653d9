namespace KantaiCommsRoom.Windows.Browser;

/// <summary>
/// What the received-image cache holds right now.
/// </summary>
public sealed record ImageCacheStatistics(int ValidImages);
