/*
 * Immutable record holding one platform's update settings; Kind defaults to "velopack", other
 * strings to empty rather than null.
 */
using System.Text.Json.Serialization;

namespace KantaiCommsRoom.Windows.Services;

public sealed record AppUpdatePlatformManifest
{
    public string Kind { get; init; } = "velopack";
    public string SourceUrl { get; init; } = string.Empty;
    public string Channel { get; init; } = string.Empty;
    public string Notes { get; init; } = string.Empty;
}
