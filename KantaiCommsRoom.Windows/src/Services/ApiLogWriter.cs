/*
 * Turns each API response into a JSONL record and hands it to a queued writer, which appends it to
 * a file named after the response's local receive date, as api-yyyyMMdd.jsonl. Enqueue computes
 * the route, a sequence number and the file path at once. The record itself, including the
 * response body from bodyFactory, is built lazily by the callback that the queued writer runs.
 */
using System.IO;
using System.Text.Json;
using KantaiCommsRoom.Core.Storage;

namespace KantaiCommsRoom.Windows.Services;

/// <summary>Writes one JSONL record per KanColle API response into a daily file
/// under the given directory.</summary>
public sealed class ApiLogWriter : IAsyncDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new();
    private readonly string directory;
    private readonly QueuedJsonlFileWriter queuedWriter = new(JsonOptions);
    /// <summary>
    /// The counter is shared across all daily files and starts records at 1; Interlocked makes
    /// concurrent Enqueue calls get distinct numbers.
    /// </summary>
    private int sequence;

    public ApiLogWriter(string directory)
    {
        this.directory = directory;
        Directory.CreateDirectory(directory);
    }

    public void Write(DateTimeOffset receivedAt, string rawUrl, string redactedRequestBody, string body)
        => Enqueue(receivedAt, rawUrl, redactedRequestBody, () => body);

    public void Enqueue(DateTimeOffset receivedAt, string rawUrl, string redactedRequestBody, Func<string> bodyFactory)
    {
        try
        {
            string route = ExtractRoute(rawUrl);
            int seq = Interlocked.Increment(ref sequence);
            string day = receivedAt.ToLocalTime().ToString("yyyyMMdd");
            string file = Path.Combine(directory, $"api-{day}.jsonl");
            // bodyFactory is called inside this callback, not here, so an exception it throws is
            // not caught by this method's catch.
            queuedWriter.Enqueue(
                file,
                () => new ApiLogRecord("kcr.api-log.v1", receivedAt, seq, route,
                    string.IsNullOrEmpty(redactedRequestBody) ? null : redactedRequestBody,
                    bodyFactory()));
        }
        catch
        {
            // Logging failures must never break the API flow.
        }
    }

    public ValueTask FlushAsync() => queuedWriter.FlushAsync();

    public ValueTask DisposeAsync() => queuedWriter.DisposeAsync();

    /// <summary>
    /// For "/kcsapi/api_port/port?x=1" the part after the marker is "api_port/port", and the result
    /// is "api_port_port". Without the marker, the whole URL minus any query is used.
    /// </summary>
    private static string ExtractRoute(string rawUrl)
    {
        int index = rawUrl.IndexOf("/kcsapi/", StringComparison.OrdinalIgnoreCase);
        string tail = index < 0 ? rawUrl : rawUrl[(index + "/kcsapi/".Length) ..];
        int query = tail.IndexOf('?', StringComparison.Ordinal);
        if (query >= 0)
        {
            tail = tail[..query];
        }
        return tail.Trim('/').Replace('/', '_');
    }

    /// <summary>
    /// Serialized with default System.Text.Json options, so property names appear in PascalCase; an
    /// empty request body is written as null.
    /// </summary>
    private sealed record ApiLogRecord(
        string SchemaVersion,
        DateTimeOffset ReceivedAt,
        int Sequence,
        string Route,
        string? RequestBody,
        string ResponseBody);
}
