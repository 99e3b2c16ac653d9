using System.Net;
using KantaiCommsRoom.Core.Browser;

namespace KantaiCommsRoom.Core.Security.Sanitizer;

public sealed class RequestBodySanitizer
{
    // Not a credential, but the client version says nothing about the request.
    private const string VersionField = "api_verno";

    /// <summary>
    /// Parses a form-urlencoded request body. Fails, with no request, for an empty body or a
    /// URL outside the game API; a repeated field keeps its last value.
    /// </summary>
    public bool TrySanitize(
        ResponseClassification classification,
        string body,
        DateTimeOffset observedAt,
        out SanitizedGameRequest? request)
    {
        request = null;
        // An empty route name marks a URL outside the game API.
        if (string.IsNullOrWhiteSpace(body) || classification.RouteName.Length == 0)
        {
            return false;
        }

        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in body.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = pair.IndexOf('=');
            // The key is decoded and trimmed before the checks, so an encoded or padded secret
            // name is still dropped.
            var key = WebUtility.UrlDecode(separator < 0 ? pair : pair[..separator]).Trim();
            // The version field is dropped whatever its letter case.
            if (key.Length == 0
                || SecretFieldNames.IsSecret(key)
                || string.Equals(key, VersionField, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A pair with no '=' keeps the field with an empty value. UrlDecode also turns '+'
            // into a space.
            fields[key] = separator < 0 ? string.Empty : WebUtility.UrlDecode(pair[(separator + 1)..]);
        }

        // A body whose fields were all dropped still gives a request, with no fields.
        request = new SanitizedGameRequest(classification.RouteName, classification.Kind, observedAt, fields);
        return true;
    }
}
