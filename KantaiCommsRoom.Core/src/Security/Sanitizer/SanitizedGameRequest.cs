using System.Globalization;
using KantaiCommsRoom.Core.Browser;

namespace KantaiCommsRoom.Core.Security.Sanitizer;

/// <summary>
/// The fields of one game API request, decoded, with credentials removed.
/// </summary>
public sealed record SanitizedGameRequest(
    string RouteName,
    KancolleResponseKind Kind,
    DateTimeOffset ObservedAt,
    IReadOnlyDictionary<string, string> Fields)
{
    /// <summary>
    /// The value is 0 when the field is missing or is not an integer. The culture is invariant, and
    /// a leading sign and whitespace are allowed.
    /// </summary>
    public bool TryGetInt(string key, out int value)
    {
        value = 0;
        return Fields.TryGetValue(key, out var text)
            && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }
}
