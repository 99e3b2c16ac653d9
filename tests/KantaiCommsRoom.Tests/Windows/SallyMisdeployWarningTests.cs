using KantaiCommsRoom.Core.Browser;
using KantaiCommsRoom.Core.Kancolle.Calculations;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Windows;
using static KantaiCommsRoom.Tests.Core.FleetSnapshots;

namespace KantaiCommsRoom.Tests.Windows;

public sealed class SallyMisdeployWarningTests
{
    private static readonly DateTimeOffset At = new(2026, 12, 13, 12, 0, 0, TimeSpan.FromHours(9));

    private static readonly MapGaugeSnapshot EventMap =
        new(601, 60, 1, "イベント海域", "60-1", false, 2, "HP", 1200, 3000, null, null, 4, "甲");

    private static ResponseClassification Route(string route, bool port = false) =>
        new(KancolleResponseKind.Unknown, route, port, true);

    [Fact]
    public void AShipTaggedForAnotherAreaInTheEventSortieFlowGivesAStrongWarning()
    {
        var snapshot = Harbor(At,
        [
            Fleet(1, null, Ship(1, "大和", sallyArea: 1), Ship(2, "武蔵", sallyArea: 2), Ship(3, "長門")),
            Fleet(2, null, Ship(4, "陸奥", sallyArea: 3)),
        ],
        mapGauges: [EventMap]);
        var gate = new StateDerivedEventSortieContextGate();

        gate.ObserveSnapshot(snapshot);
        bool beforeSortieScreen = gate.IsInEventSortieContext;
        gate.ObserveResponse(Route("api_get_member/sortie_conditions"), snapshot, At);
        bool onSortieScreen = gate.IsInEventSortieContext;
        var evaluation = SallyMisdeployEvaluator.Evaluate(snapshot, 0, new HashSet<int>());
        gate.ObserveResponse(Route("api_port/port", port: true), snapshot, At);

        Assert.False(beforeSortieScreen);
        Assert.True(onSortieScreen);
        Assert.Equal(60, gate.Area);
        Assert.False(gate.IsInEventSortieContext);
        Assert.Equal(SallyMisdeployLevel.Strong, evaluation.Level);
        Assert.Equal(new[] { "大和", "武蔵" }, evaluation.ReservedShips.Select(ship => ship.ShipName));
        Assert.Equal(new[] { 1, 2 }, evaluation.TaggedSallyAreas);
    }

    [Fact]
    public void OneSharedTagIsWeakAndTheCheckedFleetsFollowTheSortie()
    {
        var snapshot = Harbor(At,
        [
            Fleet(1, null, Ship(1, "大和", sallyArea: 1), Ship(2, "長門")),
            Fleet(2, null, Ship(4, "陸奥", sallyArea: 1)),
            Fleet(3, null, Ship(5, "伊勢")),
        ],
        mapGauges: [EventMap]);

        var combined = SallyMisdeployEvaluator.Evaluate(snapshot, 1, new HashSet<int>());
        var thirdFleetSortied = SallyMisdeployEvaluator.Evaluate(snapshot, 1, new HashSet<int> { 3 });
        var regularMapsOnly = SallyMisdeployEvaluator.EvaluateEventContext(snapshot with { MapGauges = [EventMap with { AreaId = 7 }] });

        Assert.Equal(SallyMisdeployLevel.Weak, combined.Level);
        Assert.Equal(new[] { "大和", "陸奥" }, combined.ReservedShips.Select(ship => ship.ShipName));
        Assert.Same(SallyMisdeployEvaluation.None, thirdFleetSortied);
        Assert.False(regularMapsOnly.IsActive);
    }

    [Fact]
    public void WithNoSnapshotYetTheEventContextIsInactive()
    {
        var gate = new StateDerivedEventSortieContextGate();

        gate.ObserveResponse(Route("api_get_member/sortie_conditions"), null!, At);

        Assert.False(gate.IsInEventSortieContext);
        Assert.Equal(EventSortieContextReason.Inactive, gate.Reason);
    }
}
