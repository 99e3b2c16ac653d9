/*
 * Formats battle timeline lines and reads combatant references out of event tags. Format trims the
 * input, picks a branch by LineKind (info, result, anti-air cut-in, or attack as the fallback) and
 * returns the chosen line with the trimmed parts it used. ResolveLineKind decides the kind from
 * tags, and AttackerRefsFromVariables and CombatantFromTags parse the tag formats into combatant
 * records.
 */
using System.Globalization;
using KantaiCommsRoom.Core.Battle.Events;

namespace KantaiCommsRoom.Core.Narration.Prompts;

/// <summary>
/// Turns one battle event into its Japanese timeline line. Combatants are described in the event's
/// tags under a prefix ("attacker", "target", "aaci"): {prefix}Side, {prefix}Fleet, {prefix}Slot,
/// {prefix}MasterShipId, {prefix}MemberShipId, {prefix}ShipTypeId, {prefix}ShipClassId. Several
/// attackers (an air wave) are listed in "attackers" as side:fleet:slot[:masterShipId], separated
/// by commas.
/// </summary>
public static class BattleTimelineLineFormatter
{
    public const string AttackLine = "attack";
    public const string InfoLine = "info";
    public const string AaciLine = "aaci";
    public const string ResultLine = "result";

    public static BattleTimelineLineDisplay Format(BattleTimelineLineInput input)
    {
        // Null attacker lists and name maps become empty ones, so the branches below need no null
        // checks.
        var attackers = input.Attackers ?? [];
        var names = input.ActorNames ?? new Dictionary<string, string>();
        var attacker = input.Attacker.Trim();
        var target = input.Target.Trim();
        var special = input.Special?.Trim() ?? string.Empty;
        var info = input.Info?.Trim() ?? string.Empty;
        // Sunk overrides the reported state, so a sunk target reads 撃沈 whatever DamageState holds.
        var damageState = input.Sunk ? "撃沈" : input.DamageState.Trim();

        string line;
        // Any LineKind other than the three named here, "attack" included, takes the attack
        // format.
        switch (input.LineKind)
        {
            case InfoLine:
                // An info line shows the info text, else the special text when info is blank, else
                // an empty line.
                line = FirstNonEmpty(info, special);
                break;
            case ResultLine:
                line = FormatResult(input, info);
                break;
            case AaciLine:
                // The name mapped under "aaci" is used when present and not blank; otherwise the
                // attacker text stands in.
                var actor = names.TryGetValue("aaci", out var aaciName) && !string.IsNullOrWhiteSpace(aaciName)
                    ? aaciName
                    : attacker;
                line = string.IsNullOrEmpty(special) ? $"{actor} 対空カットイン" : $"{actor} 対空カットイン（{special}）";
                break;
            default:
                line = FormatAttack(input, attacker, target, attackers, special, damageState);
                break;
        }

        return new BattleTimelineLineDisplay(line.Trim(), attacker, target, attackers, special, info, damageState);
    }

    /// <summary>
    /// The kind of line an event makes: its "lineKind" tag, else an anti-air cut-in, else an
    /// information line when the event names no target, else an attack.
    /// </summary>
    public static string ResolveLineKind(IReadOnlyDictionary<string, string> tags)
    {
        // An explicit lineKind tag wins even when it names a kind Format does not know; Format
        // then formats it as an attack.
        if (tags.TryGetValue("lineKind", out var kind) && !string.IsNullOrWhiteSpace(kind))
        {
            return kind;
        }

        if (tags.ContainsKey("aaciKind"))
        {
            return AaciLine;
        }

        // A targetSide tag makes the event an attack even when it also carries info; with neither
        // tag it is an attack too.
        return !tags.ContainsKey("targetSide") && tags.ContainsKey("info") ? InfoLine : AttackLine;
    }

