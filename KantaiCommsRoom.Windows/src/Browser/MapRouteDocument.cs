/*
 * Parses a node map's info JSON into a plain record of background frame names, spots by cell
 * number, start points and per-colour marker offsets, and round-trips that record as JSON.
 * ParseInfo reads the game's raw JSON and skips malformed spots instead of failing. ToJson and
 * FromJson store and restore the parsed record itself.
 */
using System.Globalization;
using System.Text.Json;

namespace KantaiCommsRoom.Windows.Browser;

/// <summary>
/// What a node map's info JSON says about the map, without its images: the frames of
/// the image atlas that make the background, the spots by cell number (a spot with no route line
/// to it is a start point) and the marker offsets by cell and colour.
/// </summary>
public sealed record MapRouteDocument(
    IReadOnlyList<string> BackgroundFrames,
    IReadOnlyDictionary<int, MapRoutePoint> Spots,
    IReadOnlyList<MapRoutePoint> StartPoints,
    IReadOnlyDictionary<int, IReadOnlyDictionary<int, MapRoutePoint>> MarkerOffsets)
{
    /// <summary>
    /// Web defaults write camelCase names and read names case-insensitively, so bytes from ToJson
    /// read back through FromJson.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Reads the game's info JSON ("bg" frame names, "spots" with no, x, y, an optional "line" and
    /// optional "offsets" by colour number); null when it holds no spot.
    /// </summary>
    public static MapRouteDocument? ParseInfo(byte[] json)
    {
        // Text that is not valid JSON throws here. Only shape problems below lead to null or to
        // skipped entries.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("spots", out var spotsElement)
            || spotsElement.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var spots = new Dictionary<int, MapRoutePoint>();
        var starts = new List<MapRoutePoint>();
        var offsets = new Dictionary<int, IReadOnlyDictionary<int, MapRoutePoint>>();
        foreach (var spot in spotsElement.EnumerateArray())
        {
            // A spot without an integer "no" or numeric "x" and "y" is dropped; a quoted number
            // such as "3" fails because the kind must be Number.
            if (spot.ValueKind != JsonValueKind.Object
                || !TryReadInt(spot, "no", out var no)
                || !TryReadDouble(spot, "x", out var x)
                || !TryReadDouble(spot, "y", out var y))
            {
                continue;
            }

            var point = new MapRoutePoint(x, y);
            // A repeated cell number keeps the last spot's point, but each copy without a line is
            // still added to the start points.
            spots[no] = point;
            // Only a missing or null "line" marks a start point; any other value, even an empty
            // object, counts as a route line.
            if (!spot.TryGetProperty("line", out var line) || line.ValueKind == JsonValueKind.Null)
            {
                starts.Add(point);
            }

            if (spot.TryGetProperty("offsets", out var offsetElement) && offsetElement.ValueKind == JsonValueKind.Object)
            {
                var byColor = new Dictionary<int, MapRoutePoint>();
                foreach (var offset in offsetElement.EnumerateObject())
                {
                    // Colour keys must parse as integers; a key like "red", or an offset without
                    // numeric x and y, is skipped.
                    if (int.TryParse(offset.Name, NumberStyles.Integer, CultureInfo.InvariantCulture, out var colorNo)
                        && offset.Value.ValueKind == JsonValueKind.Object
                        && TryReadDouble(offset.Value, "x", out var dx)
                        && TryReadDouble(offset.Value, "y", out var dy))
                    {
                        byColor[colorNo] = new MapRoutePoint(dx, dy);
                    }
                }

                // A cell whose offsets all failed gets no entry, so MarkerOffsets only has cells
                // with at least one usable offset.
                if (byColor.Count > 0)
                {
                    offsets[no] = byColor;
                }
            }
        }

        // A "spots" array with no usable spot gives null, the same as a missing array.
        if (spots.Count == 0)
        {
            return null;
        }

        // Each "bg" item is a bare frame name or an object whose "img" string is taken; other
        // items are dropped, and a missing "bg" gives an empty list.
        var background = root.TryGetProperty("bg", out var bg) && bg.ValueKind == JsonValueKind.Array
            ? bg.EnumerateArray()
                .Select(item => item.ValueKind == JsonValueKind.String
                    ? item.GetString()
                    : item.ValueKind == JsonValueKind.Object && item.TryGetProperty("img", out var img) && img.ValueKind == JsonValueKind.String
                        ? img.GetString()
                        : null)
                .OfType<string>()
                .ToArray()
            : [];
        return new MapRouteDocument(background, spots, starts, offsets);
    }

    public byte[] ToJson() => JsonSerializer.SerializeToUtf8Bytes(this, JsonOptions);

    public static MapRouteDocument? FromJson(byte[] json) => JsonSerializer.Deserialize<MapRouteDocument>(json, JsonOptions);

    private static bool TryReadInt(JsonElement element, string name, out int value)
    {
        value = 0;
        return element.TryGetProperty(name, out var property)
            && property.ValueKind == JsonValueKind.Number
            && property.TryGetInt32(out value);
    }

    private static bool TryReadDouble(JsonElement element, string name, out double value)
    {
        value = 0;
        return element.TryGetProperty(name, out var property)
            && property.ValueKind == JsonValueKind.Number
            && property.TryGetDouble(out value);
    }
}

public readonly record struct MapRoutePoint(double X, double Y);
