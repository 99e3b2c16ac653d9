/*
 * Drives the expedition side panel. It builds a grouped, filterable expedition list from master
 * data and tracks the selected expedition and the selected fleet among fleets 2–4. It also fills
 * the fleet-choice cards and the Detail view model with reward and requirement rows. Harbor and
 * roster snapshots, status text and icons come in as delegates and are read again on each refresh.
 * RefreshMissions is the full rebuild: items, filters, selection repair and AreaGroups, then
 * RefreshFleetChoicesAndDetail, which updates cards, selection flags and Detail. Each toggle
 * changes one piece of selection state and then runs whichever refresh path that change needs.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Media;
using KantaiCommsRoom.Core.Expeditions;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Windows.Browser;

namespace KantaiCommsRoom.Windows;

internal sealed class ExpeditionSidePanelController
{
    /// <summary>
    /// These keys are used both as the RewardFilters item keys and as the cases in
    /// MatchesExpeditionSideRewardFilter, so the two must match. They must also stay non-blank,
    /// because ToggleRewardFilter ignores blank keys and an empty key means no filter.
    /// </summary>
    private const string ExpeditionSideRewardFuelKey = "fuel";
    private const string ExpeditionSideRewardAmmoKey = "ammo";
    private const string ExpeditionSideRewardSteelKey = "steel";
    private const string ExpeditionSideRewardBauxiteKey = "bauxite";
    private const string ExpeditionSideRewardBucketKey = "bucket";

    private readonly Func<HarborSnapshot?> getLatestHarborSnapshot;
    private readonly Func<RosterSnapshot?> getLatestRosterSnapshot;
    /// <summary>
    /// A non-null result marks the fleet as unusable, and that string becomes the card's status
    /// text.
    /// </summary>
    private readonly Func<int, string?> resolveUnavailableStatus;
    /// <summary>
    /// Turns a running expedition into the status text shown on its fleet card.
    /// </summary>
    private readonly Func<int, ExpeditionSnapshot?, string> formatExpedition;
    private readonly Func<string?, ImageSource?> resolveShipBannerSource;
    private readonly Func<BrowserCacheResourceIcon, ImageSource?> resolveResourceIcon;
    private readonly Func<int, ImageSource?> resolveItemIcon;

    private ExpeditionMasterDocument? expeditionMasterDocument;
    /// <summary>
    /// Holds 0 when no expedition is selected.
    /// </summary>
    private int selectedSideExpeditionId;
    /// <summary>
    /// Holds a fleet id from 2 to 4, or 0 when the fleet was deselected. It starts on fleet 2.
    /// </summary>
    private int selectedSideExpeditionFleetId = 2;
    /// <summary>
    /// When true, the list keeps only expeditions that the selected fleet can run successfully.
    /// </summary>
    private bool matchingFleetOnly;
    /// <summary>
    /// An empty string means no reward filter is active.
    /// </summary>
    private string selectedSideRewardFilterKey = string.Empty;
    private IReadOnlyList<MissionMasterSnapshot> latestMissionMasters = Array.Empty<MissionMasterSnapshot>();
    private IReadOnlyList<MapAreaMasterSnapshot> latestMapAreaMasters = Array.Empty<MapAreaMasterSnapshot>();
    private IReadOnlyDictionary<int, string> latestEventAreaNames = new Dictionary<int, string>();
    /// <summary>
    /// This is the unfiltered result of the last BuildItems. Selection, detail and card lookups
    /// search this list, not the filtered list shown in AreaGroups.
    /// </summary>
    private IReadOnlyList<ExpeditionListItemViewModel> expeditionSideItems = Array.Empty<ExpeditionListItemViewModel>();
    /// <summary>
    /// Holds the expedition-active flag seen on the previous pass for fleets 2–4.
    /// AdvanceSelectedFleetOnDeparture compares against it to notice a fleet that has just
    /// departed.
    /// </summary>
    private readonly Dictionary<int, bool> fleetExpeditionActive = new();

    /// <summary>
    /// Cleared and rebuilt on every RefreshMissions.
    /// </summary>
    public ObservableCollection<ExpeditionAreaGroupViewModel> AreaGroups { get; } = new();
    public ObservableCollection<ExpeditionSideRewardFilterViewModel> RewardFilters { get; } = new();
    /// <summary>
    /// Replaced only when a card's content actually changes; see RefreshFleetChoicesAndDetail.
    /// </summary>
    public ObservableCollection<ExpeditionFleetChoiceViewModel> FleetChoices { get; } = new();
    /// <summary>
    /// A single instance whose properties are overwritten in place by UpdateDetail.
    /// </summary>
    public ExpeditionSideDetailViewModel Detail { get; } = new();

    public ExpeditionSidePanelController(
        Func<HarborSnapshot?> getLatestHarborSnapshot,
        Func<RosterSnapshot?> getLatestRosterSnapshot,
        Func<int, string?> resolveUnavailableStatus,
        Func<int, ExpeditionSnapshot?, string> formatExpedition,
        Func<string?, ImageSource?> resolveShipBannerSource,
        Func<BrowserCacheResourceIcon, ImageSource?> resolveResourceIcon,
        Func<int, ImageSource?> resolveItemIcon)
    {
        this.getLatestHarborSnapshot = getLatestHarborSnapshot;
        this.getLatestRosterSnapshot = getLatestRosterSnapshot;
        this.resolveUnavailableStatus = resolveUnavailableStatus;
        this.formatExpedition = formatExpedition;
        this.resolveShipBannerSource = resolveShipBannerSource;
        this.resolveResourceIcon = resolveResourceIcon;
        this.resolveItemIcon = resolveItemIcon;
    }

    /// <summary>
    /// Setting this and the master lists below only stores the value; the list changes on the next
    /// RefreshMissions.
    /// </summary>
    public ExpeditionMasterDocument? MasterDocument
    {
        get => expeditionMasterDocument;
        set => expeditionMasterDocument = value;
    }

    public IReadOnlyList<MissionMasterSnapshot> MissionMasters
    {
        get => latestMissionMasters;
        set => latestMissionMasters = value;
    }

    public IReadOnlyList<MapAreaMasterSnapshot> MapAreaMasters
    {
        get => latestMapAreaMasters;
        set => latestMapAreaMasters = value;
    }

    public IReadOnlyDictionary<int, string> EventAreaNames
    {
        get => latestEventAreaNames;
        set => latestEventAreaNames = value;
    }

    internal int SelectedExpeditionId => selectedSideExpeditionId;
    internal int SelectedFleetId => selectedSideExpeditionFleetId;
    internal string SelectedRewardFilterKey => selectedSideRewardFilterKey;
    internal bool MatchingFleetOnly => matchingFleetOnly;

    /// <summary>
    /// Non-positive ids are ignored. Clicking the selected expedition again clears the selection to
    /// 0. Only the cards, flags and detail are refreshed here, because the visible list does not
    /// depend on which expedition is selected.
    /// </summary>
    public void ToggleExpedition(int expeditionId)
    {
        if (expeditionId <= 0)
        {
            return;
        }

        selectedSideExpeditionId = selectedSideExpeditionId == expeditionId ? 0 : expeditionId;
        RefreshFleetChoicesAndDetail();
    }

    /// <summary>
    /// Ids outside 2–4 are ignored, and clicking the selected fleet again deselects it (0). With
    /// the matching-fleet filter on, the visible list depends on the fleet, so the full rebuild
    /// runs. Otherwise only the selection flags and the detail change, and the cards keep their
    /// content.
    /// </summary>
    public void ToggleFleet(int fleetId)
    {
        if (fleetId is < 2 or > 4)
        {
            return;
        }

        selectedSideExpeditionFleetId = selectedSideExpeditionFleetId == fleetId ? 0 : fleetId;
        if (MatchingFleetOnly)
        {
            RefreshMissions();
            return;
        }

        UpdateSelections();
        UpdateDetail();
    }

    /// <summary>
    /// Does nothing when the value is unchanged. Otherwise the list must be rebuilt because the
    /// filter result changes.
    /// </summary>
    public void SetMatchingFleetOnly(bool value)
    {
        if (matchingFleetOnly == value)
        {
            return;
        }

        matchingFleetOnly = value;
        RefreshMissions();
    }

    public void ToggleRewardFilter(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        // Choosing the active key again clears the filter. For example, "fuel" followed by "fuel"
        // gives an empty key, and "fuel" followed by "ammo" switches to ammo.
        selectedSideRewardFilterKey = string.Equals(selectedSideRewardFilterKey, key, StringComparison.Ordinal)
            ? string.Empty
            : key;
        UpdateRewardFilterSelection();

        RefreshMissions();
    }

    public void RefreshMissions()
    {
        // Items are rebuilt from the current master data on every call, so changes to the setters
        // above show up here.
        expeditionSideItems = BuildItems();
        // Creates the filter buttons on first use and keeps their selection flags in step
        // afterwards.
        EnsureRewardFilters();
        IReadOnlyList<ExpeditionListItemViewModel> filteredItems = FilterExpeditionSideItems(expeditionSideItems);
        // If nothing is selected or the selected expedition is filtered out, the first filtered
        // item in list order is picked, or 0 when nothing remains. For example, with 5 selected
        // and a filter leaving [2, 9], the selection becomes 2.
        if (selectedSideExpeditionId <= 0 || filteredItems.All(item => item.Id != selectedSideExpeditionId))
        {
            selectedSideExpeditionId = filteredItems.FirstOrDefault()?.Id ?? 0;
        }

        AreaGroups.Clear();
        // These two placeholders tell apart "no master data at all" and "the filters removed
        // everything".
        if (expeditionSideItems.Count == 0)
        {
            AreaGroups.Add(new ExpeditionAreaGroupViewModel { AreaName = "遠征情報 未受信" });
        }
        else if (filteredItems.Count == 0)
        {
            AreaGroups.Add(new ExpeditionAreaGroupViewModel { AreaName = "該当遠征なし" });
        }
        else
        {
            // Groups are ordered by area sort order and then by name using the current culture.
            // Expeditions within a group are ordered by id.
            foreach (var group in filteredItems
                         .GroupBy(item => new { item.AreaSortOrder, item.AreaName })
                         .OrderBy(group => group.Key.AreaSortOrder)
                         .ThenBy(group => group.Key.AreaName, StringComparer.CurrentCulture))
            {
                AreaGroups.Add(new ExpeditionAreaGroupViewModel
                {
                    AreaName = group.Key.AreaName,
                    Expeditions = group
                        .OrderBy(item => item.Id)
                        .Select(item => new ExpeditionSideItemViewModel
                        {
                            Id = item.Id,
                            DisplayId = item.DisplayId,
                            Name = item.Name,
                            DurationText = item.DurationText,
                            RewardSummary = item.RewardSummary,
                            IsSelected = item.Id == selectedSideExpeditionId
                        })
                        .ToArray()
                });
            }
        }

        UpdateRewardFilterSelection();
        RefreshFleetChoicesAndDetail();
    }

    public void RefreshFleetChoicesAndDetail()
    {
        // An out-of-range fleet id is reset to 2, while 0 (no fleet) is kept.
        if (selectedSideExpeditionFleetId != 0 && selectedSideExpeditionFleetId is < 2 or > 4)
        {
            selectedSideExpeditionFleetId = 2;
        }

        // When the selected fleet has just left on an expedition, the selection moves to an idle
        // fleet. With the matching filter on, the list depends on that fleet and must be rebuilt.
        // The departure is already recorded in fleetExpeditionActive, so the re-entered pass does
        // not advance again and the recursion stops.
        if (AdvanceSelectedFleetOnDeparture() && matchingFleetOnly)
        {
            RefreshMissions();
            return;
        }

        // Range(2, 3) yields fleets 2, 3 and 4.
        ExpeditionFleetChoiceViewModel[] choices = Enumerable.Range(2, 3)
            .Select(fleetId => BuildFleetChoice(fleetId, fleetId == selectedSideExpeditionFleetId))
            .ToArray();
        // The comparer checks displayed content, so the bound collection is only cleared and
        // refilled when something visible differs.
        if (!FleetChoices.SequenceEqual(choices, ExpeditionFleetChoiceContentComparer.Instance))
        {
            FleetChoices.Clear();
            foreach (ExpeditionFleetChoiceViewModel choice in choices)
            {
                FleetChoices.Add(choice);
            }
        }

        // Selection and readiness flags are recomputed even when the cards were kept.
        UpdateSelections();
        UpdateDetail();
    }

    /// <summary>
    /// Returns true when any of fleets 2–4 has ships, is not on an expedition and has no
    /// unavailable status. Returns false while no harbor snapshot exists.
    /// </summary>
    public bool HasTabAttention()
    {
        var harbor = getLatestHarborSnapshot();
        return harbor is not null &&
               harbor.Fleets.Any(
                   fleet => fleet.FleetId is >= 2 and <= 4 &&
                            fleet.Ships.Count > 0 &&
                            fleet.Expedition is null &&
                            resolveUnavailableStatus(fleet.FleetId) is null);
    }

    /// <summary>
    /// Icons are not set when the filters are created. This method resolves them for each filter
    /// and can be run again to re-resolve them.
    /// </summary>
    public void ApplyRewardFilterIconSources()
    {
        EnsureRewardFilters();
        foreach (var item in RewardFilters)
        {
            item.IconSource = resolveResourceIcon(item.IconKey);
        }
    }

    /// <summary>
    /// The reward filter runs first. The fleet filter runs only when matching-only is on and a
    /// fleet from 2 to 4 is selected, so fleet 0 disables it. With no filters, the input list
    /// itself is returned.
    /// </summary>
    private IReadOnlyList<ExpeditionListItemViewModel> FilterExpeditionSideItems(IReadOnlyList<ExpeditionListItemViewModel> items)
    {
        IReadOnlyList<ExpeditionListItemViewModel> filtered = items;
        if (!string.IsNullOrWhiteSpace(selectedSideRewardFilterKey))
        {
            filtered = filtered.Where(MatchesExpeditionSideRewardFilter).ToArray();
        }

        if (matchingFleetOnly && selectedSideExpeditionFleetId is >= 2 and <= 4)
        {
            filtered = filtered.Where(MatchesSelectedFleetRequirements).ToArray();
        }

        return filtered;
    }

    /// <summary>
    /// An item fails when the fleet is unavailable, the item has no master record, or the
    /// evaluation is not success-ready.
    /// </summary>
    private bool MatchesSelectedFleetRequirements(ExpeditionListItemViewModel item)
    {
        return resolveUnavailableStatus(selectedSideExpeditionFleetId) is null &&
               EvaluateSideExpeditionForFleet(item, selectedSideExpeditionFleetId)?.IsSuccessReady == true;
    }

    /// <summary>
    /// Detects the selected fleet changing from idle to on-expedition between two calls. On the
    /// first call TryGetValue finds no record, so a fleet that was already away is only recorded.
    /// All three fleets are recorded before the method returns. Returns true only when another
    /// fleet was chosen.
    /// </summary>
    private bool AdvanceSelectedFleetOnDeparture()
    {
        if (getLatestHarborSnapshot() is null)
        {
            return false;
        }

        var advance = false;
        for (var id = 2; id <= 4; id++)
        {
            var active = getLatestHarborSnapshot().GetFleet(id)?.Expedition is not null;
            if (id == selectedSideExpeditionFleetId &&
                active &&
                fleetExpeditionActive.TryGetValue(id, out var previous) &&
                !previous)
            {
                advance = true;
            }

            fleetExpeditionActive[id] = active;
        }

        if (!advance)
        {
            return false;
        }

        // When no other fleet is idle, the selection stays on the fleet that departed.
        var next = FindIdleFleetAfter(selectedSideExpeditionFleetId);
        if (next == 0)
        {
            return false;
        }

        selectedSideExpeditionFleetId = next;
        return true;
    }

    /// <summary>
    /// Candidates are the two other fleets in cyclic order after fleetId. For fleetId 4, offsets 1
    /// and 2 give ((4-2+1)%3)+2 = 2 and ((4-2+2)%3)+2 = 3, so the order is 2 then 3. For fleetId 2
    /// the order is 3 then 4.
    /// </summary>
    private int FindIdleFleetAfter(int fleetId)
    {
        IEnumerable<int> candidates = Enumerable.Range(1, 2)
            .Select(offset => ((fleetId - 2 + offset) % 3) + 2);
        // The first pass looks for an idle fleet that has ships. The second pass accepts an idle
        // fleet with no ships. Returns 0 when neither pass finds one.
        foreach (bool requireShips in new[] { true, false })
        {
            foreach (var id in candidates)
            {
                var candidate = getLatestHarborSnapshot().GetFleet(id);
                var available = candidate is { Expedition: null } &&
                                resolveUnavailableStatus(id) is null &&
                                (!requireShips || candidate.Ships.Count > 0);
                if (available)
                {
                    return id;
                }
            }
        }

        return 0;
    }

    private IReadOnlyList<ExpeditionListItemViewModel> BuildItems()
    {
        // Only areas with a positive id and a non-blank name are kept. When an id appears twice,
        // the first name wins.
        Dictionary<int, string> areaNames = latestMapAreaMasters
            .Where(area => area.MapAreaId > 0 && !string.IsNullOrWhiteSpace(area.Name))
            .GroupBy(area => area.MapAreaId)
            .ToDictionary(group => group.Key, group => group.First().Name);
        // A missing master document gives an empty record list. The fourth argument is true only
        // once mission masters have been received.
        return ExpeditionListItemViewModel.CreateItems(
            expeditionMasterDocument?.Expeditions ?? Array.Empty<ExpeditionMasterRecord>(),
            latestMissionMasters,
            areaNames,
            latestMissionMasters.Count > 0,
            latestEventAreaNames);
    }

    /// <summary>
    /// Resource keys match items with a positive amount, and the bucket key matches items that have
    /// use item 1. Any other key matches everything.
    /// </summary>
    private bool MatchesExpeditionSideRewardFilter(ExpeditionListItemViewModel item)
    {
        return selectedSideRewardFilterKey switch
        {
            ExpeditionSideRewardFuelKey => item.Fuel > 0,
            ExpeditionSideRewardAmmoKey => item.Ammo > 0,
            ExpeditionSideRewardSteelKey => item.Steel > 0,
            ExpeditionSideRewardBauxiteKey => item.Bauxite > 0,
            ExpeditionSideRewardBucketKey => item.HasUseItem(1),
            _ => true
        };
    }

    private void UpdateRewardFilterSelection()
    {
        foreach (var item in RewardFilters)
        {
            item.IsSelected = string.Equals(item.Key, selectedSideRewardFilterKey, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Builds one card for a fleet against the currently selected expedition. An unavailable status
    /// overrides the readiness flags, so both become false.
    /// </summary>
    private ExpeditionFleetChoiceViewModel BuildFleetChoice(int fleetId, bool selected)
    {
        var fleet = getLatestHarborSnapshot().GetFleet(fleetId);
        var flagship = fleet?.Ships.FirstOrDefault();
        var bannerPath = flagship?.BannerPath;
        var selectedExpedition = GetSelectedExpedition();
        var evaluation = EvaluateSideExpeditionForFleet(selectedExpedition, fleetId);
        var unavailableStatus = resolveUnavailableStatus(fleetId);
        var unavailable = unavailableStatus is not null;
        var canRun = !unavailable && evaluation?.IsSuccessReady == true;
        var canGreatSuccess = !unavailable && evaluation?.IsGreatSuccessReady == true;
        // The banner is dimmed to 0.38 only when the selected expedition has a master record and
        // this fleet can't run it. With no selection, the banner stays at full opacity.
        var selectedExpeditionAvailable = selectedExpedition?.Master is not null;

        // Status text is chosen in this order: not received, unavailable status, expedition
        // progress, no ships, idle.
        var statusText = fleet is null
            ? "未受信"
            : unavailable ? unavailableStatus!
            : fleet.Expedition is not null ? formatExpedition(fleetId, fleet.Expedition)
            : fleet.Ships.Count == 0 ? "未編成"
            : "待機中";
        return new ExpeditionFleetChoiceViewModel
        {
            FleetId = fleetId,
            Header = FleetFormat.ToFleetBadgeHeader(fleetId),
            FleetName = fleet?.Name ?? FleetFormat.ToFleetHeader(fleetId),
            FlagshipName = flagship?.Name ?? (fleet is null ? "旗艦 未受信" : "未編成"),
            FleetTitleText = $"{FleetFormat.ToFleetHeader(fleetId)} {flagship?.Name ?? (fleet is null ? "旗艦 未受信" : "未編成")}",
            ConditionText = flagship is null ? "cond --" : $"cond {flagship.Condition.ToString(CultureInfo.InvariantCulture)}",
            StatusText = statusText,
            CanRunSelectedExpedition = canRun,
            CanGreatSuccessSelectedExpedition = canGreatSuccess,
            BannerOpacity = selectedExpeditionAvailable ? (canRun ? 1 : 0.38) : 1,
            BannerPath = bannerPath,
            BannerImageSource = resolveShipBannerSource(bannerPath),
            IsSelected = selected
        };
    }

    /// <summary>
    /// Each list entry's readiness is evaluated against the selected fleet. When no fleet is
    /// selected or the fleet is unavailable, both readiness flags are false for every entry.
    /// </summary>
    private void UpdateSelections()
    {
        var selectedFleetReady = selectedSideExpeditionFleetId is >= 2 and <= 4 &&
                                 resolveUnavailableStatus(selectedSideExpeditionFleetId) is null;
        foreach (var expedition in AreaGroups.SelectMany(group => group.Expeditions))
        {
            expedition.IsSelected = selectedSideExpeditionId == expedition.Id;
            var item = expeditionSideItems.FirstOrDefault(candidate => candidate.Id == expedition.Id);
            var evaluation = !selectedFleetReady
                ? null
                : EvaluateSideExpeditionForFleet(item, selectedSideExpeditionFleetId);
            expedition.SetSelectedFleetReadiness(
                evaluation?.IsSuccessReady == true,
                evaluation?.IsGreatSuccessReady == true);
        }

        foreach (var fleet in FleetChoices)
        {
            fleet.IsSelected = selectedSideExpeditionFleetId == fleet.FleetId;
        }
    }

    /// <summary>
    /// Fills Detail for the selected expedition and fleet. With no selection, it shows placeholder
    /// text that depends on whether the master document has loaded, and it empties all row lists.
    /// </summary>
    private void UpdateDetail()
    {
        var selected = expeditionSideItems.FirstOrDefault(item => item.Id == selectedSideExpeditionId);
        var hasSelectedFleet = selectedSideExpeditionFleetId is >= 2 and <= 4;
        var selectedFleet = hasSelectedFleet
            ? getLatestHarborSnapshot().GetFleet(selectedSideExpeditionFleetId)
            : null;
        if (selected is null)
        {
            Detail.Title = expeditionMasterDocument is null ? "遠征情報 未受信" : "遠征を選択";
            Detail.MetaText = expeditionMasterDocument is null ? "遠征マスタ読込待機" : $"全 {expeditionSideItems.Count.ToString(CultureInfo.InvariantCulture)} 件";
            Detail.SelectedFleetText = hasSelectedFleet ? FleetFormat.ToFleetHeader(selectedSideExpeditionFleetId) : "艦隊未選択";
            Detail.Description = expeditionMasterDocument is null
                ? "遠征マスタの読み込み後に一覧を表示します。"
                : "上の一覧から遠征を選択してください。";
            Detail.SuccessRewardRows = Array.Empty<QuestRewardRowViewModel>();
            Detail.GreatSuccessRewardRows = Array.Empty<QuestRewardRowViewModel>();
            Detail.SuccessConditionRows = Array.Empty<ExpeditionConditionLineViewModel>();
            Detail.GreatSuccessConditionRows = Array.Empty<ExpeditionConditionLineViewModel>();
            Detail.WarningRows = Array.Empty<string>();
            return;
        }

        // Null when no fleet is selected or the item lacks a master record. The condition builders
        // then show a prompt instead of requirement rows.
        var evaluation = hasSelectedFleet && selected.Master is not null
            ? ExpeditionRequirementEvaluator.Evaluate(selected.Master, selectedFleet, getLatestRosterSnapshot())
            : null;
        Detail.Title = $"{selected.DisplayId} {selected.Name}";
        Detail.MetaText = $"{selected.AreaName} / {selected.DurationText}";
        Detail.SelectedFleetText = hasSelectedFleet ? FleetFormat.ToFleetHeader(selectedSideExpeditionFleetId) : "艦隊未選択";
        Detail.Description = selected.Description;
        Detail.SuccessRewardRows = BuildExpeditionRewardRows(selected);
        Detail.GreatSuccessRewardRows = BuildExpeditionRewardRows(selected, greatSuccess: true);
        Detail.SuccessConditionRows = BuildSuccessConditionRows(selected.Master, evaluation, hasSelectedFleet);
        Detail.GreatSuccessConditionRows = BuildGreatSuccessConditionRows(selected.Master, evaluation, hasSelectedFleet);
        // Warnings come only from the evaluation, so an empty list is shown when there is none.
        Detail.WarningRows = evaluation?.Warnings ?? Array.Empty<string>();
    }

    /// <summary>
    /// The same builder serves both tabs; only the mode differs.
    /// </summary>
    private IReadOnlyList<QuestRewardRowViewModel> BuildExpeditionRewardRows(
        ExpeditionListItemViewModel expedition,
        bool greatSuccess = false)
    {
        return ExpeditionRewardRowBuilder.Build(
            expedition,
            greatSuccess ? ExpeditionRewardRowMode.GreatSuccess : ExpeditionRewardRowMode.Success,
            resolveResourceIcon,
            resolveItemIcon);
    }

    /// <summary>
    /// Checks in order: missing master, then no fleet or evaluation. Next, if the fleet is ready,
    /// every success condition is shown as satisfied. Otherwise a header row is followed by one
    /// unsatisfied row per missing item.
    /// </summary>
    private static IReadOnlyList<ExpeditionConditionLineViewModel> BuildSuccessConditionRows(
        ExpeditionMasterRecord? master,
        ExpeditionFleetEvaluation? evaluation,
        bool hasSelectedFleet)
    {
        if (master is null)
        {
            return new[]
            {
                new ExpeditionConditionLineViewModel { Text = "遠征マスタが未読込です", Satisfied = false }
            };
        }

        if (!hasSelectedFleet || evaluation is null)
        {
            return new[]
            {
                new ExpeditionConditionLineViewModel { Text = "艦隊を選択してください", Satisfied = false }
            };
        }

        if (evaluation.IsSuccessReady)
        {
            return ExpeditionRequirementEvaluator.FormatSuccessConditions(master)
                .Select(text => new ExpeditionConditionLineViewModel { Text = text, Satisfied = true })
                .ToArray();
        }

        var rows = new List<ExpeditionConditionLineViewModel>
        {
            new() { Text = "成功条件に不足があります", Satisfied = false }
        };
        rows.AddRange(evaluation.MissingSuccess
            .Select(text => new ExpeditionConditionLineViewModel { Text = text, Satisfied = false }));
        return rows;
    }

    /// <summary>
    /// Once a master and an evaluation exist, a success shortfall adds its own line ahead of the
    /// great-success gaps. If neither check adds a row, a "cannot determine" line is shown. For
    /// example, a fleet that is success-ready but not great-success-ready, with no missing items,
    /// gets only that line.
    /// </summary>
    private static IReadOnlyList<ExpeditionConditionLineViewModel> BuildGreatSuccessConditionRows(
        ExpeditionMasterRecord? master,
        ExpeditionFleetEvaluation? evaluation,
        bool hasSelectedFleet)
    {
        if (master is null)
        {
            return new[]
            {
                new ExpeditionConditionLineViewModel { Text = "遠征マスタが未読込です", Satisfied = false }
            };
        }

        if (!hasSelectedFleet || evaluation is null)
        {
            return new[]
            {
                new ExpeditionConditionLineViewModel { Text = "艦隊を選択してください", Satisfied = false }
            };
        }

        if (evaluation.IsGreatSuccessReady)
        {
            return ExpeditionRequirementEvaluator.FormatGreatSuccessConditions(master)
                .Select(text => new ExpeditionConditionLineViewModel { Text = text, Satisfied = true })
                .ToArray();
        }

        var rows = new List<ExpeditionConditionLineViewModel>();
        if (!evaluation.IsSuccessReady)
        {
            rows.Add(new ExpeditionConditionLineViewModel { Text = "成功条件が未達です", Satisfied = false });
        }

        if (evaluation.MissingGreatSuccess.Count > 0)
        {
            rows.Add(new ExpeditionConditionLineViewModel { Text = "大成功条件に不足があります", Satisfied = false });
            rows.AddRange(evaluation.MissingGreatSuccess
                .Select(text => new ExpeditionConditionLineViewModel { Text = text, Satisfied = false }));
        }
        else if (rows.Count == 0)
        {
            rows.Add(new ExpeditionConditionLineViewModel { Text = "大成功条件を判定できません", Satisfied = false });
        }

        return rows;
    }

    private ExpeditionListItemViewModel? GetSelectedExpedition()
    {
        return expeditionSideItems.FirstOrDefault(item => item.Id == selectedSideExpeditionId);
    }

    /// <summary>
    /// Returns null for no expedition or a missing master. Otherwise it evaluates against the fleet
    /// looked up in the latest harbor snapshot.
    /// </summary>
    private ExpeditionFleetEvaluation? EvaluateSideExpeditionForFleet(
        ExpeditionListItemViewModel? expedition,
        int fleetId)
    {
        if (expedition?.Master is null)
        {
            return null;
        }

        return ExpeditionRequirementEvaluator.Evaluate(expedition.Master, getLatestHarborSnapshot().GetFleet(fleetId), getLatestRosterSnapshot());
    }

    /// <summary>
    /// Creates the five filter buttons once, in the order fuel, ammo, steel, bauxite, bucket. Later
    /// calls only resync their selection flags.
    /// </summary>
    private void EnsureRewardFilters()
    {
        if (RewardFilters.Count > 0)
        {
            UpdateRewardFilterSelection();
            return;
        }

        RewardFilters.Add(new ExpeditionSideRewardFilterViewModel
        {
            Key = ExpeditionSideRewardFuelKey,
            Label = "燃",
            ToolTip = "燃料報酬で絞り込み",
            IconKey = BrowserCacheResourceIcon.Fuel
        });
        RewardFilters.Add(new ExpeditionSideRewardFilterViewModel
        {
            Key = ExpeditionSideRewardAmmoKey,
            Label = "弾",
            ToolTip = "弾薬報酬で絞り込み",
            IconKey = BrowserCacheResourceIcon.Ammo
        });
        RewardFilters.Add(new ExpeditionSideRewardFilterViewModel
        {
            Key = ExpeditionSideRewardSteelKey,
            Label = "鋼",
            ToolTip = "鋼材報酬で絞り込み",
            IconKey = BrowserCacheResourceIcon.Steel
        });
        RewardFilters.Add(new ExpeditionSideRewardFilterViewModel
        {
            Key = ExpeditionSideRewardBauxiteKey,
            Label = "ボ",
            ToolTip = "ボーキサイト報酬で絞り込み",
            IconKey = BrowserCacheResourceIcon.Bauxite
        });
        RewardFilters.Add(new ExpeditionSideRewardFilterViewModel
        {
            Key = ExpeditionSideRewardBucketKey,
            Label = "修",
            ToolTip = "高速修復材報酬で絞り込み",
            IconKey = BrowserCacheResourceIcon.InstantRepair
        });
        UpdateRewardFilterSelection();
    }

    /// <summary>
    /// Equality covers every displayed field. The banner image is compared by reference, so a newly
    /// resolved image object counts as a change.
    /// </summary>
    private sealed class ExpeditionFleetChoiceContentComparer :
        IEqualityComparer<ExpeditionFleetChoiceViewModel>
    {
        public static ExpeditionFleetChoiceContentComparer Instance { get; } = new();

        public bool Equals(ExpeditionFleetChoiceViewModel? x, ExpeditionFleetChoiceViewModel? y)
        {
            return ReferenceEquals(x, y) ||
                   x is not null &&
                   y is not null &&
                   x.FleetId == y.FleetId &&
                   x.Header == y.Header &&
                   x.FleetName == y.FleetName &&
                   x.FlagshipName == y.FlagshipName &&
                   x.FleetTitleText == y.FleetTitleText &&
                   x.LevelText == y.LevelText &&
                   x.ConditionText == y.ConditionText &&
                   x.StatusText == y.StatusText &&
                   x.CanRunSelectedExpedition == y.CanRunSelectedExpedition &&
                   x.CanGreatSuccessSelectedExpedition == y.CanGreatSuccessSelectedExpedition &&
                   x.BannerOpacity.Equals(y.BannerOpacity) &&
                   x.BannerPath == y.BannerPath &&
                   ReferenceEquals(x.BannerImageSource, y.BannerImageSource) &&
                   x.IsSelected == y.IsSelected;
        }

        /// <summary>
        /// Only the fleet id is hashed. This stays consistent with Equals, because equal cards
        /// always share a fleet id.
        /// </summary>
        public int GetHashCode(ExpeditionFleetChoiceViewModel obj)
        {
            return obj.FleetId;
        }
    }
}
