using System.Net;
using System.Text.RegularExpressions;

namespace KantaiCommsRoom.Core.Security.Redaction;

/// <summary>
/// Masks credential values (the api token and other token-like fields) in free text: JSON
/// members, and key=value pairs of URLs, form bodies and log lines. Everything else is kept.
/// </summary>
public sealed partial class Redactor
{
    private const string Mask = "***";

    public string Redact(string text)
    {
        // Null or empty text is returned as it is.
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        // JSON members are handled first. A secret string or bare value becomes a quoted mask, and
        // the key and spacing are kept.
        var masked = JsonMember().Replace(text, match => SecretFieldNames.IsSecret(match.Groups["key"].Value)
            ? match.Groups["head"].Value + "\"" + Mask + "\""
            : match.Value);
        // Empty values stay as they are. The key is URL-decoded before the check, so api%5Ftoken
        // is caught too.
        return KeyValuePair().Replace(masked, match => match.Groups["value"].Length > 0
            && SecretFieldNames.IsSecret(WebUtility.UrlDecode(match.Groups["key"].Value))
                ? match.Groups["key"].Value + "=" + Mask
                : match.Value);
    }

    /// <summary>
    /// The key is 1 to 128 characters with no quote or backslash.
    /// </summary>
    [GeneratedRegex("""(?<head>"(?<key>[^"\\]{1,128})"\s*:\s*)(?<value>"(?:[^"\\]|\\.)*"|[^\s,{}\[\]"]+)""")]
    private static partial Regex JsonMember();

    // A value ends where a URL query or a form field would: it never runs over '?', so a key in
    // the query of a URL that is itself a value is still seen.
    [GeneratedRegex("""(?<key>[A-Za-z0-9_.%\-]+)=(?<value>[^&?\s"'<>#]*)""")]
    private static partial Regex KeyValuePair();
}
