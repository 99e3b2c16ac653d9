using System.Text.Json;

namespace KantaiCommsRoom.Windows.Browser;

/// <summary>
/// One frame-rate reading for the FPS overlay; Degraded when the game draws clearly below 60.
/// </summary>
public sealed record GameFrameRateReading(string Text, bool Degraded);

/// <summary>
/// Counts the game's animation frames (F7): a read-only script in the game frames counts
/// requestAnimationFrame callbacks for one second, and the frame that draws on a canvas gives the
/// reading. Runs until cancelled.
/// </summary>
public static class GameFrameRateProbe
{
    private const double DegradedBelowFps = 45.0;
    private static readonly TimeSpan Pause = TimeSpan.FromMilliseconds(500);

    private const string CountFramesExpression =
        """
        new Promise((resolve) => {
          let frames = 0;
          let start = -1;
          const step = (now) => {
            if (start < 0) {
              start = now;
            } else {
              frames++;
            }
            if (start >= 0 && now - start >= 1000) {
              resolve(JSON.stringify({ frames, ms: now - start, canvas: !!document.querySelector('canvas') }));
              return;
            }
            window.requestAnimationFrame(step);
          };
          window.requestAnimationFrame(step);
        })
        """;

    public static async Task RunAsync(
        V8ExecutionProfileObserver observer,
        Action<GameFrameRateReading> onReading,
        CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            var result = await observer.EvaluateReadOnlyExpressionAsync(CountFramesExpression, reportDiagnostics: false)
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            onReading(Read(result?.ResultJson));
            await Task.Delay(Pause, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads the observer's per-target summary ([{"target":..,"result":{frames,ms,canvas}}]); a
    /// frame with a canvas wins over one without, and no usable result gives "FPS --".
    /// </summary>
    internal static GameFrameRateReading Read(string? summaryJson)
    {
        double? best = null;
        var bestHasCanvas = false;
        try
        {
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(summaryJson) ? "[]" : summaryJson);
            if (document.RootElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var target in document.RootElement.EnumerateArray())
                {
                    if (!target.TryGetProperty("result", out var result)
                        || result.ValueKind != JsonValueKind.Object
                        || !result.TryGetProperty("frames", out var frames)
                        || !result.TryGetProperty("ms", out var ms)
                        || ms.GetDouble() <= 0)
                    {
                        continue;
                    }

                    var fps = frames.GetDouble() * 1000.0 / ms.GetDouble();
                    var hasCanvas = result.TryGetProperty("canvas", out var canvas) && canvas.ValueKind == JsonValueKind.True;
                    if (best is null || (hasCanvas && !bestHasCanvas) || (hasCanvas == bestHasCanvas && fps > best))
                    {
                        best = fps;
                        bestHasCanvas = hasCanvas;
                    }
                }
            }
        }
        catch (JsonException)
        {
            best = null;
        }

        return best is { } value
            ? new GameFrameRateReading(FormattableString.Invariant($"FPS {value:0.0}"), value < DegradedBelowFps)
            : new GameFrameRateReading("FPS --", Degraded: true);
    }
}
