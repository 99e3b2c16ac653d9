using System.Globalization;
using KantaiCommsRoom.Core.Battle.Events;
using KantaiCommsRoom.Core.Battle.Timeline;
using KantaiCommsRoom.Core.Narration.Prompts;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// Grouping, ordering and highlighting of timeline and narration log lines.
/// </summary>
internal static class BattleTimelineLogFormatting
{
    /// <summary>Sortie log badges that belong to the fleet timeline; a blank badge is 航行.</summary>
    private static readonly HashSet<string> FleetTimelineBadges = new(StringComparer.Ordinal)
    {
        "航行",
        "陣形",
        "資源",
        "渦潮",
        "海域",
    };

    /// <summary>
    /// Orders groups by sequence, then phase (-1, a group's start marker, first; 98 the battle
    /// report, 99 what follows it), then the position inside the phase (below 1,000,000).
    /// </summary>
    public static long BuildSortKey(int battleSeq, int phaseRank, int sub = 0) =>
        battleSeq * 1_000_000_000L + (phaseRank + 1) * 1_000_000L + sub;

    /// <summary>
    /// The phase group a battle event of a response kind belongs to in its battle group, with the
    /// phase's rank as the fallback sort priority. For example, battle-3 and a shelling event of the
    /// second round of a sortie battle give "battle-3#07-砲撃戦".
    /// </summary>
    public static (string PhaseItemKey, string PhaseGroupLabel, string PhaseLabel, int FallbackPriority) ResolvePhaseGroup(
        string battleKey,
        BattleEvent battleEvent,
        string responseKind)
    {
        // Events without a "source" tag are described with an empty source.
        var source = battleEvent.Tags.TryGetValue("source", out var value) ? value : string.Empty;
        var (rank, label) = BattlePhaseInfo.Describe(battleEvent.Phase, source, responseKind);
        // The rank is padded to two invariant digits, so the keys of one battle sort by rank as
        // plain strings; ranks 7 and 12 give "#07" and "#12". The same label serves as both group
        // label and phase label.
        return (string.Create(CultureInfo.InvariantCulture, $"{battleKey}#{rank:D2}-{label}"), label, label, rank);
    }

    /// <summary>
    /// The badge of the ship that acts (or, with no actor, is hit): fleet-slot for the player's
    /// ships (the escort is the next fleet), 敵n / 敵随伴n for enemies, 友軍n for the friend fleet.
    /// </summary>
    public static string ResolveTimelineCombatantBadge(int fleetId, BattleEvent battleEvent)
    {
        // The attacker wins when both are set; the target is used only for events that have no
        // attacker.
        var combatant = battleEvent.Attacker ?? battleEvent.Target;
        if (combatant is null)
        {
            // No attacker and no target means no badge.
            return string.Empty;
        }

        var slot = combatant.Slot.ToString(CultureInfo.InvariantCulture);
        // Player escort ships take the next fleet number, capped at 4: slot 3 of fleet 1's escort
        // gives "2-3", while fleet 4's escort stays "4-3".
        return combatant.Side switch
        {
            CombatantSide.Enemy => combatant.FleetRole == CombatantFleetRole.Escort ? "敵随伴" + slot : "敵" + slot,
            CombatantSide.Friend => "友軍" + slot,
            _ => string.Create(
                CultureInfo.InvariantCulture,
                $"{(combatant.FleetRole == CombatantFleetRole.Escort ? Math.Min(fleetId + 1, 4) : fleetId)}-{slot}"),
        };
    }

    /// <summary>
    /// Yields the attacker, then the target, then each listed attacker, skipping blank names.
    /// </summary>
    public static IEnumerable<LogNameHighlight> BuildNameHighlights(BattleEvent battleEvent, BattleTimelineLineDisplay display)
    {
        if (!string.IsNullOrWhiteSpace(display.Attacker))
        {
            yield return new LogNameHighlight(display.Attacker, SideOf(battleEvent.Attacker?.Side));
        }

        if (!string.IsNullOrWhiteSpace(display.Target))
        {
            yield return new LogNameHighlight(display.Target, SideOf(battleEvent.Target?.Side));
        }

        // Listed attackers fly against the target, so they are on its other side.
        var attackersSide = battleEvent.Target?.Side == CombatantSide.Enemy ? LogCombatantTextSide.Friendly : LogCombatantTextSide.Enemy;
        // With no target, the listed attackers are marked as enemy.
        foreach (var attacker in display.Attackers.Where(static name => !string.IsNullOrWhiteSpace(name)))
        {
            yield return new LogNameHighlight(attacker, attackersSide);
        }
    }

    /// <summary>
    /// Splits "[見出し] 本文" into its header and body; text without a bracketed header is all body.
    /// </summary>
    public static (string Header, string Body) SplitNotificationText(string text)
    {
        // end > 1 needs at least one character between the brackets, so "[]" or text without ']'
        // stays all body. For example "[遠征] 第2艦隊帰投" gives ("遠征", "第2艦隊帰投"). The body is trimmed
        // only when a header was split off.
        if (text.StartsWith('[') && text.IndexOf(']') is var end and > 1)
        {
            return (text[1..end], text[(end + 1)..].Trim());
        }

        return (string.Empty, text);
    }

    /// <summary>
    /// Sortie navigation goes to the fleet timeline, everything else (expeditions, the workshop,
    /// ...) to the narration panel.
    /// </summary>
    public static LogChannel ClassifyChannel(string badge, string text) =>
        string.IsNullOrWhiteSpace(badge) || FleetTimelineBadges.Contains(badge)
            ? LogChannel.FleetTimeline
            : LogChannel.Narration;

    /// <summary>
    /// A null side, as for a missing combatant, is treated as friendly.
    /// </summary>
    private static LogCombatantTextSide SideOf(CombatantSide? side) =>
        side == CombatantSide.Enemy ? LogCombatantTextSide.Enemy : LogCombatantTextSide.Friendly;
}
