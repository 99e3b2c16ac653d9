namespace KantaiCommsRoom.Core.Kancolle;

/// <summary>
/// One line of a quest's fleet requirement, with whether the fleet meets it.
/// </summary>
public sealed record FleetRequirementLine(string Text, bool Satisfied);
