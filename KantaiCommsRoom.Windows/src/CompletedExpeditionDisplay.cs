namespace KantaiCommsRoom.Windows;

/// <summary>
/// The expedition a fleet last came back from, shown until it departs again.
/// </summary>
public sealed record CompletedExpeditionDisplay(string Name);