    public static IEnumerable<BattleTimelineLineCombatant> AttackerRefsFromVariables(IReadOnlyDictionary<string, string> variables)
    {
        if (!variables.TryGetValue("attackers", out var value) || string.IsNullOrWhiteSpace(value))
        {
            yield break;
        }

        // Example: "enemy:main:2:1501, friendly:escort:x" yields one combatant, enemy main slot 2
        // with master id 1501; the second part is skipped because its slot does not parse. A
        // fourth field that does not parse leaves the master id null.
        foreach (var part in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var fields = part.Split(':');
            if (fields.Length < 3 || !int.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var slot))
            {
                continue;
            }

            yield return new BattleTimelineLineCombatant(
                fields[0],
                fields[1],
                slot,
                fields.Length > 3 ? ParseInt(fields[3]) : null);
        }
    }

    public static BattleTimelineLineCombatant? CombatantFromTags(IReadOnlyDictionary<string, string> tags, string prefix)
    {
        // Side and an integer slot are required, else null. Fleet falls back to "main" when absent
        // or blank, and each id is null when its tag is absent or not an integer.
        if (!tags.TryGetValue(prefix + "Side", out var side)
            || string.IsNullOrWhiteSpace(side)
            || !tags.TryGetValue(prefix + "Slot", out var slotText)
            || ParseInt(slotText) is not int slot)
        {
            return null;
        }

        return new BattleTimelineLineCombatant(
            side,
            tags.TryGetValue(prefix + "Fleet", out var fleet) && !string.IsNullOrWhiteSpace(fleet) ? fleet : "main",
            slot,
            tags.TryGetValue(prefix + "MasterShipId", out var master) ? ParseInt(master) : null,
            tags.TryGetValue(prefix + "MemberShipId", out var member) ? ParseInt(member) : null,
            tags.TryGetValue(prefix + "ShipTypeId", out var shipType) ? ParseInt(shipType) : null,
            tags.TryGetValue(prefix + "ShipClassId", out var shipClass) ? ParseInt(shipClass) : null);
    }

    /// <summary>
    /// An event the parser keeps for timing or for the log but asks not to show ("display" tag
    /// "suppressed").
    /// </summary>
    public static bool IsRequestedDisplaySuppressed(BattleEvent battleEvent) =>
        battleEvent.Tags.TryGetValue("display", out var display)
        && string.Equals(display, "suppressed", StringComparison.Ordinal);

    private static string FormatAttack(
        BattleTimelineLineInput input,
        string attacker,
        string target,
        IReadOnlyList<string> attackers,
        string special,
        string damageState)
    {
        // A single attacker name wins; otherwise the air-wave attackers are joined with ・, and the
        // actor is empty when both are empty.
        var actor = attacker.Length > 0 ? attacker : string.Join("・", attackers);
        // With actor 赤城 and target 敵空母 the head is "赤城 → 敵空母"; when only one of them is present,
        // it stands alone.
        var head = actor.Length > 0 && target.Length > 0
            ? $"{actor} → {target}"
            : actor.Length > 0 ? actor : target;
        if (special.Length > 0)
        {
            head = $"［{special}］{head}";
        }

        // A miss ends the line here, so damage, critical and damage state are not shown even when
        // set.
        if (input.Miss)
        {
            return $"{head} ミス";
        }

        var text = input.Damage is int damage
            ? $"{head} {damage.ToString(CultureInfo.InvariantCulture)}ダメージ"
            : head;
        if (input.Critical)
        {
            text += "（クリティカル）";
        }

        // The state is appended only when sunk, or when it changed and is non-blank, e.g. "A → B
        // 45ダメージ（クリティカル） 大破".
        if (input.Sunk || (input.DamageStateChanged && damageState.Length > 0))
        {
            text += " " + damageState;
        }

        return text;
    }

    private static string FormatResult(BattleTimelineLineInput input, string info)
    {
        var context = input.Context;
        // Without a context the result line falls back to the info text; a context whose four
        // fields are all blank falls back the same way below.
        if (context is null)
        {
            return info;
        }

        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(context.ResultRank))
        {
            parts.Add($"戦闘結果 {context.ResultRank}");
        }

        if (!string.IsNullOrWhiteSpace(context.EnemyFleetName))
        {
            parts.Add($"敵 {context.EnemyFleetName}");
        }

        if (!string.IsNullOrWhiteSpace(context.MvpShipName))
        {
            parts.Add($"MVP {context.MvpShipName}");
        }

        if (!string.IsNullOrWhiteSpace(context.DropName))
        {
            parts.Add($"ドロップ {context.DropName}");
        }

        return parts.Count == 0 ? info : string.Join(" / ", parts);
    }

    /// <summary>
    /// Parses with the invariant culture; null, blank or non-integer text gives null.
    /// </summary>
    private static int? ParseInt(string? text) =>
        int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : null;

    /// <summary>
    /// Returns the first value that is not blank, in argument order, or empty when none is.
    /// </summary>
    private static string FirstNonEmpty(params string[] values) =>
        values.FirstOrDefault(static value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
}
