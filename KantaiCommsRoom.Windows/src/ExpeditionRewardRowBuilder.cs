/*
 * Builds an expedition's reward list as display rows: the four resource amounts first, then use
 * items from the mission snapshot, then use-item extras from the static master data. Icons come
 * from the two resolver delegates the caller supplies, and each call builds a fresh list. A shared
 * set of (item id, count) pairs keeps one item from showing twice across the two item sources. An
 * empty result becomes a single placeholder row.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Media;
using KantaiCommsRoom.Windows.Browser;

namespace KantaiCommsRoom.Windows;

internal static class ExpeditionRewardRowBuilder
{
    public static IReadOnlyList<QuestRewardRowViewModel> Build(
        ExpeditionListItemViewModel expedition,
        ExpeditionRewardRowMode mode,
        System.Func<BrowserCacheResourceIcon, ImageSource?> resolveResourceIcon,
        System.Func<int, ImageSource?> resolveItemIcon)
    {
        // Only GreatSuccess sets this, so Catalog and any other mode format resources as a plain
        // success.
        var greatSuccess = mode == ExpeditionRewardRowMode.GreatSuccess;
        var rows = new List<QuestRewardRowViewModel>();
        AddResourceReward(rows, resolveResourceIcon, BrowserCacheResourceIcon.Fuel, "燃料", expedition.Fuel, greatSuccess);
        AddResourceReward(rows, resolveResourceIcon, BrowserCacheResourceIcon.Ammo, "弾薬", expedition.Ammo, greatSuccess);
        AddResourceReward(rows, resolveResourceIcon, BrowserCacheResourceIcon.Steel, "鋼材", expedition.Steel, greatSuccess);
        AddResourceReward(rows, resolveResourceIcon, BrowserCacheResourceIcon.Bauxite, "ボーキ", expedition.Bauxite, greatSuccess);

        // Keyed on id and count together: mission item 10 x2 followed by master item 10 x2 yields
        // one row, but 10 x2 and 10 x3 yield two.
        var seenItems = new HashSet<(int UseItemId, int Count)>();
        // Mission items are added before master extras, so when both list the same pair, the
        // mission's entry is the one kept.
        var missionRewardItems = expedition.Mission?.RewardItems ?? Array.Empty<KantaiCommsRoom.Core.Kancolle.Models.MissionRewardItemSnapshot>();
        foreach (var rewardItem in missionRewardItems)
        {
            AddRewardItem(rows, seenItems, rewardItem.UseItemId, rewardItem.Count, rewardItem.Name, resolveResourceIcon, resolveItemIcon);
        }

        var staticRewardItems = expedition.Master?.ExtraRewardItems ?? Array.Empty<KantaiCommsRoom.Core.Expeditions.ExpeditionRewardItem>();
        foreach (var item in staticRewardItems)
        {
            // Only entries whose Kind is exactly "useItem" (ordinal, case-sensitive) become rows.
            if (!string.Equals(item.Kind, "useItem", StringComparison.Ordinal))
            {
                continue;
            }

            // Catalog mode lists every use-item extra whatever its success flags; other modes drop
            // extras flagged for the other outcome.
            if (mode != ExpeditionRewardRowMode.Catalog && !ShouldShowExtraReward(item, greatSuccess))
            {
                continue;
            }

            AddRewardItem(rows, seenItems, item.Id, item.Count,
                ExpeditionRewardText.ResolveUseItemName(item.Id), resolveResourceIcon, resolveItemIcon);
        }

        // Guarantees at least one row, so an expedition with no positive rewards still shows a
        // text-only row with no icon.
        if (rows.Count == 0)
        {
            rows.Add(new QuestRewardRowViewModel { Text = "報酬なし" });
        }

        return rows;
    }

    private static void AddResourceReward(
        List<QuestRewardRowViewModel> rows,
        System.Func<BrowserCacheResourceIcon, ImageSource?> resolveResourceIcon,
        BrowserCacheResourceIcon icon,
        string label,
        int value,
        bool greatSuccess)
    {
        if (value <= 0)
        {
            return;
        }

        rows.Add(new QuestRewardRowViewModel
        {
            IconSource = resolveResourceIcon(icon),
            Text = label + " " + FleetFormat.FormatExpeditionResourceValue(value, greatSuccess),
        });
    }

    private static void AddRewardItem(
        List<QuestRewardRowViewModel> rows,
        System.Collections.Generic.HashSet<(int UseItemId, int Count)> seenItems,
        int useItemId,
        int count,
        string? name,
        System.Func<BrowserCacheResourceIcon, ImageSource?> resolveResourceIcon,
        System.Func<int, ImageSource?> resolveItemIcon)
    {
        // Non-positive ids or counts are rejected before the set is touched, and Add returning
        // false drops a repeated pair.
        if (useItemId <= 0 || count <= 0 || !seenItems.Add((useItemId, count)))
        {
            return;
        }

        // A blank name falls back to the lookup by id, and the invariant culture keeps the count's
        // digits independent of the UI locale.
        rows.Add(new QuestRewardRowViewModel
        {
            IconSource = ResolveRewardItemIcon(useItemId, resolveResourceIcon, resolveItemIcon),
            Text = (string.IsNullOrWhiteSpace(name) ? ExpeditionRewardText.ResolveUseItemName(useItemId) : name!)
                + " x" + count.ToString(CultureInfo.InvariantCulture),
        });
    }

    /// <summary>
    /// Ids 1 to 4 take fixed icons from the resource resolver; any other id goes to the item
    /// resolver, which can yield null.
    /// </summary>
    private static ImageSource? ResolveRewardItemIcon(
        int useItemId,
        System.Func<BrowserCacheResourceIcon, ImageSource?> resolveResourceIcon,
        System.Func<int, ImageSource?> resolveItemIcon)
        => useItemId switch
        {
            1 => resolveResourceIcon(BrowserCacheResourceIcon.InstantRepair),
            2 => resolveResourceIcon(BrowserCacheResourceIcon.InstantBuild),
            3 => resolveResourceIcon(BrowserCacheResourceIcon.DevelopmentMaterial),
            4 => resolveResourceIcon(BrowserCacheResourceIcon.ImprovementMaterial),
            _ => resolveItemIcon(useItemId),
        };

    /// <summary>
    /// In great-success mode an item marked SuccessOnly is hidden, otherwise one marked
    /// GreatSuccessOnly is; an item with neither flag always shows.
    /// </summary>
    private static bool ShouldShowExtraReward(KantaiCommsRoom.Core.Expeditions.ExpeditionRewardItem item, bool greatSuccess)
        => greatSuccess ? !item.SuccessOnly : !item.GreatSuccessOnly;
}
