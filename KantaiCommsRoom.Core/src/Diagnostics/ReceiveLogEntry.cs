namespace KantaiCommsRoom.Core.Diagnostics;

/// <summary>
/// One line of the receive log: when, which route, what kind of entry, its status and the detail.
/// The receive log window shows the properties as its columns.
/// </summary>
public sealed record ReceiveLogEntry(DateTimeOffset ObservedAt, string Route, string Kind, string Status, string Detail);
