// Stand-in for the anonymous statistics server (https://statistics.example/api/statistics/v1/events),
// which cannot be reached from here. It takes the client's batches on loopback, answers from what it
// receives, and appends each accepted event as one JSON line to a file.
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace KantaiCommsRoom.LocalServices;

public static class StatisticsEndpoints
{
    /// <summary>
    /// POST /api/statistics/v1/events: 413 for a body over <paramref name="maxBodyBytes"/>, 400 for a
    /// body that is not an envelope with an events array, 422 for a schema version other than 1,
    /// 503 while <paramref name="isUnavailable"/> says so, else 200 with the accepted count.
    /// </summary>
    public static void MapStatisticsEndpoints(
        this WebApplication app,
        string eventsFilePath,
        int maxBodyBytes = 64 * 1024,
        Func<bool>? isUnavailable = null)
    {
        var fileGate = new SemaphoreSlim(1, 1);
        app.MapPost("/api/statistics/v1/events", async (HttpRequest request) =>
        {
            if (isUnavailable?.Invoke() == true)
            {
                return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
            }

            using var buffer = new MemoryStream();
            await request.Body.CopyToAsync(buffer);
            if (buffer.Length > maxBodyBytes)
            {
                return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
            }

            JsonDocument envelope;
            try
            {
                envelope = JsonDocument.Parse(buffer.ToArray());
            }
            catch (JsonException)
            {
                return Results.BadRequest();
            }

            using (envelope)
            {
                var root = envelope.RootElement;
                if (root.ValueKind != JsonValueKind.Object
                    || !root.TryGetProperty("events", out var events)
                    || events.ValueKind != JsonValueKind.Array)
                {
                    return Results.BadRequest();
                }
                if (!root.TryGetProperty("schema_version", out var version) || version.ValueKind != JsonValueKind.Number || version.GetInt32() != 1)
                {
                    return Results.UnprocessableEntity();
                }

                var lines = events.EnumerateArray().Select(item => item.GetRawText() + "\n").ToArray();
                await fileGate.WaitAsync();
                try
                {
                    await File.AppendAllTextAsync(eventsFilePath, string.Concat(lines));
                }
                finally
                {
                    fileGate.Release();
                }
                return Results.Json(new { accepted = lines.Length });
            }
        });
    }
}
