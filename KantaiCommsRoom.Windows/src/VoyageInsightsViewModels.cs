/*
 * Turns voyage journal data, one row per visited node with an optional battle, into display models
 * for a journal list, a per-map node summary and a drop table. VoyageJournalRowViewModel wraps a
 * voyage, node and battle and derives the display texts. VoyageMapRecordViewModel.Create builds
 * one VoyageMapNodeSummaryViewModel per node number, which in turn builds per-visit event results
 * and per-rank drop statistics. VoyageDropSummaryViewModel.Create works across maps instead. Ranks
 * pass through VoyageResultRank so that grouping, comparing and ordering all use trimmed
 * upper-case ranks, with "--" for a missing rank.
 */
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.Kancolle.Parsers;
using KantaiCommsRoom.Core.Common;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// One journal line: a node visit within a voyage, plus the battle fought there if one was
/// recorded.
/// </summary>
public sealed class VoyageJournalRowViewModel
{
    public VoyageJournalRowViewModel(VoyageRecord voyage, VoyageNodeRecord node, VoyageBattleRecord? battle)
    {
        Voyage = voyage;
        Node = node;
        Battle = battle;
    }

    public VoyageRecord Voyage { get; }
    public VoyageNodeRecord Node { get; }
    public VoyageBattleRecord? Battle { get; }
    /// <summary>
    /// Without a battle the last segment is empty, e.g. voyage "v1", sequence 3 gives "v1:3:".
    /// </summary>
    public string RowId => $"{Voyage.VoyageId}:{Node.Sequence}:{Battle?.BattleId}";
    public string VoyageId => Voyage.VoyageId;
    public DateTimeOffset ObservedAt => Node.ObservedAt;
    /// <summary>
    /// Formats ObservedAt in its stored offset; the map summary texts convert with ToLocalTime
    /// first.
    /// </summary>
    public string StartedText => ObservedAt.ToString("MM/dd HH:mm");
    public string MapText => Voyage.MapText;
    public string FleetText => VoyageFleetDisplayText.Format(Voyage);
    /// <summary>
    /// The first ship of the starting fleet is shown as flagship, or "--" when the fleet list is
    /// empty.
    /// </summary>
    public string FlagshipName => Voyage.StartingFleet.FirstOrDefault()?.Name ?? "--";
    public string CategoryText => FormatNodeCategory(Node);
    public string NodeText => ResolveCellText(Voyage.MapAreaId, Voyage.MapInfoNo, Node.NodeNo);
    /// <summary>
    /// Node numbers of zero or below give "--"; otherwise the catalog letter is used, falling back
    /// to the bare number, e.g. 5 gives "5".
    /// </summary>
    internal static string ResolveCellText(int area, int map, int nodeNo) => nodeNo <= 0 ? "--" : MapNodeLetterCatalog.Current.Resolve(area, map, nodeNo) ?? nodeNo.ToString();
    /// <summary>
    /// The battle's formation wins over the node's; whitespace-only text counts as missing at both
    /// levels.
    /// </summary>
    public string FormationText => string.IsNullOrWhiteSpace(Battle?.FormationText) ? (string.IsNullOrWhiteSpace(Node.FormationText) ? "--" : Node.FormationText) : Battle.FormationText;
    public string EnemyFleetName => DisplayConstants.OrNoData(Battle?.EnemyFleetName);
    public string ResultRank => DisplayConstants.OrNoData(Battle?.ResultRank);
    public string DropName => DisplayConstants.OrNoData(Battle?.DropName);
    /// <summary>
    /// A node that carries only a BattleId, with no battle record, still counts as fought, so boss
    /// flags and drop grouping treat it as a battle node.
    /// </summary>
    public bool HasAnyBattle => Battle is not null || !string.IsNullOrWhiteSpace(Node.BattleId);
    public bool HasBossBattle => Node.IsBoss && HasAnyBattle;
    public bool HasDrop => !string.IsNullOrWhiteSpace(Battle?.DropName);
    /// <summary>
    /// Compares the raw rank ignoring case, without trimming; a row without a battle never matches
    /// a non-null rank.
    /// </summary>
    public bool MatchesRank(string rank) => string.Equals(Battle?.ResultRank, rank, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The checks run in a fixed order: the "none" event first, then air raid, air battle, battle,
    /// and finally the raw event text.
    /// </summary>
    public static string FormatNodeCategory(VoyageNodeRecord node)
    {
        // A blank event kind defaults to the "node reached" text, so a plain visit never yields an
        // empty category.
        var eventKind = string.IsNullOrWhiteSpace(node.EventKind) ? "マス到達" : node.EventKind.Trim();
        // && binds tighter than ||, so this reads as EventId 6 with kind 0 or 6, or either textual
        // "event 6/x" form.
        if (node.EventId == 6 && node.EventKindId is 0 or 6 ||
            string.Equals(eventKind, "event 6/0", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(eventKind, "event 6/6", StringComparison.OrdinalIgnoreCase))
            return "なし";
        // The air raid check comes before the battle check, so a node with a BattleId whose text
        // mentions an air raid is still reported as an air raid.
        if (eventKind.Contains("空襲", StringComparison.Ordinal))
            return "空襲";
        if (eventKind.Contains("航空戦", StringComparison.Ordinal))
            return "航空戦";
        // A BattleId alone is enough to classify the node as a battle, even when the event text
        // says nothing about combat.
        if (!string.IsNullOrWhiteSpace(node.BattleId) || eventKind.Contains("戦闘", StringComparison.Ordinal))
            return node.IsBoss ? "戦闘（ボス）" : "戦闘";
        // Any other event text is returned trimmed and unchanged.
        return eventKind;
    }
}

public sealed class VoyageMapRecordViewModel
{
    /// <summary>
    /// Returns null unless the usable rows come from exactly one map, so callers must handle null
    /// for empty or mixed input.
    /// </summary>
    public static VoyageMapRecordViewModel? Create(
        IEnumerable<VoyageJournalRowViewModel> rows,
        Func<string, int>? shipRarityResolver = null)
    {
        // Rows with node number zero or below are dropped first, so they neither count as a map
        // nor become nodes.
        var groups = rows
            .Where(row => row.Node.NodeNo > 0)
            .ToArray()
            .GroupBy(row => new { row.Voyage.MapAreaId, row.Voyage.MapInfoNo })
            .ToArray();
        // For example, rows from maps 1-1 and 1-2 give two groups and null; no usable rows give
        // zero groups and also null.
        if (groups.Length != 1)
            return null;

        var group = groups[0];

        return new VoyageMapRecordViewModel
        {
            MapAreaId = group.Key.MapAreaId,
            MapInfoNo = group.Key.MapInfoNo,
            MapText = group.OrderByDescending(row => row.ObservedAt).Select(row => row.MapText).FirstOrDefault() ?? string.Empty,
            Nodes = group
                .GroupBy(row => row.Node.NodeNo)
                .Select(nodeGroup => VoyageMapNodeSummaryViewModel.Create(nodeGroup, shipRarityResolver))
                .OrderBy(node => node.NodeNo)
                .ToArray()
        };
    }

    public int MapAreaId { get; init; }
    public int MapInfoNo { get; init; }
    public string MapText { get; init; } = string.Empty;
    public IReadOnlyList<VoyageMapNodeSummaryViewModel> Nodes { get; init; } = Array.Empty<VoyageMapNodeSummaryViewModel>();
}

public sealed class VoyageMapNodeSummaryViewModel
{
    public int NodeNo { get; init; }
    public string NodeTitle => string.IsNullOrWhiteSpace(NodeLabel) ? $"マス {NodeNo}" : $"{NodeLabel} マス";
    public string NodeLabel { get; init; } = string.Empty;
    public string CategoryText { get; init; } = string.Empty;
    public bool IsBoss { get; init; }
    public int EventColorNo { get; init; }
    public int VisitCount { get; init; }
    public int BattleCount { get; init; }
    public int DropCount { get; init; }
    /// <summary>
    /// Clamped at zero, so an inconsistent count can never show a negative value.
    /// </summary>
    public int NoDropCount => Math.Max(0, BattleCount - DropCount);
    public DateTimeOffset LastObservedAt { get; init; }
    /// <summary>
    /// Converted to local time before formatting, unlike the journal row's StartedText.
    /// </summary>
    public string LastObservedText => LastObservedAt.ToLocalTime().ToString("yyyy/MM/dd HH:mm");
    public string VisitCountText => $"到達 {VisitCount} 回";
    public string BattleCountText => $"戦闘 {BattleCount} 回";
    /// <summary>
    /// With no battles the rate shows "--", avoiding a division by zero; otherwise it shows
    /// drops/battles with one decimal.
    /// </summary>
    public string OverallDropRateText => BattleCount == 0
        ? "--"
        : $"{DropCount}/{BattleCount} ({VoyageJournalEvaluationSource.Percentage(DropCount, BattleCount):F1}%)";
    public IReadOnlyList<VoyageMapEventResultViewModel> EventResults { get; init; } = Array.Empty<VoyageMapEventResultViewModel>();
    public VoyageFleetEvaluationViewModel BattleStatistics { get; init; } = new();
    public IReadOnlyList<VoyageMapDropStatisticViewModel> DropStatistics { get; init; } = Array.Empty<VoyageMapDropStatisticViewModel>();

    /// <summary>
    /// Relies on the group being non-empty because rows[0] is read; GroupBy never produces empty
    /// groups.
    /// </summary>
    internal static VoyageMapNodeSummaryViewModel Create(
        IGrouping<int, VoyageJournalRowViewModel> group,
        Func<string, int>? shipRarityResolver)
    {
        // Newest first, so "first" is the latest visit and supplies the category, the last-seen
        // time and the label fallback.
        var rows = group.OrderByDescending(row => row.ObservedAt).ToArray();
        var first = rows[0];
        // Battles are deduplicated by voyage id plus battle id, so two rows repeating battle "b2"
        // of voyage "v1" count once, while VisitCount still counts both rows.
        var battles = rows
            .Where(row => row.Battle is not null)
            .GroupBy(row => row.VoyageId + ":" + row.Battle!.BattleId, StringComparer.Ordinal)
            .Select(battleGroup => battleGroup.First())
            .ToArray();
        // Drops are taken from the deduplicated battles, so DropCount can never exceed
        // BattleCount.
        var drops = battles.Where(row => !string.IsNullOrWhiteSpace(row.Battle!.DropName)).ToArray();

        // The catalog label wins over the node's own trimmed label. IsBoss holds if any visit was
        // a boss visit, and EventColorNo is the first positive color, newest first. Drop
        // statistics use per-rank denominators: with 4 S battles, 3 of them dropping ships and 2
        // of those dropping X, X gets Count 2, BattleCount 4, TotalDropCount 3. Rarity is 0
        // without a resolver, and sorting runs by rank, then rarity descending, count descending
        // and name.
        return new VoyageMapNodeSummaryViewModel
        {
            NodeNo = group.Key,
            NodeLabel = MapNodeLetterCatalog.Current.Resolve(
                    first.Voyage.MapAreaId,
                    first.Voyage.MapInfoNo,
                    group.Key)
                ?? first.Node.NodeLabel?.Trim()
                ?? string.Empty,
            CategoryText = first.CategoryText,
            IsBoss = rows.Any(row => row.Node.IsBoss),
            EventColorNo = rows.Select(row => row.Node.EventColorNo).FirstOrDefault(colorNo => colorNo > 0),
            VisitCount = rows.Length,
            BattleCount = battles.Length,
            DropCount = drops.Length,
            LastObservedAt = first.ObservedAt,
            EventResults = rows.Select(VoyageMapEventResultViewModel.Create).ToArray(),
            BattleStatistics = VoyageFleetEvaluationViewModel.Create(rows),
            DropStatistics = drops
                .GroupBy(row => new
                {
                    ResultRank = VoyageResultRank.Normalize(row.Battle!.ResultRank),
                    DropName = row.Battle.DropName!
                })
                .Select(dropGroup => new VoyageMapDropStatisticViewModel
                {
                    ResultRank = dropGroup.Key.ResultRank,
                    DropName = dropGroup.Key.DropName,
                    Rarity = shipRarityResolver?.Invoke(dropGroup.Key.DropName) ?? 0,
                    Count = dropGroup.Count(),
                    BattleCount = battles.Count(row =>
                        string.Equals(
                            VoyageResultRank.Normalize(row.Battle!.ResultRank),
                            dropGroup.Key.ResultRank,
                            StringComparison.Ordinal)),
                    TotalDropCount = drops.Count(row =>
                        string.Equals(
                            VoyageResultRank.Normalize(row.Battle!.ResultRank),
                            dropGroup.Key.ResultRank,
                            StringComparison.Ordinal))
                })
                .OrderBy(item => VoyageResultRank.SortOrder(item.ResultRank))
                .ThenByDescending(item => item.Rarity)
                .ThenByDescending(item => item.Count)
                .ThenBy(item => item.DropName, StringComparer.Ordinal)
                .ToArray()
        };
    }
}

/// <summary>
/// One visit of a node, kept with its source row so the view can link back to the journal line.
/// </summary>
public sealed class VoyageMapEventResultViewModel
{
    public VoyageJournalRowViewModel? SourceRow { get; init; }
    public string ObservedText { get; init; } = string.Empty;
    public string EventText { get; init; } = string.Empty;
    public string ResultText { get; init; } = string.Empty;
    public string EnemyFleetText { get; init; } = string.Empty;
    public string DropText { get; init; } = string.Empty;

    internal static VoyageMapEventResultViewModel Create(VoyageJournalRowViewModel row)
    {
        return new VoyageMapEventResultViewModel
        {
            SourceRow = row,
            ObservedText = row.ObservedAt.ToLocalTime().ToString("MM/dd HH:mm"),
            EventText = row.CategoryText,
            ResultText = FormatResult(row.Battle?.ResultRank),
            EnemyFleetText = string.IsNullOrWhiteSpace(row.Battle?.EnemyFleetName) ? "なし" : row.Battle.EnemyFleetName!,
            DropText = string.IsNullOrWhiteSpace(row.Battle?.DropName) ? "なし" : row.Battle.DropName!
        };
    }

    /// <summary>
    /// Only ranks S through D are shown; E, "--" and any other value become "none".
    /// </summary>
    private static string FormatResult(string? resultRank)
    {
        return VoyageResultRank.Normalize(resultRank) switch
        {
            "S" or "A" or "B" or "C" or "D" => VoyageResultRank.Normalize(resultRank),
            _ => "なし"
        };
    }
}

/// <summary>
/// One ship dropped at one rank on one node. ObservedRateText relates it to battles at that rank,
/// and ShareText to all drops at that rank.
/// </summary>
public sealed class VoyageMapDropStatisticViewModel
{
    public string ResultRank { get; init; } = string.Empty;
    public string DropName { get; init; } = string.Empty;
    public int Rarity { get; init; }
    public int Count { get; init; }
    public int BattleCount { get; init; }
    public int TotalDropCount { get; init; }
    public string CountText => $"{Count} 隻";
    public string ObservedRateText => BattleCount == 0
        ? "--"
        : $"{Count}/{BattleCount} ({VoyageJournalEvaluationSource.Percentage(Count, BattleCount):F1}%)";
    public string ShareText => $"{Count}/{TotalDropCount}";
}

public sealed class VoyageDropSummaryViewModel
{
    public string MapText { get; init; } = string.Empty;
    public string NodeText { get; init; } = string.Empty;
    public string NodeKindText { get; init; } = string.Empty;
    public string DropName { get; init; } = string.Empty;
    public string ResultRank { get; init; } = string.Empty;
    public int Rarity { get; init; }
    public int DropCount { get; init; }
    public int NodeDropCount { get; init; }
    public string CountText => DropCount.ToString();
    public string ShareText => $"{DropCount}/{NodeDropCount}";

    /// <summary>
    /// Unlike the node summary, this counts every row that has a drop, with no deduplication by
    /// battle id, and it spans all maps.
    /// </summary>
    public static IReadOnlyList<VoyageDropSummaryViewModel> Create(IEnumerable<VoyageJournalRowViewModel> rows, Func<string, int>? shipRarityResolver = null)
    {
        return rows
            .Where(row => row.HasDrop)
            .GroupBy(row => new
            {
                row.MapText,
                row.NodeText,
                NodeKindText = row.HasBossBattle ? "ボス" : "通常",
                ResultRank = VoyageResultRank.Normalize(row.Battle?.ResultRank)
            })
            .SelectMany(nodeGroup =>
            {
                // The group key includes the rank and the boss flag, so the total is the number of
                // drops at that map, node, kind and rank; for example, 5 S-rank boss drops give
                // each ship a share of n/5.
                var total = nodeGroup.Count();
                return nodeGroup.GroupBy(row => row.DropName).Select(dropGroup => new VoyageDropSummaryViewModel
                {
                    MapText = nodeGroup.Key.MapText,
                    NodeText = nodeGroup.Key.NodeText,
                    NodeKindText = nodeGroup.Key.NodeKindText,
                    ResultRank = nodeGroup.Key.ResultRank,
                    DropName = dropGroup.Key,
                    Rarity = shipRarityResolver?.Invoke(dropGroup.Key) ?? 0,
                    DropCount = dropGroup.Count(),
                    NodeDropCount = total
                });
            })
            .OrderBy(item => item.MapText, StringComparer.Ordinal)
            .ThenBy(item => item.NodeText, StringComparer.Ordinal)
            .ThenBy(item => VoyageResultRank.SortOrder(item.ResultRank))
            .ThenByDescending(item => item.Rarity)
            .ThenByDescending(item => item.DropCount)
            .ThenBy(item => item.DropName, StringComparer.Ordinal)
            .ToArray();
    }
}

/// <summary>
/// Keeps grouping and ordering consistent by giving every rank one canonical spelling.
/// </summary>
internal static class VoyageResultRank
{
    /// <summary>
    /// For example, " s " becomes "S", and null or blank becomes "--".
    /// </summary>
    public static string Normalize(string? resultRank) =>
        string.IsNullOrWhiteSpace(resultRank) ? "--" : resultRank.Trim().ToUpperInvariant();

    /// <summary>
    /// Expects normalized input; "--" and any unrecognised or lower-case value sort last, with 6.
    /// </summary>
    public static int SortOrder(string resultRank) => resultRank switch
    {
        "S" => 0,
        "A" => 1,
        "B" => 2,
        "C" => 3,
        "D" => 4,
        "E" => 5,
        _ => 6
    };
}
