/*
 * Turns recorded voyage battle data into display strings for a Windows view. VoyageBattleViewModel
 * wraps one VoyageBattleRecord and recomputes its header, result, drop, MVP, review and segment
 * texts from that record on every property read. VoyageBattleEventViewModel is built per battle
 * event through FromRecord. FromRecord finds the event's segment, runs the event through
 * BattleTimelineLineFormatter to settle attacker, target and damage-state wording, and then
 * freezes the results into plain column strings. Missing values become placeholders such as "-" or
 * "--" rather than null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KantaiCommsRoom.Core.Battle.Events;
using KantaiCommsRoom.Core.Common;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.Kancolle.Session;
using KantaiCommsRoom.Core.Narration.Prompts;

namespace KantaiCommsRoom.Windows;

public sealed class VoyageBattleViewModel
{
    /// <summary>
    /// Must be supplied in the object initializer, because every computed property dereferences it
    /// and an unset value throws on the first read.
    /// </summary>
    public VoyageBattleRecord Battle { get; init; } = null!;

    /// <summary>
    /// Example: NodeSequence 3 started at 14:05:09 with formation text "複縦陣" gives "#3 14:05:09 /
    /// 複縦陣"; blank formation text drops the whole " / ..." suffix.
    /// </summary>
    public string HeaderText => $"#{Battle.NodeSequence} {StartedText}{FormationSuffix}";

    public string StartedText => Battle.StartedAt.ToString("HH:mm:ss");

    public string ResultRankText => DisplayConstants.OrNoData(Battle.ResultRank);

    public string EnemyFleetName => Battle.EnemyFleetName;

    private string FormationSuffix => !string.IsNullOrWhiteSpace(Battle.FormationText)
        ? $" / {Battle.FormationText}"
        : string.Empty;

    public string BossText => Battle.IsBoss ? "ボス戦" : "通常戦";

    public string DropText => !string.IsNullOrWhiteSpace(Battle.DropName)
        ? Battle.DropName!
        : "-";

    public string MvpText => !string.IsNullOrWhiteSpace(Battle.MvpShipName)
        ? Battle.MvpShipName!
        : "-";

    public string ReviewText => !string.IsNullOrWhiteSpace(Battle.ReviewText)
        ? Battle.ReviewText!
        : "レビュー待機";

    /// <summary>
    /// Without segments only the boss label shows; otherwise each segment's label is appended, e.g.
    /// a boss battle with a complete day segment and an incomplete night segment reads "ボス戦 / 昼戦 /
    /// 夜戦 一部未解析".
    /// </summary>
    public string SegmentText => Battle.Segments.Count == 0
        ? BossText
        : BossText + " / " + string.Join(" / ", Battle.Segments.Select(ToSegmentLabel));

    public bool HasCompletenessIssue => Battle.Segments.Any(static segment => !segment.IsComplete);

    public string AirBaseText => Battle.AirBaseSummary;

    /// <summary>
    /// Only incomplete segments with non-blank text contribute, and duplicates are removed after
    /// the kind prefix is added, so one message on a day and a night segment shows twice but on two
    /// night segments once; all complete yields an empty string.
    /// </summary>
    public string CompletenessText => string.Join(
        " / ",
        Battle.Segments
            .Where(static segment => !segment.IsComplete && !string.IsNullOrWhiteSpace(segment.CompletenessText))
            .Select(static segment => (segment.Kind == BattleSegmentKind.Night ? "夜戦: " : "昼戦: ") + segment.CompletenessText)
            .Distinct()
            .ToArray());

    /// <summary>
    /// Any kind other than Night is labelled as a day segment.
    /// </summary>
    private static string ToSegmentLabel(VoyageBattleSegmentRecord segment) =>
        (segment.Kind == BattleSegmentKind.Night ? "夜戦" : "昼戦")
        + (segment.IsComplete ? string.Empty : " 一部未解析");
}

/// <summary>
/// One row of the battle event table; every column is fixed when FromRecord creates it.
/// </summary>
public sealed class VoyageBattleEventViewModel
{
    public string SegmentText { get; init; } = string.Empty;

    public string SeqText { get; init; } = string.Empty;

    public string PhaseText { get; init; } = string.Empty;

    public string ActorText { get; init; } = string.Empty;

    public string DamageText { get; init; } = string.Empty;

    public string StateText { get; init; } = string.Empty;

    public static VoyageBattleEventViewModel FromRecord(VoyageBattleEventRecord battleEvent, IReadOnlyList<VoyageBattleSegmentRecord> segments)
    {
        // First segment with a matching id wins; no match shows "--" in the segment column.
        var segment = segments.FirstOrDefault(item => item.SegmentId == battleEvent.SegmentId);
        // Computed once and shared by ActorText and StateText so the formatter runs a single time
        // per event.
        var lineDisplay = BuildLineDisplay(battleEvent);
        return new VoyageBattleEventViewModel
        {
            SegmentText = segment == null
                ? "--"
                : segment.Kind == BattleSegmentKind.Night ? "夜" : "昼",
            SeqText = battleEvent.Seq.ToString(),
            PhaseText = ToPhaseLabel(battleEvent.Phase),
            ActorText = BuildActorText(lineDisplay),
            DamageText = battleEvent.Miss
                ? "miss"
                : battleEvent.Damage.HasValue
                    ? battleEvent.Damage.Value.ToString()
                    : "--",
            StateText = BuildStateText(battleEvent, lineDisplay),
        };
    }

    private static BattleTimelineLineDisplay BuildLineDisplay(VoyageBattleEventRecord battleEvent)
    {
        // A null variable map is replaced by an empty one so the tag-based lookups below always
        // receive a dictionary.
        var variables = battleEvent.LineVariables ?? new Dictionary<string, string>();
        var attackers = ResolveAttackers(battleEvent, variables);
        // Attacker and Target each take the first non-blank of the recorded text, the structured
        // reference, then the reference parsed from the "attacker"/"target" tags; LineKind
        // likewise prefers the recorded value.
        return BattleTimelineLineFormatter.Format(new BattleTimelineLineInput(
            Phase: battleEvent.Phase,
            Damage: battleEvent.Damage,
            Miss: battleEvent.Miss,
            Critical: battleEvent.Critical,
            Sunk: battleEvent.Sunk,
            LineKind: FirstNonEmpty(battleEvent.LineKind, BattleTimelineLineFormatter.ResolveLineKind(variables)),
            Variables: variables,
            Attacker: FirstNonEmpty(battleEvent.Attacker, FormatCombatant(battleEvent.AttackerRef), FormatCombatant(BattleTimelineLineFormatter.CombatantFromTags(variables, "attacker"))),
            Target: FirstNonEmpty(battleEvent.Target, FormatCombatant(battleEvent.TargetRef), FormatCombatant(BattleTimelineLineFormatter.CombatantFromTags(variables, "target"))),
            Attackers: attackers,
            Special: battleEvent.Special,
            Info: battleEvent.Info,
            DamageState: battleEvent.DamageState,
            DamageStateCode: battleEvent.DamageStateCode,
            DamageStateChanged: battleEvent.DamageStateChanged,
            HasDamageAnimation: battleEvent.HasDamageAnimation));
    }

    private static IReadOnlyList<string> ResolveAttackers(
        VoyageBattleEventRecord battleEvent,
        IReadOnlyDictionary<string, string> variables)
    {
        // References that format to an empty label are dropped; the structured list is used only
        // if at least one survives, otherwise attackers are rebuilt from the variables.
        var sourceAttackers = battleEvent.AttackerRefs?
            .Select(FormatCombatant)
            .Where(static text => !string.IsNullOrWhiteSpace(text))
            .ToArray() ?? Array.Empty<string>();
        if (sourceAttackers.Length > 0)
        {
            return sourceAttackers;
        }

        return BattleTimelineLineFormatter.AttackerRefsFromVariables(variables)
            .Select(FormatCombatant)
            .Where(static text => !string.IsNullOrWhiteSpace(text))
            .ToArray();
    }

    /// <summary>
    /// Priority: multiple attackers joined with "、", then a single attacker, then the target alone,
    /// then info or line text, finally the no-data placeholder. Example: attackers A and B with
    /// target T gives "A、B → T".
    /// </summary>
    private static string BuildActorText(BattleTimelineLineDisplay lineDisplay)
    {
        if (lineDisplay.Attackers.Count > 0)
        {
            return string.IsNullOrWhiteSpace(lineDisplay.Target)
                ? string.Join("、", lineDisplay.Attackers)
                : string.Join("、", lineDisplay.Attackers) + " → " + lineDisplay.Target;
        }

        if (string.IsNullOrWhiteSpace(lineDisplay.Attacker))
        {
            return string.IsNullOrWhiteSpace(lineDisplay.Target)
                ? DisplayConstants.OrNoData(FirstNonEmpty(lineDisplay.Info, lineDisplay.Line))
                : lineDisplay.Target;
        }

        return string.IsNullOrWhiteSpace(lineDisplay.Target)
            ? lineDisplay.Attacker
            : lineDisplay.Attacker + " → " + lineDisplay.Target;
    }

    /// <summary>
    /// States are added in a fixed order: damage state, "critical", sunk marker, HP change; joined
    /// by " / ", or "-" when none apply.
    /// </summary>
    private static string BuildStateText(VoyageBattleEventRecord battleEvent, BattleTimelineLineDisplay lineDisplay)
    {
        var states = new List<string>();
        // Miss takes precedence in the damage column, while here the shared helper decides whether
        // the damage state is worth showing at all.
        if (BattleLineFormatter.ShouldShowDamageState(
                battleEvent.Miss,
                battleEvent.Sunk,
                lineDisplay.DamageState,
                battleEvent.DamageStateChanged,
                battleEvent.HasDamageAnimation))
        {
            states.Add(lineDisplay.DamageState);
        }

        if (battleEvent.Critical)
        {
            states.Add("critical");
        }

        // Skips the sunk marker when the damage state already equals it, so it is never listed
        // twice.
        if (battleEvent.Sunk && !states.Contains("撃沈", StringComparer.Ordinal))
        {
            states.Add("撃沈");
        }

        // Both HP values are required; 45 before and 12 after gives "45->12".
        if (battleEvent.HpBefore.HasValue && battleEvent.HpAfter.HasValue)
        {
            states.Add($"{battleEvent.HpBefore}->{battleEvent.HpAfter}");
        }

        return states.Count == 0 ? "-" : string.Join(" / ", states);
    }

    private static string FormatCombatant(VoyageCombatantRecord? combatant)
    {
        if (combatant == null)
        {
            return string.Empty;
        }

        return FormatCombatant(combatant.Side, combatant.Fleet, combatant.Slot);
    }

    private static string FormatCombatant(BattleTimelineLineCombatant? combatant)
    {
        if (combatant == null)
        {
            return string.Empty;
        }

        return FormatCombatant(combatant.Side, combatant.Fleet, combatant.Slot);
    }

    /// <summary>
    /// Slot zero or below, or an unrecognised side, yields an empty string, which lets
    /// FirstNonEmpty and the attacker filters skip that reference. Example: "enemy", "escort", 2
    /// gives "敵護衛2番艦"; "friend" with any other fleet and slot 1 gives "味方1番艦". Matching is
    /// case-sensitive.
    /// </summary>
    private static string FormatCombatant(string side, string fleet, int slot)
    {
        if (slot <= 0)
        {
            return string.Empty;
        }

        var sideText = side switch
        {
            "friendly" or "friend" => "味方",
            "enemy" => "敵",
            _ => string.Empty,
        };
        if (string.IsNullOrWhiteSpace(sideText))
        {
            return string.Empty;
        }

        var fleetText = fleet switch
        {
            "escort" => "護衛",
            _ => string.Empty,
        };
        return $"{sideText}{fleetText}{slot}番艦";
    }

    /// <summary>
    /// Whitespace-only values count as empty; if all are empty the result is an empty string, never
    /// null.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(static value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;

    /// <summary>
    /// Phases not listed fall back to the enum member's name.
    /// </summary>
    private static string ToPhaseLabel(BattlePhase phase) => phase switch
    {
        BattlePhase.Battle => "交戦",
        BattlePhase.BaseAir => "基地",
        BattlePhase.AirAttack => "航空",
        BattlePhase.Support => "支援",
        BattlePhase.AntiSubmarine => "対潜",
        BattlePhase.OpeningTorpedo => "開幕雷",
        BattlePhase.Shelling => "砲撃",
        BattlePhase.Torpedo => "雷撃",
        BattlePhase.NightBattle => "夜戦",
        BattlePhase.Result => "結果",
        _ => phase.ToString()
    };
}
