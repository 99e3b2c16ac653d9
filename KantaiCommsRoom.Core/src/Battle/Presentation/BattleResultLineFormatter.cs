/*
 * Turns the result parts into Result-phase info events. Each non-blank part adds a (part, text)
 * pair to a list in fixed order, and that list is then mapped to events numbered from firstSeq.
 * Skipped parts leave no gap, so the Seq values are always consecutive, and the resultPart tag
 * identifies each line whatever its position.
 */
using KantaiCommsRoom.Core.Battle.Events;

namespace KantaiCommsRoom.Core.Battle.Presentation;

/// <summary>
/// The battle result summary as timeline events: rank, enemy fleet, the ships left heavily
/// damaged, MVP and drop, one line each, in that order. Blank parts make no line.
/// </summary>
public static class BattleResultLineFormatter
{
    /// <summary>
    /// friendlyStates is enumerated unconditionally, so it must not be null; an empty list just
    /// produces no damage line.
    /// </summary>
    public static IReadOnlyList<BattleEvent> ToEvents(
        string battleId,
        string segmentId,
        int firstSeq,
        string? rank,
        string? enemyFleetName,
        IReadOnlyList<FriendlyShipState> friendlyStates,
        string? mvpText,
        string? dropName,
        string source)
    {
        var lines = new List<(string Part, string Text)>();
        if (!string.IsNullOrWhiteSpace(rank))
        {
            lines.Add(("rank", $"戦闘結果: {rank}"));
        }

        if (!string.IsNullOrWhiteSpace(enemyFleetName))
        {
            lines.Add(("enemy", $"敵艦隊: {enemyFleetName}"));
        }

        // Only an exact "大破" label counts, so sunk ("撃沈") and evacuated ships are left out. Blank
        // names are dropped, and a name listed twice appears once.
        var heavilyDamaged = friendlyStates
            .Where(static state => state.State == "大破" && !state.Evacuated)
            .Select(static state => state.Name)
            .Where(static name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (heavilyDamaged.Length > 0)
        {
            lines.Add(("damage", $"大破: {string.Join("、", heavilyDamaged)}"));
        }

        if (!string.IsNullOrWhiteSpace(mvpText))
        {
            lines.Add(("mvp", $"MVP: {mvpText}"));
        }

        if (!string.IsNullOrWhiteSpace(dropName))
        {
            lines.Add(("drop", $"ドロップ: {dropName}"));
        }

        // Seq follows the index in the kept list: with only a rank and a drop, rank gets firstSeq
        // and drop firstSeq + 1. Attacker, target, damage and HP stay null and the hit flags
        // false.
        return lines
            .Select((line, index) => new BattleEvent(
                battleId,
                segmentId,
                firstSeq + index,
                BattlePhase.Result,
                null,
                null,
                null,
                null,
                null,
                false,
                false,
                false,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["source"] = source,
                    ["lineKind"] = "info",
                    ["timelineRole"] = "result",
                    ["resultPart"] = line.Part,
                    ["info"] = line.Text,
                }))
            .ToArray();
    }
}
