namespace KantaiCommsRoom.Core.Battle.Timeline;

/// <summary>
/// The clock zero of a release: Timestamp is a TimeProvider.System timestamp taken when the battle
/// response arrived. IsEstimated marks an origin taken later than the arrival itself.
/// </summary>
public sealed record BattleTimelineReleaseOrigin(
    BattleTimelineReleaseOriginKind Kind,
    long Timestamp,
    DateTimeOffset ObservedAt,
    bool IsEstimated);
