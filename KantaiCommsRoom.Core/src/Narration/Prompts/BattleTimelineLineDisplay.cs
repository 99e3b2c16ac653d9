/*
 * Immutable record of the display strings for one timeline line, plus a separate list of
 * attackers.
 */
using System.Collections.Generic;

namespace KantaiCommsRoom.Core.Narration.Prompts;

public sealed record BattleTimelineLineDisplay(
    string Line,
    string Attacker,
    string Target,
    IReadOnlyList<string> Attackers,
    string Special,
    string Info,
    string DamageState);
