namespace KantaiCommsRoom.Core.Security;

/// <summary>
/// Field names whose values are credentials: the game's api_token and anything else named like a
/// token, password or secret. Names are compared decoded and case-insensitively.
/// </summary>
internal static class SecretFieldNames
{
    private static readonly string[] Markers = ["token", "password", "secret"];

    /// <summary>
    /// This is a substring match, so any name that contains a marker anywhere, such as api_token,
    /// counts as secret.
    /// </summary>
    public static bool IsSecret(string name)
        => Markers.Any(marker => name.Contains(marker, StringComparison.OrdinalIgnoreCase));
}
