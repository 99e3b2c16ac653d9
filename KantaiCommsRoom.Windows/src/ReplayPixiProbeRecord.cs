namespace KantaiCommsRoom.Windows;

/// <summary>
/// One logged PIXI damage-number probe reading (flow kind "pixi-damage-number-probe-raw"), placed
/// on the replay clock by ReplayOffsetMilliseconds.
/// </summary>
public sealed record ReplayPixiProbeRecord(
    string ResultJson,
    bool IsPartialPush,
    DateTimeOffset ObservedAt,
    long ReplayOffsetMilliseconds,
    long ObservedTimestamp);
