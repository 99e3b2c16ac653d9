namespace KantaiCommsRoom.Core.Kancolle.Models;

/// <summary>
/// A combatant in a journal line: Side "friendly", "friend" or "enemy", Fleet "main" or "escort",
/// Slot 1-based.
/// </summary>
public sealed record VoyageCombatantRecord(string Side, string Fleet, int Slot);
