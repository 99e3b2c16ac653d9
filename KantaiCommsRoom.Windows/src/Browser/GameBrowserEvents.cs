/*
 * Immutable event payloads describing observed web responses, network routes, body-fetch failures,
 * diagnostics, client versions, probe results and cached images, plus a lock-guarded set of
 * pending image URLs. The payload classes only copy their constructor arguments into get-only
 * properties. PendingImageCacheNotifications is filled by Queue and emptied by DrainResolved,
 * which share the set through one lock.
 */
using KantaiCommsRoom.Core.Browser;
using KantaiCommsRoom.Core.Security.Sanitizer;

namespace KantaiCommsRoom.Windows.Browser;

/// <summary>
/// Arguments are stored without validation, so a handler sees exactly what the raiser passed,
/// including any null strings.
/// </summary>
public sealed class ObservedWebResponseEventArgs : EventArgs
{
    /// <summary>
    /// The URL passed in as safeUrl is exposed as SafeUrl; request, redacted body and timestamp are
    /// optional, defaulting to null, empty and zero.
    /// </summary>
    public ObservedWebResponseEventArgs(
        string safeUrl,
        string routeName,
        string body,
        DateTimeOffset receivedAt,
        SanitizedGameRequest? request = null,
        string redactedRequestBody = "",
        long receivedTimestamp = 0)
    {
        SafeUrl = safeUrl;
        RouteName = routeName;
        Body = body;
        ReceivedAt = receivedAt;
        ReceivedTimestamp = receivedTimestamp;
        Request = request;
        RedactedRequestBody = redactedRequestBody;
    }

    public string SafeUrl { get; }

    public string RouteName { get; }

    public string Body { get; }

    public DateTimeOffset ReceivedAt { get; }

    public long ReceivedTimestamp { get; }

    public SanitizedGameRequest? Request { get; }

    public string RedactedRequestBody { get; }
}

public sealed class ObservedNetworkRouteEventArgs : EventArgs
{
    /// <summary>
    /// StatusCode is nullable, so a route can be reported without a known HTTP status.
    /// </summary>
    public ObservedNetworkRouteEventArgs(
        string source,
        int? statusCode,
        string routeName,
        KancolleResponseKind kind,
        bool shouldFetchBody,
        DateTimeOffset receivedAt)
    {
        Source = source;
        StatusCode = statusCode;
        RouteName = routeName;
        Kind = kind;
        ShouldFetchBody = shouldFetchBody;
        ReceivedAt = receivedAt;
    }

    public string Source { get; }

    public int? StatusCode { get; }

    public string RouteName { get; }

    public KancolleResponseKind Kind { get; }

    public bool ShouldFetchBody { get; }

    public DateTimeOffset ReceivedAt { get; }
}

/// <summary>
/// Carries the route, kind and reason text of a body fetch that failed, so the failure can be
/// handled without the body.
/// </summary>
public sealed class ObservedResponseBodyFetchFailedEventArgs : EventArgs
{
    public ObservedResponseBodyFetchFailedEventArgs(
        string routeName,
        KancolleResponseKind kind,
        string reason,
        DateTimeOffset receivedAt)
    {
        RouteName = routeName;
        Kind = kind;
        Reason = reason;
        ReceivedAt = receivedAt;
    }

    public string RouteName { get; }

    public KancolleResponseKind Kind { get; }

    public string Reason { get; }

    public DateTimeOffset ReceivedAt { get; }
}

public sealed class ObservedNetworkDiagnosticEventArgs : EventArgs
{
    public ObservedNetworkDiagnosticEventArgs(string message, DateTimeOffset observedAt)
    {
        Message = message;
        ObservedAt = observedAt;
    }

    public string Message { get; }

    public DateTimeOffset ObservedAt { get; }
}

public sealed class ObservedGameClientVersionEventArgs : EventArgs
{
    /// <summary>
    /// The Version instance is stored as given, with no parsing or normalization.
    /// </summary>
    public ObservedGameClientVersionEventArgs(Version version, string source, DateTimeOffset observedAt)
    {
        Version = version;
        Source = source;
        ObservedAt = observedAt;
    }

    public Version Version { get; }

    public string Source { get; }

    public DateTimeOffset ObservedAt { get; }
}

public sealed class PixiProbeResultEventArgs : EventArgs
{
    public PixiProbeResultEventArgs(
        string expression,
        string resultJson,
        string error,
        DateTimeOffset observedAt,
        IReadOnlyList<string>? stateMessages = null)
    {
        Expression = expression;
        ResultJson = resultJson;
        Error = error;
        ObservedAt = observedAt;
        // A null list becomes an empty collection, so StateMessages is never null and handlers can
        // enumerate it without a check.
        StateMessages = stateMessages ?? [];
    }

    public string Expression { get; }

    public string ResultJson { get; }

    public string Error { get; }

    public DateTimeOffset ObservedAt { get; }

    public IReadOnlyList<string> StateMessages { get; }
}

public sealed class ObservedImageCachedEventArgs : EventArgs
{
    public ObservedImageCachedEventArgs(string normalizedPath, DateTimeOffset observedAt)
    {
        NormalizedPath = normalizedPath;
        ObservedAt = observedAt;
    }

    public string NormalizedPath { get; }

    public DateTimeOffset ObservedAt { get; }
}

/// <summary>
/// A bounded set of raw URLs that is filled by Queue and drained by DrainResolved; both use the
/// gate lock, so they may run on different threads.
/// </summary>
internal sealed class PendingImageCacheNotifications
{
    private const int MaximumPendingUrls = 4096;

    private readonly Lock gate = new();
    /// <summary>
    /// Ordinal comparison means only byte-identical URLs collapse; queueing "a" twice keeps one
    /// entry, while URLs differing only in case stay separate.
    /// </summary>
    private readonly HashSet<string> urls = new(StringComparer.Ordinal);

    public void Queue(string rawUrl)
    {
        lock (gate)
        {
            // When the cap is reached, the whole set is cleared before the new URL is added, so
            // the count drops from 4096 to 1 and nothing from before the clear will be drained.
            if (urls.Count >= MaximumPendingUrls)
            {
                // WebResourceResponseReceived can outpace WpfCacheHandler when images are
                // heavily transformed. Cache-backed resources are idempotent, so dropping the
                // integration queue avoids growing without bound while the next requests retry.
                urls.Clear();
            }

            urls.Add(rawUrl);
        }
    }

    /// <summary>
    /// The set is copied under the lock, then the predicate runs outside it so slow checks never
    /// block Queue, and only the URLs judged resolved are removed. For example, with {a, b, c} and
    /// only b resolved, it returns [b] and leaves {a, c}.
    /// </summary>
    public IReadOnlyList<string> DrainResolved(Func<string, bool> isResolved)
    {
        ArgumentNullException.ThrowIfNull(isResolved);

        string[] snapshot;
        lock (gate)
        {
            snapshot = urls.ToArray();
        }

        string[] resolved = snapshot.Where(isResolved).ToArray();
        if (resolved.Length == 0)
        {
            // Nothing matched, so the second lock is skipped and the set is left unchanged.
            return [];
        }

        lock (gate)
        {
            foreach (string url in resolved)
            {
                // A URL queued between the two locks was not in the snapshot and stays queued for
                // a later drain.
                urls.Remove(url);
            }
        }

        return resolved;
    }
}
