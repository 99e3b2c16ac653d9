namespace KantaiCommsRoom.Core.Battle.Events;

/// <summary>
/// One battle response parsed: its events in game order, the timeline placing them in time, and
/// the ships of both sides after it. ResponseKind is the API route (for example
/// "api_req_sortie/battle").
/// </summary>
public sealed record BattleSegment(
    string SegmentId,
    BattleSegmentKind Kind,
    string ResponseKind,
    DateTimeOffset ReceivedAt,
    int FleetId,
    int PlayerFormation,
    int PlayerCombinedFleetType,
    bool EnemyCombined,
    BattleSegmentCompleteness? Completeness,
    IReadOnlyList<BattleAirBaseAssault> AirBaseAssaults,
    IReadOnlyList<FriendlyShipState> FriendlyStates,
    IReadOnlyList<EnemyShipState> EnemyStates,
    IReadOnlyList<BattleEvent> Events,
    IReadOnlyList<BattleTimelineItem> Timeline);
