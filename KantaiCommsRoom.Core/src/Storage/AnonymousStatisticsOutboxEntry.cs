namespace KantaiCommsRoom.Core.Storage;

/// <summary>
/// One queued statistics event as stored: its id and its serialized event object.
/// </summary>
public sealed record AnonymousStatisticsOutboxEntry(string EventId, string PayloadJson);
