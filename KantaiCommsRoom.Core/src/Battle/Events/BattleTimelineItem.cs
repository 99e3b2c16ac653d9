namespace KantaiCommsRoom.Core.Battle.Events;

/// <summary>
/// An event with the time, counted from the response's arrival, at which the game shows it.
/// TimingRuleId names the duration rule that placed it.
/// </summary>
public sealed record BattleTimelineItem(
    string BattleId,
    string SegmentId,
    int Seq,
    BattlePhase Phase,
    TimeSpan ReleaseOffset,
    string TimingRuleId,
    BattleEvent Event);
