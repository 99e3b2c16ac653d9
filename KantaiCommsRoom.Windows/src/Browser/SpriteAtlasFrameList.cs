using System.Text.Json;
using KantaiCommsRoom.Core.Battle.Presentation;

namespace KantaiCommsRoom.Windows.Browser;

/// <summary>
/// The frame list that comes with a game sprite atlas (TexturePacker's "frames" object: each
/// frame name with its x, y, w and h in the atlas image). Rotated frames are left out, since
/// cutting them would need a turn the game draws itself.
/// </summary>
internal static class SpriteAtlasFrameList
{
    public static IReadOnlyDictionary<string, BattleVisualTextureFrame> Parse(byte[] json)
    {
        var result = new Dictionary<string, BattleVisualTextureFrame>(StringComparer.Ordinal);
        using var document = JsonDocument.Parse(json);
        // A root that is not an object, or has no "frames" object, gives an empty map. Malformed
        // JSON still throws from JsonDocument.Parse.
        if (document.RootElement.ValueKind != JsonValueKind.Object
            || !document.RootElement.TryGetProperty("frames", out var frames)
            || frames.ValueKind != JsonValueKind.Object)
        {
            return result;
        }

        foreach (var property in frames.EnumerateObject())
        {
            if (property.Value.ValueKind != JsonValueKind.Object
                || !property.Value.TryGetProperty("frame", out var frame)
                || frame.ValueKind != JsonValueKind.Object
                || (property.Value.TryGetProperty("rotated", out var rotated) && rotated.ValueKind == JsonValueKind.True))
            {
                continue;
            }

            var rectangle = new BattleVisualTextureFrame(
                ReadInt(frame, "x"),
                ReadInt(frame, "y"),
                ReadInt(frame, "w"),
                ReadInt(frame, "h"));
            // ReadInt returns -1 for a missing, non-numeric or out-of-Int32 value, so such frames
            // fail here. Zero-size frames are dropped as well.
            if (rectangle is { X: >= 0, Y: >= 0, Width: > 0, Height: > 0 })
            {
                // A repeated frame name keeps the last valid one.
                result[property.Name] = rectangle;
            }
        }

        return result;
    }

    private static int ReadInt(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)
            ? number
            : -1;
}
