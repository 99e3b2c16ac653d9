using System.Text.Json;

namespace KantaiCommsRoom.Core.Kancolle.Parsers;

/// <summary>
/// An enemy air raid on the land bases (api_destruction_battle of a node response). LostKind is
/// api_lost_kind: 1 resources lost, 2 resources and air bases damaged, 3 air bases damaged,
/// 4 no damage. BaseHps and BaseMaxHps are the bases' hit points after the raid.
/// </summary>
public sealed record DestructionBattleSummary(
    int LostKind,
    IReadOnlyList<int> BaseHps,
    IReadOnlyList<int> BaseMaxHps);

/// <summary>
/// Reads the land-base air raid from a map node response; a response without one gives false.
/// </summary>
public static class DestructionBattleParser
{
    /// <summary>
    /// Responses may start with this marker before the JSON. It is removed only when it is at the
    /// very start.
    /// </summary>
    private const string ResponsePrefix = "svdata=";

    public static bool TryParse(string body, out DestructionBattleSummary summary)
    {
        // The summary stays null on every false return, so callers must check the result first.
        summary = null!;
        var json = body.StartsWith(ResponsePrefix, StringComparison.Ordinal) ? body[ResponsePrefix.Length..] : body;
        try
        {
            using var document = JsonDocument.Parse(json);
            // The raid has to be an object under an api_data object. A missing or null raid means
            // the node had none and gives false.
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("api_data", out var data)
                || data.ValueKind != JsonValueKind.Object
                || !data.TryGetProperty("api_destruction_battle", out var raid)
                || raid.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // A missing or non-numeric api_lost_kind gives 0, which is none of the listed kinds.
            summary = new DestructionBattleSummary(
                raid.TryGetProperty("api_lost_kind", out var lost) && lost.ValueKind == JsonValueKind.Number ? lost.GetInt32() : 0,
                Ints(raid, "api_f_nowhps"),
                Ints(raid, "api_f_maxhps"));
            return true;
        }
        catch (JsonException)
        {
            // Malformed JSON gives false instead of throwing.
            return false;
        }
    }

    /// <summary>
    /// Non-number entries are skipped, so a later hit point can move to an earlier index. A missing
    /// array gives an empty list.
    /// </summary>
    private static int[] Ints(JsonElement element, string name) =>
        element.TryGetProperty(name, out var values) && values.ValueKind == JsonValueKind.Array
            ? values.EnumerateArray().Where(static value => value.ValueKind == JsonValueKind.Number).Select(static value => value.GetInt32()).ToArray()
            : [];
}
