/*
 * Immutable record that bundles one timeline line's phase, hit outcome, line kind and variables
 * with optional display, actor-name and context data.
 */
using KantaiCommsRoom.Core.Battle.Events;
using System.Collections.Generic;

namespace KantaiCommsRoom.Core.Narration.Prompts;

/// <summary>
/// Damage is nullable, so a line can carry no damage value at all, which is distinct from zero.
/// </summary>
public sealed record BattleTimelineLineInput(
    BattlePhase Phase,
    int? Damage,
    bool Miss,
    bool Critical,
    bool Sunk,
    string LineKind,
    IReadOnlyDictionary<string, string> Variables,
    string Attacker = "",
    string Target = "",
    IReadOnlyList<string>? Attackers = null,
    string Special = "",
    string Info = "",
    string DamageState = "",
    string DamageStateCode = "",
    bool DamageStateChanged = false,
    bool HasDamageAnimation = false,
    IReadOnlyDictionary<string, string>? ActorNames = null,
    BattleTimelineLineContext? Context = null);
