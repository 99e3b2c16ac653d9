/*
 * Turns each HarborSnapshot into two lists of quest row view models: every quest, and a home list
 * of quests whose State is 2 or more. It also produces a count text and keeps search, period
 * filter and per-quest expansion state across updates. Update starts a background preparation that
 * hashes the values the rows depend on; when that signature matches the last applied one, only the
 * count text is refreshed. Rows are built on the thread pool and applied through the dispatcher of
 * questCountText, where a generation counter drops results from superseded updates. Filtering uses
 * the default collection view of questRows, and reward, category and period text come from quest
 * master data and quest codes.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.Pipeline;
using KantaiCommsRoom.Windows.Browser;
using KantaiCommsRoom.Windows.Common;
using Serilog;

namespace KantaiCommsRoom.Windows;

public sealed class QuestListView
{
    /// <summary>
    /// Paired by index with QuestRewardMaterialIcons and with the index switch in
    /// ResolveMaterialStock; the array length also caps how many RewardMaterials entries become
    /// rows.
    /// </summary>
    private static readonly string[] QuestRewardMaterialLabels = { "\u71c3\u6599", "\u5f3e\u85ac", "\u92fc\u6750", "\u30dc\u30fc\u30ad" };
    private static readonly BrowserCacheResourceIcon[] QuestRewardMaterialIcons =
    {
        BrowserCacheResourceIcon.Fuel,
        BrowserCacheResourceIcon.Ammo,
        BrowserCacheResourceIcon.Steel,
        BrowserCacheResourceIcon.Bauxite,
    };
    /// <summary>
    /// True for a period letter D, M, Q, W or Y in either case; a code counts as period-prefixed
    /// only when such a letter is followed by a category letter.
    /// </summary>
    private static bool IsQuestPeriodPrefix(char value)
    {
        char c = char.ToUpperInvariant(value);
        return c is 'D' or 'M' or 'Q' or 'W' or 'Y';
    }

    /// <summary>
    /// Category letters A through G in either case, which ResolveQuestCategoryFromCode maps to
    /// category names.
    /// </summary>
    private static bool IsQuestCategoryCode(char value)
    {
        char c = char.ToUpperInvariant(value);
        return c is >= 'A' and <= 'G';
    }

    private readonly BatchObservableCollection<QuestRowViewModel> questRows;
    private readonly BatchObservableCollection<QuestRowViewModel> homeQuestRows;
    private readonly TextBlock questCountText;
    private readonly TextBlock questTabCountText;
    private readonly SafeGamePipeline pipeline;
    private readonly GameImageResolver images;
    /// <summary>
    /// Signature of the rows last written to the collections; null until the first apply, so the
    /// first snapshot never matches and always builds rows.
    /// </summary>
    private int? lastQuestRowsSignature;
    /// <summary>
    /// Bumped by each Update; a prepared result is applied only if no newer Update began while it
    /// was being prepared.
    /// </summary>
    private int updateGeneration;
    /// <summary>
    /// Used as the shown maximum when the snapshot has no MaxQuestCount, unless the active count is
    /// larger.
    /// </summary>
    private const int DefaultMaxQuestCount = 5;
    /// <summary>
    /// Use item ids 1 through 4 take their stock from ResourceSnapshot fields rather than the
    /// pipeline, use resource icons, and are excluded from reward search.
    /// </summary>
    private const int MinConsumableUseItemId = 1;
    private const int MaxConsumableUseItemId = 4;
    private string questSearchQuery = string.Empty;
    /// <summary>
    /// "すべて" passes every row, "限定" passes only limited rows, and any other value is compared
    /// ordinally with the row's Period.
    /// </summary>
    private string questPeriodFilter = "すべて";
    /// <summary>
    /// Quest ids the user expanded, kept so rows rebuilt by later updates start with the same
    /// IsExpanded value.
    /// </summary>
    private readonly HashSet<int> expandedQuestIds = [];

    public QuestListView(
        BatchObservableCollection<QuestRowViewModel> questRows,
        BatchObservableCollection<QuestRowViewModel> homeQuestRows,
        TextBlock questCountText,
        TextBlock questTabCountText,
        SafeGamePipeline pipeline,
        GameImageResolver images)
    {
        this.questRows = questRows;
        this.homeQuestRows = homeQuestRows;
        this.questCountText = questCountText;
        this.questTabCountText = questTabCountText;
        this.pipeline = pipeline;
        this.images = images;
    }

    public void Update(HarborSnapshot snapshot)
    {
        // The last signature is captured here, so the background work compares against what had
        // been applied at the time of this call.
        int generation = ++updateGeneration;
        QuestRowsPreparationContext context = new(lastQuestRowsSignature);
        // Not awaited; PrepareAndApplyAsync catches its own exceptions, so a failure is logged
        // rather than left unobserved.
        _ = PrepareAndApplyAsync(snapshot, context, generation);
    }

    private async Task PrepareAndApplyAsync(HarborSnapshot snapshot, QuestRowsPreparationContext context, int generation)
    {
        long startedAt = Stopwatch.GetTimestamp();
        try
        {
            // ConfigureAwait(false) is enough because all UI work afterwards is sent explicitly
            // through the dispatcher.
            QuestRowsPreparedUpdate update = await Task.Run(() => PrepareUpdate(snapshot, context)).ConfigureAwait(false);
            double prepareMilliseconds = Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds;
            // The apply step touches TextBlocks and bound collections, so it must run on the UI
            // thread; Background priority lets input and rendering go first.
            await questCountText.Dispatcher.InvokeAsync(() =>
            {
                // A newer Update has started, so this result is stale; without the check a slow
                // older preparation could overwrite newer rows.
                if (generation != updateGeneration)
                {
                    return;
                }

                long applyStartedAt = Stopwatch.GetTimestamp();
                ApplyPreparedUpdate(update);
                Log.Information(
                    "任務 UI 更新: rowsChanged={RowsChanged} quests={QuestCount} prepareMs={PrepareMs:F1} applyMs={ApplyMs:F1}",
                    update.RowsChanged,
                    snapshot.Quests.Count,
                    prepareMilliseconds,
                    Stopwatch.GetElapsedTime(applyStartedAt).TotalMilliseconds);
            }, System.Windows.Threading.DispatcherPriority.Background);
        }
        catch (TaskCanceledException)
        {
        }
        catch (InvalidOperationException) when (questCountText.Dispatcher.HasShutdownStarted)
        {
        }
        catch (Exception ex)
        {
            // Cancellation and InvalidOperationException during dispatcher shutdown are swallowed
            // above; any other failure is logged and the current rows stay as they were.
            Log.Warning(ex, "任務 UI の背景準備に失敗");
        }
    }

    private QuestRowsPreparedUpdate PrepareUpdate(HarborSnapshot snapshot, QuestRowsPreparationContext context)
    {
        // Computed on every pass because the count text is applied even when the rows are
        // unchanged.
        string countText = FormatQuestCountText(snapshot);
        int signature = ComputeQuestRowsSignature(snapshot);
        // Returns RowsChanged false with empty lists, so ApplyPreparedUpdate refreshes only the
        // count text and keeps the existing rows.
        if (signature == context.LastSignature)
        {
            return new QuestRowsPreparedUpdate(signature, countText, false, [], []);
        }

        IReadOnlyList<QuestSnapshot> quests = snapshot.Quests;
        // Nothing received yet: each list gets a single waiting placeholder instead of being left
        // empty.
        if (quests.Count == 0)
        {
            return new QuestRowsPreparedUpdate(
                signature,
                countText,
                true,
                [QuestRowViewModel.Placeholder("任務情報 未受信", "待機")],
                [QuestRowViewModel.Placeholder("受領任務 未受信", "待機")]);
        }

        // Fleet 1 drives the fleet requirement lines of every row; its ships are part of the
        // signature, so a fleet change rebuilds rows.
        FleetSnapshot? firstFleet = snapshot.GetFleet(1);
        QuestRowViewModel[] preparedQuestRows = SortQuestsForDisplay(quests)
            .Select(quest => CreateQuestRow(quest, firstFleet, snapshot.Resources))
            .ToArray();
        // The home list is built from separate row instances with the same sort, limited to quests
        // with State 2 or more.
        QuestRowViewModel[] preparedHomeQuestRows = SortQuestsForDisplay(quests.Where(static quest => quest.State >= 2))
            .Select(quest => CreateQuestRow(quest, firstFleet, snapshot.Resources))
            .ToArray();
        return new QuestRowsPreparedUpdate(
            signature,
            countText,
            true,
            preparedQuestRows,
            preparedHomeQuestRows.Length == 0
                ? [QuestRowViewModel.Placeholder("受領中の任務はありません", "情報")]
                : preparedHomeQuestRows);
    }

    private void ApplyPreparedUpdate(QuestRowsPreparedUpdate update)
    {
        // Both count texts update even when RowsChanged is false.
        questCountText.Text = update.CountText;
        questTabCountText.Text = update.CountText;
        if (!update.RowsChanged)
        {
            return;
        }

        // Recorded only when rows are actually replaced, and only on the UI thread, which is where
        // Update reads it.
        lastQuestRowsSignature = update.Signature;
        // Expansion is restored before the rows reach the collections, so expanded quests stay
        // open across rebuilds.
        foreach (QuestRowViewModel row in update.QuestRows.Concat(update.HomeQuestRows))
        {
            row.IsExpanded = expandedQuestIds.Contains(row.QuestId);
        }

        questRows.ReplaceAll(update.QuestRows);
        homeQuestRows.ReplaceAll(update.HomeQuestRows);
    }

    /// <summary>
    /// Carries the signature captured by Update into the thread-pool preparation.
    /// </summary>
    private sealed record QuestRowsPreparationContext(int? LastSignature);

    /// <summary>
    /// Output of PrepareUpdate; when RowsChanged is false the two lists are empty and are not used.
    /// </summary>
    private sealed record QuestRowsPreparedUpdate(
        int Signature,
        string CountText,
        bool RowsChanged,
        IReadOnlyList<QuestRowViewModel> QuestRows,
        IReadOnlyList<QuestRowViewModel> HomeQuestRows);

    public void ApplySearch(string? text)
    {
        // Null becomes empty, which FilterQuestRow treats as no search.
        questSearchQuery = text?.Trim() ?? string.Empty;
        RefreshFilter();
    }

    public void ApplyPeriodFilter(string? period)
    {
        // Null or blank input resets the filter to the all label.
        questPeriodFilter = string.IsNullOrWhiteSpace(period) ? "すべて" : period.Trim();
        RefreshFilter();
    }

    /// <summary>
    /// Only questRows is filtered; homeQuestRows is unaffected. Setting Filter the first time makes
    /// the view evaluate it. Later calls just refresh, because FilterQuestRow reads the current
    /// query fields.
    /// </summary>
    private void RefreshFilter()
    {
        ICollectionView? view = CollectionViewSource.GetDefaultView(questRows);
        if (view == null)
        {
            return;
        }
        if (view.Filter == null)
        {
            view.Filter = FilterQuestRow;
        }
        else
        {
            view.Refresh();
        }
    }

    /// <summary>
    /// Only this row instance changes now; a row with the same QuestId in the other list picks up
    /// the stored state when rows are next rebuilt.
    /// </summary>
    public void ToggleExpansion(QuestRowViewModel quest)
    {
        quest.IsExpanded = !quest.IsExpanded;
        if (quest.IsExpanded)
        {
            expandedQuestIds.Add(quest.QuestId);
        }
        else
        {
            expandedQuestIds.Remove(quest.QuestId);
        }
    }

    /// <summary>
    /// Non-row items are hidden. Rows with QuestId 0 or below pass regardless of period and search.
    /// </summary>
    private bool FilterQuestRow(object item)
    {
        if (item is not QuestRowViewModel quest)
        {
            return false;
        }
        if (quest.QuestId <= 0)
        {
            return true;
        }

        if (!MatchesPeriodFilter(quest))
        {
            return false;
        }

        // Case-insensitive ordinal substring match on SearchText, which holds the quest name and
        // reward texts, so searching a reward name finds the quest.
        return string.IsNullOrEmpty(questSearchQuery) ||
            quest.SearchText.Contains(questSearchQuery, StringComparison.OrdinalIgnoreCase);
    }

    private bool MatchesPeriodFilter(QuestRowViewModel quest)
    {
        return questPeriodFilter switch
        {
            "すべて" => true,
            "限定" => quest.IsLimited,
            _ => string.Equals(quest.Period, questPeriodFilter, StringComparison.Ordinal),
        };
    }

    /// <summary>
    /// HashCode is seeded randomly per process, so signatures are comparable only within one run,
    /// which is how lastQuestRowsSignature uses them. For master reward and requirement lists only
    /// their counts are hashed, not their contents.
    /// </summary>
    private static int ComputeQuestRowsSignature(HarborSnapshot snapshot)
    {
        HashCode hash = new();
        hash.Add(snapshot.ActiveQuestCount);
        hash.Add(snapshot.MaxQuestCount);
        hash.Add(snapshot.Quests.Count);
        foreach (QuestSnapshot quest in snapshot.Quests)
        {
            hash.Add(quest.QuestId);
            hash.Add(quest.State);
            hash.Add(quest.ProgressFlag);
            hash.Add(quest.ProgressPercent);
            hash.Add(quest.Badge);
            hash.Add(quest.LocalProgressText);
            hash.Add(quest.LocalProgressPercent);
            hash.Add(quest.DetailText);
            hash.Add(quest.Code);
            hash.Add(quest.Category);
            hash.Add(quest.Periodicity);
            hash.Add(quest.RewardText);
            IReadOnlyList<QuestProgressDetailLine>? progressRows = quest.LocalProgressRows;
            if (progressRows is not null)
            {
                foreach (QuestProgressDetailLine progressRow in progressRows)
                {
                    hash.Add(progressRow.Label);
                    hash.Add(progressRow.Current);
                    hash.Add(progressRow.Required);
                }
            }
            hash.Add(quest.MasterFixedRewards?.Count ?? 0);
            hash.Add(quest.MasterSelectRewards?.Count ?? 0);
            hash.Add(quest.MasterFleetRequirements?.Count ?? 0);
        }

        FleetSnapshot? fleet = snapshot.GetFleet(1);
        if (fleet is not null)
        {
            hash.Add(fleet.Ships.Count);
            for (int i = 0; i < fleet.Ships.Count; i++)
            {
                ShipSnapshot ship = fleet.Ships[i];
                // The 1-based position is included so that reordering the same ships still changes
                // the hash.
                hash.Add(i + 1);
                hash.Add(ship.ShipId);
                hash.Add(ship.ShipTypeId);
                hash.Add(ship.ShipClassId);
                hash.Add(ship.Level);
            }
        }
        else
        {
            // Fixed marker for a missing fleet, so a fleet appearing or disappearing changes the
            // hash.
            hash.Add(0);
        }

        ResourceSnapshot? resources = snapshot.Resources;
        if (resources is not null)
        {
            hash.Add(resources.Fuel);
            hash.Add(resources.Ammo);
            hash.Add(resources.Steel);
            hash.Add(resources.Bauxite);
            hash.Add(resources.InstantRepair);
            hash.Add(resources.InstantBuild);
            hash.Add(resources.DevelopmentMaterials);
            hash.Add(resources.ImprovementMaterials);
        }
        else
        {
            // Fixed marker for missing resources, distinct from a hash of real counts.
            hash.Add(-1);
        }

        return hash.ToHashCode();
    }

    /// <summary>
    /// Example: active 3 with no max gives "受領 3/5"; active 7 with no max gives "受領 7/7"; no active
    /// count gives "--" as the current value and a max of 5.
    /// </summary>
    private static string FormatQuestCountText(HarborSnapshot snapshot)
    {
        int count = snapshot.ActiveQuestCount ?? 0;
        int max = snapshot.MaxQuestCount ?? Math.Max(DefaultMaxQuestCount, count);
        string currentText = snapshot.ActiveQuestCount?.ToString() ?? "--";
        return $"受領 {currentText}/{max}";
    }

    private QuestRowViewModel CreateQuestRow(QuestSnapshot quest, FleetSnapshot? firstFleet, ResourceSnapshot? resources)
    {
        QuestProgressRowViewModel[] progressRowsData = (quest.LocalProgressRows ?? [])
            .Select(row => new QuestProgressRowViewModel
            {
                Label = row.Label,
                Current = row.Current,
                Required = row.Required,
            })
            .ToArray();
        IReadOnlyList<QuestRewardRowViewModel> rewardRows = BuildQuestRewardRows(quest, resources);
        IReadOnlyList<QuestRewardSelectGroupViewModel> selectRewardGroups = BuildQuestSelectRewardGroups(quest, resources);
        // Only rows with a positive Required count take part in the summary progress.
        QuestProgressRowViewModel[] meaningfulProgressRows = progressRowsData
            .Where(static row => row.Required > 0)
            .ToArray();
        int? currentProgress = null;
        int? requiredProgress = null;
        // One row is shown directly, e.g. 2 of 3. With several rows the summary counts how many
        // are met: rows 1/1, 0/2 and 3/3 give 2 of 3.
        if (meaningfulProgressRows.Length == 1)
        {
            currentProgress = meaningfulProgressRows[0].Current;
            requiredProgress = meaningfulProgressRows[0].Required;
        }
        else if (meaningfulProgressRows.Length > 1)
        {
            currentProgress = meaningfulProgressRows.Count(row => row.Current >= row.Required);
            requiredProgress = meaningfulProgressRows.Length;
        }
        // IsCompleted uses only the server ProgressPercent, while the displayed ProgressPercent
        // takes the larger of server and local values.
        QuestRowViewModel row = new()
        {
            QuestId = quest.QuestId,
            Name = quest.Name,
            Badge = FormatQuestBadge(quest),
            StatusText = quest.Badge,
            IsCompleted = quest.ProgressPercent >= 100,
            ServerProgressPercent = quest.ProgressPercent,
            Category = ResolveQuestCategory(quest.Category, quest.Code),
            Period = FormatQuestPeriod(quest.Code, quest.Periodicity),
        };
        // Limited means the code has the L-plus-four-digits form tested by IsSeasonalQuestCode;
        // the period filter's limited option relies on this flag.
        row.IsLimited = !string.IsNullOrWhiteSpace(quest.Code) && IsSeasonalQuestCode(quest.Code!);
        row.Marker = FormatQuestMarker(quest.Category, quest.Code, quest.Periodicity);
        row.DetailText = quest.DetailText;
        row.ProgressPercent = FormatQuestProgressPercent(quest);
        row.ProgressCurrent = currentProgress;
        row.ProgressRequired = requiredProgress;
        row.ProgressRows = progressRowsData;
        // The pipeline evaluates fleet requirements against fleet 1, which may be null; quests
        // without requirements get an empty list.
        row.FleetRequirementLines = quest.MasterFleetRequirements is { Count: > 0 }
            ? pipeline.DescribeFleetRequirements(quest.MasterFleetRequirements, firstFleet)
            : [];
        row.MapRequirementLines = quest.MasterMapRequirements ?? [];
        // The pipeline's hold gate evaluation is copied into view models holding each line's text
        // and whether it is satisfied.
        row.HoldGateLines = quest.MasterHoldGate is not null
            ? [.. pipeline.EvaluateHoldGate(quest.MasterHoldGate).Lines.Select(line => new QuestHoldLineViewModel
            {
                Text = line.Text,
                Satisfied = line.Satisfied,
            })]
            : [];
        row.RewardRows = rewardRows;
        row.SelectRewardGroups = selectRewardGroups;
        // Built after the reward rows so that search covers rewards as well as the name.
        row.SearchText = BuildQuestSearchText(quest.Name, rewardRows, selectRewardGroups);
        return row;
    }

    /// <summary>
    /// Joins the name, each fixed reward text and every select option text with single spaces,
    /// skipping blank parts.
    /// </summary>
    private static string BuildQuestSearchText(
        string name,
        IReadOnlyList<QuestRewardRowViewModel> rewardRows,
        IReadOnlyList<QuestRewardSelectGroupViewModel> selectRewardGroups)
    {
        var parts = new List<string> { name };
        parts.AddRange(rewardRows.Select(row => row.Text));
        foreach (QuestRewardSelectGroupViewModel group in selectRewardGroups)
        {
            parts.AddRange(group.Options.Select(option => option.Text));
        }

        return string.Join(" ", parts.Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    /// <summary>
    /// One group per master select group, labelled with its group number in invariant culture, e.g.
    /// group 2 gives "選択2".
    /// </summary>
    private IReadOnlyList<QuestRewardSelectGroupViewModel> BuildQuestSelectRewardGroups(
        QuestSnapshot quest,
        ResourceSnapshot? resources)
    {
        return [.. (quest.MasterSelectRewards ?? [])
            .Select(group => new QuestRewardSelectGroupViewModel
            {
                Label = "選択" + group.GroupNumber.ToString(CultureInfo.InvariantCulture),
                Options = [.. group.Options.Select(option => BuildQuestRewardOptionChip(option, resources))],
            })];
    }

    /// <summary>
    /// An option may combine several entries: the text joins all of them with " + ". Icon and stock
    /// come from the first entry that has an icon, and search from the first searchable entry.
    /// Without an icon entry there is no icon and the stock is empty.
    /// </summary>
    private QuestRewardRowViewModel BuildQuestRewardOptionChip(QuestRewardOption option, ResourceSnapshot? resources)
    {
        QuestRewardEntry? iconEntry = option.Items.FirstOrDefault(static entry => entry.IconKind != QuestRewardIconKind.None);
        QuestRewardEntry? searchableEntry = option.Items.FirstOrDefault(IsSearchableReward);
        return new QuestRewardRowViewModel
        {
            IconSource = iconEntry is null ? null : ResolveRewardEntryIconSource(iconEntry),
            Text = string.Join(" + ", option.Items.Select(KantaiCommsRoom.Core.QuestTracking.QuestRewardFormatter.FormatEntryText)),
            StockText = iconEntry is null ? string.Empty : ResolveRewardStock(iconEntry, resources),
            CanSearch = searchableEntry is not null,
            SearchName = searchableEntry?.Name ?? string.Empty,
        };
    }

    /// <summary>
    /// Material rows come first, in material index order, followed by the master fixed rewards.
    /// </summary>
    private IReadOnlyList<QuestRewardRowViewModel> BuildQuestRewardRows(QuestSnapshot quest, ResourceSnapshot? resources)
    {
        List<QuestRewardRowViewModel> rows = [];
        IReadOnlyList<int> materials = quest.RewardMaterials ?? [];
        // Zero or negative amounts are skipped and entries past the four labels are ignored; e.g.
        // [30, 0, 50, 0] yields two rows, for indexes 0 and 2.
        for (int index = 0; index < materials.Count && index < QuestRewardMaterialLabels.Length; index++)
        {
            int amount = materials[index];
            if (amount <= 0)
            {
                continue;
            }
            rows.Add(new QuestRewardRowViewModel
            {
                IconSource = images.ResolveResourceIcon(QuestRewardMaterialIcons[index]),
                Text = QuestRewardMaterialLabels[index] + " " + amount.ToString(CultureInfo.InvariantCulture),
                StockText = ResolveMaterialStock(index, resources),
            });
        }

        foreach (QuestRewardEntry entry in quest.MasterFixedRewards ?? [])
        {
            rows.Add(new QuestRewardRowViewModel
            {
                IconSource = ResolveRewardEntryIconSource(entry),
                Text = KantaiCommsRoom.Core.QuestTracking.QuestRewardFormatter.FormatEntryText(entry),
                StockText = ResolveRewardStock(entry, resources),
                CanSearch = IsSearchableReward(entry),
                SearchName = entry.Name,
            });
        }
        return rows;
    }

    /// <summary>
    /// Rewards with a blank name cannot be searched, and neither can use items 1 through 4, whose
    /// stock comes from the resource counters.
    /// </summary>
    private static bool IsSearchableReward(QuestRewardEntry entry)
    {
        if (string.IsNullOrWhiteSpace(entry.Name))
        {
            return false;
        }

        if (entry.IconKind == QuestRewardIconKind.Item &&
            entry.IconId >= MinConsumableUseItemId && entry.IconId <= MaxConsumableUseItemId)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Only item and equipment rewards have stock text; every other kind gets an empty string.
    /// </summary>
    private string ResolveRewardStock(QuestRewardEntry entry, ResourceSnapshot? resources)
    {
        return entry.IconKind switch
        {
            QuestRewardIconKind.Item => ResolveItemStock(entry.IconId, resources),
            QuestRewardIconKind.Equipment => pipeline.DescribeEquipmentStock(entry.IconId),
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Ids 1 through 4 read ResourceSnapshot fields and are empty when resources are missing. Other
    /// ids ask the pipeline, and an empty string means it reported no count.
    /// </summary>
    private string ResolveItemStock(int useItemId, ResourceSnapshot? resources)
    {
        if (useItemId is >= MinConsumableUseItemId and <= MaxConsumableUseItemId)
        {
            if (resources is null)
            {
                return string.Empty;
            }
            return useItemId switch
            {
                1 => "所持 " + resources.InstantRepair.ToString(CultureInfo.InvariantCulture),
                2 => "所持 " + resources.InstantBuild.ToString(CultureInfo.InvariantCulture),
                3 => "所持 " + resources.DevelopmentMaterials.ToString(CultureInfo.InvariantCulture),
                4 => "所持 " + resources.ImprovementMaterials.ToString(CultureInfo.InvariantCulture),
                _ => string.Empty,
            };
        }

        int? count = pipeline.GetOwnedUseItemCount(useItemId);
        return count is null ? string.Empty : "所持 " + count.Value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Index order matches QuestRewardMaterialLabels and QuestRewardMaterialIcons; an index outside
    /// 0 to 3 gives an empty string.
    /// </summary>
    private static string ResolveMaterialStock(int index, ResourceSnapshot? resources)
    {
        if (resources is null)
        {
            return string.Empty;
        }
        return index switch
        {
            0 => "所持 " + resources.Fuel.ToString(CultureInfo.InvariantCulture),
            1 => "所持 " + resources.Ammo.ToString(CultureInfo.InvariantCulture),
            2 => "所持 " + resources.Steel.ToString(CultureInfo.InvariantCulture),
            3 => "所持 " + resources.Bauxite.ToString(CultureInfo.InvariantCulture),
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Item ids 1 through 4 get the shared resource icons, other items their own item icon, and
    /// equipment its reward icon; other kinds get no icon.
    /// </summary>
    private ImageSource? ResolveRewardEntryIconSource(QuestRewardEntry entry)
    {
        return entry.IconKind switch
        {
            QuestRewardIconKind.Item => ResolveRewardResourceIcon(entry.IconId) is { } resourceIcon
                ? images.ResolveResourceIcon(resourceIcon)
                : images.ResolveItemIcon(entry.IconId),
            QuestRewardIconKind.Equipment => images.ResolveEquipmentRewardIcon(entry.IconId),
            _ => null,
        };
    }

    private static BrowserCacheResourceIcon? ResolveRewardResourceIcon(int useItemId)
    {
        return useItemId switch
        {
            1 => BrowserCacheResourceIcon.InstantRepair,
            2 => BrowserCacheResourceIcon.InstantBuild,
            3 => BrowserCacheResourceIcon.DevelopmentMaterial,
            4 => BrowserCacheResourceIcon.ImprovementMaterial,
            _ => null,
        };
    }

    /// <summary>
    /// Quests with State 2 or more come first, State 3 leads within them, and ties are broken by
    /// ascending QuestId. E.g. ids 10, 20 and 30 with states 1, 3 and 2 sort as 20, 30, 10.
    /// </summary>
    private static IEnumerable<QuestSnapshot> SortQuestsForDisplay(IEnumerable<QuestSnapshot> quests)
    {
        return quests
            .OrderByDescending(static quest => quest.State >= 2)
            .ThenByDescending(static quest => quest.State == 3)
            .ThenBy(static quest => quest.QuestId);
    }

    /// <summary>
    /// Gives "category/period", or whichever part is not blank. The period comes from periodicity,
    /// falling back to the code; e.g. API category 4 with periodicity "weekly" gives "遠征/週".
    /// </summary>
    private static string FormatQuestMarker(int apiCategory, string? code, string periodicity)
    {
        string normalizedCode = (code ?? string.Empty).Trim();
        string category = ResolveQuestCategory(apiCategory, normalizedCode);
        string period = ResolveQuestPeriodLabel(periodicity);
        if (string.IsNullOrWhiteSpace(period) && !string.IsNullOrWhiteSpace(normalizedCode))
        {
            period = ResolveQuestPeriod(normalizedCode);
        }

        return string.IsNullOrWhiteSpace(category)
            ? period
            : string.IsNullOrWhiteSpace(period)
                ? category
                : category + "/" + period;
    }

    /// <summary>
    /// The same period logic without the category; its result is the Period that
    /// MatchesPeriodFilter compares against.
    /// </summary>
    private static string FormatQuestPeriod(string? code, string periodicity)
    {
        string period = ResolveQuestPeriodLabel(periodicity);
        if (string.IsNullOrWhiteSpace(period) && !string.IsNullOrWhiteSpace(code))
        {
            period = ResolveQuestPeriod(code.Trim());
        }
        return period;
    }

    /// <summary>
    /// Trimmed and compared case-insensitively, so " Weekly" maps like "weekly"; unknown values
    /// give an empty string.
    /// </summary>
    private static string ResolveQuestPeriodLabel(string? periodicity)
    {
        return (periodicity ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "daily" => "日",
            "weekly" => "週",
            "monthly" => "月",
            "quarterly" => "期",
            "yearly" => "年",
            _ => string.Empty,
        };
    }

    /// <summary>
    /// The API category wins; the code is consulted only when the API value is unmapped and the
    /// code is not blank.
    /// </summary>
    private static string ResolveQuestCategory(int apiCategory, string? code)
    {
        string category = ResolveQuestCategoryFromApi(apiCategory);
        if (!string.IsNullOrEmpty(category))
        {
            return category;
        }
        return string.IsNullOrWhiteSpace(code) ? string.Empty : ResolveQuestCategoryFromCode(code.Trim());
    }

    /// <summary>
    /// Several API values share a label: 2 and 8 through 10 give one label, and 6 and 11 give
    /// another.
    /// </summary>
    private static string ResolveQuestCategoryFromApi(int apiCategory)
    {
        return apiCategory switch
        {
            1 => "編成",
            2 or (>= 8 and <= 10) => "出撃",
            3 => "演習",
            4 => "遠征",
            5 => "補給",
            6 or 11 => "工廠",
            7 => "改装",
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Three code shapes are tried in order. The L-plus-four-digits form reads index 5, e.g.
    /// "L1234F1" gives 'F'. A period letter followed by a category letter reads index 1, e.g. "WB1"
    /// gives 'B'. Otherwise the first character is used. An unknown letter is returned as is, e.g.
    /// "Z1" gives "Z"; callers pass only non-blank trimmed codes.
    /// </summary>
    private static string ResolveQuestCategoryFromCode(string code)
    {
        char category = IsSeasonalQuestCode(code) && code.Length >= 6 && IsQuestCategoryCode(code[5])
            ? code[5]
            : code.Length >= 2 && IsQuestPeriodPrefix(code[0]) && IsQuestCategoryCode(code[1])
                ? code[1]
                : code[0];
        return char.ToUpperInvariant(category) switch
        {
            'A' => "編成",
            'B' => "出撃",
            'C' => "演習",
            'D' => "遠征",
            'E' => "補給",
            'F' => "工廠",
            'G' => "改装",
            _ => category.ToString(),
        };
    }

    /// <summary>
    /// The period letter is at index 0 when a category letter follows; otherwise index 1 is tried,
    /// e.g. "BW1" gives week. A one-character code gives '\0' and so an empty string.
    /// </summary>
    private static string ResolveQuestPeriod(string code)
    {
        char period = code.Length >= 2 && IsQuestPeriodPrefix(code[0]) && IsQuestCategoryCode(code[1])
            ? code[0]
            : code.Length >= 2 ? code[1] : '\0';

        return char.ToUpperInvariant(period) switch
        {
            'D' => "日",
            'W' => "週",
            'M' => "月",
            'Q' => "期",
            'Y' => "年",
            _ => string.Empty,
        };
    }

    /// <summary>
    /// char.IsDigit accepts any Unicode decimal digit, not only ASCII 0 to 9.
    /// </summary>
    private static bool IsSeasonalQuestCode(string code)
    {
        return code.Length >= 5 &&
            (code[0] is 'L' or 'l') &&
            char.IsDigit(code[1]) &&
            char.IsDigit(code[2]) &&
            char.IsDigit(code[3]) &&
            char.IsDigit(code[4]);
    }

    /// <summary>
    /// Local progress text is appended after " - " unless it is blank or the server already reports
    /// 100 percent.
    /// </summary>
    private static string FormatQuestBadge(QuestSnapshot quest)
    {
        return string.IsNullOrWhiteSpace(quest.LocalProgressText) || quest.ProgressPercent >= 100
            ? quest.Badge
            : quest.Badge + " - " + quest.LocalProgressText;
    }

    /// <summary>
    /// Missing local progress counts as 0, so the server value is used unless local progress is
    /// higher.
    /// </summary>
    private static int FormatQuestProgressPercent(QuestSnapshot quest)
    {
        return Math.Max(quest.ProgressPercent, quest.LocalProgressPercent ?? 0);
    }
}
