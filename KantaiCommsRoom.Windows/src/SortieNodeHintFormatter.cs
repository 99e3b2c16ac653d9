using System.Globalization;
using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// Texts of the sortie hint in the 出撃艦隊 tab: the status line, the node reached, its category
/// and the formation the enemy took at the same node last time.
/// </summary>
internal static class SortieNodeHintFormatter
{
    public static string FormatStatus(VoyageRecord? voyage, bool visible)
    {
        if (!visible)
        {
            // When hidden, the waiting text is shown whatever the voyage.
            return "出撃待機";
        }

        return voyage is null || string.IsNullOrWhiteSpace(voyage.MapText)
            ? "出撃中"
            : $"出撃中 {voyage.MapText}";
    }

    public static string FormatPendingHint(VoyageRecord? voyage, bool visible)
    {
        if (!visible)
        {
            return "出撃待機";
        }

        return voyage is null || string.IsNullOrWhiteSpace(voyage.MapText)
            ? "最初のマスへ移動中"
            : $"{voyage.MapText} 最初のマスへ移動中";
    }

    /// <summary>
    /// Only battle nodes (normal, boss and air-raid battles) have an enemy formation to recall.
    /// </summary>
    public static bool ShouldShowFormationHint(VoyageNodeRecord node) =>
        node.NodeNo > 0 && (node.EventId is 4 or 5 or 10 || node.IsBoss);

    /// <summary>
    /// The formation met at the same node of the same map on the previous sortie; empty when that
    /// sortie never reached the node or recorded no formation there.
    /// </summary>
    public static string FindPreviousFormation(
        VoyageRecord? previousVoyage,
        VoyageRecord activeVoyage,
        VoyageNodeRecord node)
    {
        // The active sortie itself and sorties on other maps give nothing to recall.
        if (previousVoyage is null
            || string.Equals(previousVoyage.VoyageId, activeVoyage.VoyageId, StringComparison.Ordinal)
            || previousVoyage.MapAreaId != activeVoyage.MapAreaId
            || previousVoyage.MapInfoNo != activeVoyage.MapInfoNo)
        {
            return string.Empty;
        }

        // If the node was passed more than once, the last visit with a formation wins.
        return previousVoyage.Nodes
            .LastOrDefault(previous => previous.NodeNo == node.NodeNo && !string.IsNullOrWhiteSpace(previous.FormationText))
            ?.FormationText ?? string.Empty;
    }

    public static string FormatNodeLabel(VoyageNodeRecord node)
    {
        // A blank label falls back to the node number, e.g. 5 gives "5マス".
        var label = string.IsNullOrWhiteSpace(node.NodeLabel)
            ? node.NodeNo.ToString(CultureInfo.InvariantCulture)
            : node.NodeLabel;
        return $"{label}マス";
    }

    public static string FormatNodeCategoryLabel(VoyageNodeRecord node) =>
        node.IsBoss ? "ボス" : node.EventKind;

    /// <summary>
    /// Nodes that need the admiral's attention: the boss, a maelstrom and a long-range air raid.
    /// </summary>
    public static bool IsAttentionNode(VoyageNodeRecord node) =>
        node.IsBoss || node.EventId is 3 or 10 || (node.EventId is 4 or 5 && node.EventKindId == 6);
}
