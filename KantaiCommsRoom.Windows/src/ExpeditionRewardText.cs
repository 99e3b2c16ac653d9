using System.Globalization;
using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// Reward texts of the expedition lists. Use-item names come from the game's master once it has
/// been received; until then an item shows its number.
/// </summary>
public static class ExpeditionRewardText
{
    /// <summary>
    /// The labels follow the resource list's positions: fuel, ammo, steel, bauxite.
    /// </summary>
    private static readonly string[] ResourceLabels = ["燃", "弾", "鋼", "ボ"];
    private static IReadOnlyDictionary<int, string> masterUseItemNames = new Dictionary<int, string>();

    public static void SetMasterUseItemNames(IReadOnlyDictionary<int, string> names)
    {
        // The copy is published with a volatile write and read with a volatile read. Another
        // thread therefore sees either the whole old table or the whole new one.
        Volatile.Write(ref masterUseItemNames, new Dictionary<int, string>(names));
    }

    public static string ResolveUseItemName(int useItemId) =>
        Volatile.Read(ref masterUseItemNames).TryGetValue(useItemId, out var name) && !string.IsNullOrWhiteSpace(name)
            ? name
            : $"アイテム#{useItemId.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>
    /// One line such as "燃30 弾30 高速修復材x1": the resources above zero in the order fuel, ammo,
    /// steel, bauxite, then the items.
    /// </summary>
    public static string FormatCompactRewards(IReadOnlyList<int> resources, IReadOnlyList<MissionRewardItemSnapshot> rewardItems)
    {
        var parts = new List<string>();
        // Entries past the fourth are ignored, and a shorter list simply shows fewer resources.
        for (var index = 0; index < Math.Min(resources.Count, ResourceLabels.Length); index++)
        {
            if (resources[index] > 0)
            {
                parts.Add(ResourceLabels[index] + resources[index].ToString(CultureInfo.InvariantCulture));
            }
        }

        foreach (var item in rewardItems.Where(item => item.Count > 0))
        {
            // An item's own name wins, and the master lookup fills in items that arrived without
            // one.
            var name = string.IsNullOrWhiteSpace(item.Name) ? ResolveUseItemName(item.UseItemId) : item.Name;
            parts.Add($"{name}x{item.Count.ToString(CultureInfo.InvariantCulture)}");
        }

        // With nothing to show, the text is "報酬なし" rather than an empty string.
        return parts.Count > 0 ? string.Join(" ", parts) : "報酬なし";
    }
}
