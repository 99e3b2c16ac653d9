using System.Text.Json;
using KantaiCommsRoom.Core.Battle.Presentation;
using KantaiCommsRoom.Windows.Browser;
using KantaiCommsRoom.Windows.Services;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// Watches the game's PIXI stage while a battle segment plays: damage numbers on screen, the MISS
/// display and the phase titles. Readings come from the page's own pushes and from a poll every
/// 100 ms while the session still holds items; each is logged and handed to the session.
/// </summary>
internal static class BattleTimelinePixiDamageNumberProbe
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(100);

    public static async Task RunAsync(
        V8ExecutionProfileObserver observer,
        BattleTimelineFlowLogWriter? flowLog,
        Func<BattleTimelineCoverageSessionSnapshot?> snapshot,
        Action<PixiDamageNumberProbeObservation> onObservation,
        CancellationToken cancellationToken,
        bool detailedDiagnostics,
        string? missDisplayTextureKey,
        BattleVisualTextureFrame? missFrame,
        IReadOnlyList<BattleVisualPhaseTelopSelector> phaseTelopSelectors)
    {
        // Built once per run, so the MISS key, its frame and the telop selectors stay fixed until
        // the probe stops.
        var expression = BuildExpression(missDisplayTextureKey, missFrame, phaseTelopSelectors);
        // Pushes and polls go through the same handler.
        void OnPush(object? sender, PixiProbeResultEventArgs e) => Handle(e);

        // Subscribed before the first poll and removed in finally, so pushes are handled only
        // while the loop runs.
        observer.BattleObservationPushReceived += OnPush;
        flowLog?.WritePixiDamageNumberProbeState(snapshot(), "started", null);
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Polls only while a session exists and is not complete; otherwise the loop waits
                // tick after tick until cancelled.
                if (snapshot() is { IsComplete: false })
                {
                    var result = await observer.EvaluateReadOnlyExpressionAsync(
                        expression,
                        reportDiagnostics: false,
                        useActiveTargetCache: true).ConfigureAwait(false);
                    if (result is not null)
                    {
                        Handle(result);
                    }
                }

                // Cancellation during the delay throws OperationCanceledException, which the empty
                // catch turns into a normal stop.
                await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            observer.BattleObservationPushReceived -= OnPush;
            // The reason is "cancelled" only when the token was cancelled; any other exit, such as
            // an exception from the evaluation, logs no reason.
            flowLog?.WritePixiDamageNumberProbeState(snapshot(), "stopped", cancellationToken.IsCancellationRequested ? "cancelled" : null);
        }

        void Handle(PixiProbeResultEventArgs result)
        {
            // Readings after the session stopped being the active one are dropped.
            var session = snapshot();
            if (session is null)
            {
                return;
            }

            var observation = PixiDamageNumberProbeObservation.From(result);
            // The three flags are checked independently; the observation is still handed on when
            // there is no flow log.
            if (detailedDiagnostics && observation.ShouldCaptureRaw)
            {
                flowLog?.WritePixiDamageNumberProbeRaw(session, observation);
            }

            if (observation.ShouldWrite)
            {
                flowLog?.WritePixiDamageNumberProbe(session, observation);
            }

            if (observation.ShouldConsume)
            {
                onObservation(observation);
            }
        }
    }

    /// <summary>
    /// A read-only scan of the PIXI stage the page exposes for developer tools. Visible text that is
    /// a number counts as a damage number (dc); the MISS texture and the phase title textures are
    /// reported as active banners (ab). The result is a JSON string.
    /// </summary>
    private static string BuildExpression(
        string? missDisplayTextureKey,
        BattleVisualTextureFrame? missFrame,
        IReadOnlyList<BattleVisualPhaseTelopSelector> phaseTelopSelectors)
    {
        // Serialized as JSON so the key embeds as a quoted script string; a null key becomes an
        // empty string, which is falsy in the script and turns the MISS check off.
        var miss = JsonSerializer.Serialize(missDisplayTextureKey ?? string.Empty);
        // Without a MISS frame the size check is skipped, and any texture matching the key counts.
        var missSize = missFrame is null ? "null" : $"[{missFrame.Width},{missFrame.Height}]";
        // A selector without a frame gets 0 by 0, so it matches only a texture frame of that size.
        var telops = JsonSerializer.Serialize(phaseTelopSelectors
            .Select(static selector => new
            {
                phase = selector.Phase,
                image = selector.AtlasImage,
                w = selector.Frame?.Width ?? 0,
                h = selector.Frame?.Height ?? 0,
            }));
        // The script walks the stage breadth first, capped at 4,000 nodes, and queues children
        // even of hidden nodes. A node counts only if it and every ancestor are visible with
        // non-zero alpha. Text must be digits only after trimming, so "-12" or "MISS" text is not
        // counted. A counted number is not checked for banners, and each node adds at most one
        // banner.
        return $$"""
            (() => {
              const stage = globalThis.__PIXI_STAGE__ || (globalThis.__PIXI_APP__ && globalThis.__PIXI_APP__.stage);
              if (!stage) { return JSON.stringify({ err: 'no-stage', dc: 0 }); }
              const miss = {{miss}};
              const missSize = {{missSize}};
              const telops = {{telops}};
              const out = { dc: 0, ab: [] };
              const visible = o => { for (let n = o; n; n = n.parent) { if (!n.visible || n.worldAlpha === 0) return false; } return true; };
              const frameOf = o => o.texture && o.texture.frame ? [o.texture.frame.width, o.texture.frame.height] : null;
              const cacheIds = o => (o.texture && o.texture.textureCacheIds) || [];
              const queue = [stage];
              let seen = 0;
              while (queue.length > 0 && seen < 4000) {
                const o = queue.shift();
                seen++;
                if (o.children) { for (const c of o.children) queue.push(c); }
                if (!visible(o)) continue;
                if (typeof o.text === 'string' && /^[0-9]+$/.test(o.text.trim())) { out.dc++; continue; }
                const ids = cacheIds(o);
                const frame = frameOf(o);
                if (miss && ids.some(id => id.indexOf(miss) >= 0) && (!missSize || (frame && frame[0] === missSize[0] && frame[1] === missSize[1]))) {
                  out.ab.push({ source: 'miss', tweenRole: 'miss-display' });
                  continue;
                }
                for (const t of telops) {
                  if (ids.some(id => id.indexOf(t.image) >= 0) && frame && frame[0] === t.w && frame[1] === t.h) {
                    out.ab.push({ source: 'telop', tweenRole: t.phase });
                    break;
                  }
                }
              }
              return JSON.stringify(out);
            })()
            """;
    }
}
