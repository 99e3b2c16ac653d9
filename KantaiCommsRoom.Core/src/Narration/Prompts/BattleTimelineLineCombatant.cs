namespace KantaiCommsRoom.Core.Narration.Prompts;

/// <summary>
/// A combatant as battle line text refers to it. Side is "friendly", "friend" (友軍) or "enemy";
/// Fleet is "main" or "escort"; Slot is 1-based.
/// </summary>
public sealed record BattleTimelineLineCombatant(
    string Side,
    string Fleet,
    int Slot,
    int? MasterShipId = null,
    int? MemberShipId = null,
    int? ShipTypeId = null,
    int? ShipClassId = null);
