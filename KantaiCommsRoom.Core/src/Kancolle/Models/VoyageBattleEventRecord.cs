namespace KantaiCommsRoom.Core.Kancolle.Models;

/// <summary>
/// One battle timeline line as kept in the journal. LineVariables holds the event's tags
/// (damageBreakdown, specialCode, attacker and target tags, ...); TargetSide is "friendly", "friend"
/// or "enemy" and TargetSlot is 1-based. DamageStateCode is minor, moderate, heavy, sunk or empty.
/// </summary>
public sealed partial record VoyageBattleEventRecord(
    string SegmentId,
    int Seq,
    string? LineKind,
    IReadOnlyDictionary<string, string>? LineVariables,
    string? Attacker,
    string? Target,
    VoyageCombatantRecord? AttackerRef,
    VoyageCombatantRecord? TargetRef,
    IReadOnlyList<VoyageCombatantRecord>? AttackerRefs,
    string TargetSide,
    int TargetSlot,
    int? Damage,
    bool Miss,
    bool Critical,
    bool Sunk,
    string? Special,
    string? Info,
    string DamageState,
    string DamageStateCode,
    bool DamageStateChanged,
    bool HasDamageAnimation,
    int? HpBefore,
    int? HpAfter);
