namespace KantaiCommsRoom.Core.Battle.Events;

/// <summary>
/// One parsed battle action: a single hit, a miss, or an information line (formation, air state,
/// result). HpBefore and HpAfter are the target's hit points around this hit; Tags carries the
/// details the line text and the release timing read (source, attackKind, damageState, ...).
/// </summary>
public sealed record BattleEvent(
    string BattleId,
    string SegmentId,
    int Seq,
    BattlePhase Phase,
    CombatantRef? Attacker,
    CombatantRef? Target,
    int? Damage,
    int? HpBefore,
    int? HpAfter,
    bool Critical,
    bool Miss,
    bool Sunk,
    IReadOnlyDictionary<string, string> Tags);
