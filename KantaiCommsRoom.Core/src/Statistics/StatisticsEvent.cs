namespace KantaiCommsRoom.Core.Statistics;

/// <summary>
/// One statistics event: Kind is "drop", "construction" or "development", OccurredAt is in Unix
/// seconds and Payload is the matching *StatisticsData record.
/// </summary>
public sealed record StatisticsEvent(string EventId, string Kind, long OccurredAt, object Payload);
