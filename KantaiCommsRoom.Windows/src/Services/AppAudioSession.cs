namespace KantaiCommsRoom.Windows.Services;

/// <summary>Identifies this application's own audio stream so capture can exclude it without
/// touching any other process. Well-known fixed value (never randomised per run) and exposed as
/// both GUID and the braced uppercase string WASAPI's <c>SessionId</c> uses — they must match
/// textually.</summary>
public static class AppAudioSession
{
    public static readonly Guid SessionGuid = new("8F1C41D3-6BE0-4B7A-9C5D-52A3B1E0C7A4");
    /// <summary>
    /// Guid.ToString() gives lowercase without braces by default, so it is braced and uppercased
    /// here to match exactly.
    /// </summary>
    public static readonly string SessionGuidText = "{" + SessionGuid.ToString().ToUpperInvariant() + "}";
}
