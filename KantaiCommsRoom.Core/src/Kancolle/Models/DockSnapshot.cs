namespace KantaiCommsRoom.Core.Kancolle.Models;

/// <summary>
/// A repair or construction dock. State: -1 locked, 0 empty, 1 busy (2 building for construction),
/// 3 done. Label is shown when ShipName is blank.
/// </summary>
public sealed record DockSnapshot(int DockId, int State, string Label, string ShipName, DateTimeOffset? CompleteAt, int ShipRosterId = 0);
