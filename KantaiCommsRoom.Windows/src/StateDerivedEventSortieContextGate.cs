/*
 * Decides whether the player is in an event-map sortie by combining an event context evaluated
 * fresh from each harbor snapshot with a latch that the sortie-preparation routes set and that the
 * port or map start clears. Every observation method funnels into Apply, which recomputes the
 * public properties and logs only when the outcome changes.
 */
using KantaiCommsRoom.Core.Browser;
using KantaiCommsRoom.Core.Kancolle.Calculations;
using KantaiCommsRoom.Core.Kancolle.Models;
using Serilog;

namespace KantaiCommsRoom.Windows;

internal sealed class StateDerivedEventSortieContextGate : IEventSortieContextGate
{
    private EventSortieContextEvaluation lastEvaluation;
    private bool inSortieFlow;
    /// <summary>
    /// Null until the first Apply, so the first observation always logs.
    /// </summary>
    private (EventSortieContextEvaluation Evaluation, bool InSortieFlow, bool IsActive)? lastLoggedState;

    public bool IsInEventSortieContext { get; private set; }

    public int? Area { get; private set; }

    public EventSortieContextReason Reason { get; private set; } = EventSortieContextReason.Inactive;

    public void ObserveSnapshot(HarborSnapshot snapshot)
    {
        Apply(snapshot);
    }

    public void ObserveImageCached(string normalizedPath, DateTimeOffset observedAt, HarborSnapshot snapshot)
    {
        Apply(snapshot);
    }

    public void ObserveResponse(
        ResponseClassification classification,
        HarborSnapshot snapshot,
        DateTimeOffset observedAt,
        KantaiCommsRoom.Core.Security.Sanitizer.SanitizedGameRequest? request = null)
    {
        // Timestamp and request are discarded; only the route and the snapshot matter here.
        _ = observedAt;
        _ = request;

        var route = classification.RouteName;
        // The latch is updated before Apply, so this response's snapshot is judged with the new
        // flow state.
        if (string.Equals(route, "api_get_member/sortie_conditions", StringComparison.Ordinal) ||
            string.Equals(route, "api_req_map/select_eventmap_rank", StringComparison.Ordinal))
        {
            SetSortieFlow(active: true, string.Equals(route, "api_get_member/sortie_conditions", StringComparison.Ordinal)
                ? "SortieConditions"
                : "SelectEventMapRank");
        }
        else if (classification.IsActualPort)
        {
            SetSortieFlow(active: false, "Port");
        }
        else if (string.Equals(route, "api_req_map/start", StringComparison.Ordinal))
        {
            SetSortieFlow(active: false, "MapStart");
        }

        Apply(snapshot);
    }

    private void Apply(HarborSnapshot snapshot)
    {
        var evaluation = SallyMisdeployEvaluator.EvaluateEventContext(snapshot);
        // Both are required: an active event context while the latch is cleared, such as after the
        // port response, still reports false, while Area and Reason are set whatever the latch.
        IsInEventSortieContext = evaluation.IsActive && inSortieFlow;
        Area = evaluation.AreaId;
        Reason = evaluation.Reason;

        // Skips logging when the evaluation, the latch and the combined result all match the last
        // logged values.
        if (evaluation == lastEvaluation &&
            lastLoggedState is { } last &&
            last.InSortieFlow == inSortieFlow &&
            last.IsActive == IsInEventSortieContext)
        {
            return;
        }

        lastEvaluation = evaluation;
        lastLoggedState = (evaluation, inSortieFlow, IsInEventSortieContext);
        Log.Information(
            "イベント出撃コンテキスト: active={Active} area={Area} reason={Reason}",
            IsInEventSortieContext,
            evaluation.AreaId,
            evaluation.Reason);
    }

    private void SetSortieFlow(bool active, string reason)
    {
        // Only real transitions change state and log; a repeated route in the same state does
        // nothing.
        if (inSortieFlow == active)
        {
            return;
        }

        inSortieFlow = active;
        Log.Information("イベント出撃フロー: latched={Latched} reason={Reason}", active, reason);
    }
}
