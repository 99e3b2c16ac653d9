/*
 * Builds one row of an expedition list by merging a master record and a mission snapshot, either
 * of which may be missing, into display text for area, duration, rewards and description.
 * CreateItems indexes both inputs by id, hides some master-only event support rows, and calls
 * Create for each remaining id in ascending order. Create takes each mission value first, then the
 * master's embedded mission value, then an id-based fallback. The fleet readiness values are the
 * only state that changes after construction; they are set through SetFleetReadiness, and search
 * matching reads only the fixed text fields.
 */
using System.Globalization;
using KantaiCommsRoom.Core.Expeditions;
using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Windows;

public sealed class ExpeditionListItemViewModel : UiBindable
{
    /// <summary>
    /// Map area ids above this count as event areas, but only for support expeditions whose display
    /// number starts with S.
    /// </summary>
    private const int LastRegularExpeditionMapAreaId = 7;
    /// <summary>
    /// Event support rows all sort at 8 whatever their real area id, so area 42 gives 8. That
    /// places them after rows from areas 1 to 7 and before rows with no known area.
    /// </summary>
    private const int EventExpeditionAreaSortOrder = 8;
    private const string EventExpeditionAreaFallbackName = "イベント海域";

    private bool hasSuccessReadyFleet;
    private bool hasGreatSuccessReadyFleet;
    private string fleetReadinessText = "--";
    /// <summary>
    /// Pairs with the "--" text until SetFleetReadiness supplies real values.
    /// </summary>
    private int fleetReadinessSortOrder = 4;
    public int Id { get; init; }

    public string DisplayId { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public string AreaName { get; init; } = "未分類";

    /// <summary>
    /// int.MaxValue puts rows with no positive area id after every known area when sorted.
    /// </summary>
    public int AreaSortOrder { get; init; } = int.MaxValue;

    public int TimeMinutes { get; init; }

    public string DurationText { get; init; } = "--";

    public string FleetReadinessText
    {
        get => fleetReadinessText;
        private set => SetProperty(ref fleetReadinessText, value);
    }

    public bool HasSuccessReadyFleet
    {
        get => hasSuccessReadyFleet;
        private set => SetProperty(ref hasSuccessReadyFleet, value);
    }

    public bool HasGreatSuccessReadyFleet
    {
        get => hasGreatSuccessReadyFleet;
        private set => SetProperty(ref hasGreatSuccessReadyFleet, value);
    }

    public int FleetReadinessSortOrder
    {
        get => fleetReadinessSortOrder;
        private set => SetProperty(ref fleetReadinessSortOrder, value);
    }

    public string Description { get; init; } = string.Empty;

    public IReadOnlyList<int> Resources { get; init; } = [];

    public IReadOnlyList<MissionRewardItemSnapshot> RewardItems { get; init; } = [];

    public string RewardSummary { get; init; } = string.Empty;

    public ExpeditionMasterRecord? Master { get; init; }

    public MissionMasterSnapshot? Mission { get; init; }

    public bool IsAvailableInGameList { get; init; } = true;

    public bool IsUnavailableInGameList => !IsAvailableInGameList;

    /// <summary>
    /// Resources is read by position as fuel, ammo, steel and bauxite. A position that is missing
    /// reads as 0, so an empty list gives zero for all four.
    /// </summary>
    public int Fuel => Resources.Count > 0 ? Resources[0] : 0;

    public int Ammo => Resources.Count > 1 ? Resources[1] : 0;

    public int Steel => Resources.Count > 2 ? Resources[2] : 0;

    public int Bauxite => Resources.Count > 3 ? Resources[3] : 0;

    public bool HasAnyResource => Resources.Any(value => value > 0);

    /// <summary>
    /// The merged reward list is checked first. The master's extra items are checked next whatever
    /// their Kind, so an entry of any kind with a matching id and a positive count counts as a
    /// match.
    /// </summary>
    public bool HasUseItem(int itemId)
    {
        if (RewardItems.Any(item => item.UseItemId == itemId && item.Count > 0))
        {
            return true;
        }

        return Master?.ExtraRewardItems.Any(item =>
            item.Id == itemId && item.Count > 0) == true;
    }

    /// <summary>
    /// Splits on ASCII whitespace and the full-width space U+3000, and every term must match some
    /// field. For example, "鎮守府 05" matches only if both terms are found.
    /// </summary>
    public bool MatchesSearch(string searchText)
    {
        if (string.IsNullOrWhiteSpace(searchText))
        {
            return true;
        }

        return searchText
            .Split([' ', '\t', '\r', '\n', '\u3000'], StringSplitOptions.RemoveEmptyEntries)
            .All(MatchesSearchTerm);
    }

    /// <summary>
    /// Sets all four readiness values together. Each setter goes through SetProperty, so bound
    /// views see each value change.
    /// </summary>
    public void SetFleetReadiness(string text, bool hasSuccessReadyFleet, bool hasGreatSuccessReadyFleet, int sortOrder)
    {
        FleetReadinessText = text;
        HasSuccessReadyFleet = hasSuccessReadyFleet;
        HasGreatSuccessReadyFleet = hasGreatSuccessReadyFleet;
        FleetReadinessSortOrder = sortOrder;
    }

    public static ExpeditionListItemViewModel Create(
        int id,
        ExpeditionMasterRecord? master,
        MissionMasterSnapshot? mission,
        IReadOnlyDictionary<int, string> mapAreaNames,
        bool isAvailableInGameList,
        IReadOnlyDictionary<int, string>? eventAreaNames = null)
    {
        // Mission rewards are used only when the list is non-empty. A null mission makes the
        // comparison false and gives an empty list.
        var rewardItems = mission?.RewardItems.Count > 0
            ? mission.RewardItems
            : [];
        if (master is not null)
        {
            // Adds the master's extra use items that are not already present with the same id and
            // count.
            rewardItems = MergeRewardItems(rewardItems, master.ExtraRewardItems);
        }

        // Each field is merged on its own: mission values override the master's embedded mission
        // values, and whitespace-only strings count as absent.
        var mergedMapAreaId = mission?.MapAreaId ?? master?.Mission?.MapAreaId;
        var mergedDisplayNo = !string.IsNullOrWhiteSpace(mission?.DisplayNo)
            ? mission.DisplayNo
            : !string.IsNullOrWhiteSpace(master?.Mission?.DisplayNo)
                ? master.Mission.DisplayNo
                : id.ToString(CultureInfo.InvariantCulture);
        // With no usable name, id 5 gives "遠征5".
        var mergedName = !string.IsNullOrWhiteSpace(mission?.Name)
            ? mission.Name
            : !string.IsNullOrWhiteSpace(master?.Mission?.Name)
                ? master.Mission.Name
                : $"遠征{id.ToString(CultureInfo.InvariantCulture)}";
        // A missing time becomes 0, which FormatDuration shows as "--".
        var mergedTimeMinutes = mission?.TimeMinutes ?? master?.Mission?.TimeMinutes ?? 0;
        var mergedDetails = !string.IsNullOrWhiteSpace(mission?.Details)
            ? mission.Details
            : master?.Mission?.Details;
        // Resources come only from the master, so a row with no master gets four zeros.
        var mergedResources = ResourceList(master?.ResourceRewards);

        return new ExpeditionListItemViewModel
        {
            Id = id,
            DisplayId = mergedDisplayNo,
            Name = mergedName,
            AreaName = ResolveAreaName(mergedMapAreaId, mergedDisplayNo, mapAreaNames, eventAreaNames),
            AreaSortOrder = ResolveAreaSortOrder(mergedMapAreaId, mergedDisplayNo),
            TimeMinutes = mergedTimeMinutes,
            DurationText = FormatDuration(mergedTimeMinutes),
            Description = CleanDescription(mergedDetails),
            Resources = mergedResources,
            RewardItems = rewardItems,
            RewardSummary = ExpeditionRewardText.FormatCompactRewards(mergedResources, rewardItems),
            Master = master,
            Mission = mission,
            IsAvailableInGameList = isAvailableInGameList
        };
    }

    public static IReadOnlyList<ExpeditionListItemViewModel> CreateItems(
        IEnumerable<ExpeditionMasterRecord> masters,
        IEnumerable<MissionMasterSnapshot> missions,
        IReadOnlyDictionary<int, string> mapAreaNames,
        bool hasMissionMasterList,
        IReadOnlyDictionary<int, string>? eventAreaNames = null)
    {
        // Ids of zero or below are dropped, and for a repeated id the first record wins.
        var masterById = masters
            .Where(expedition => expedition.Id > 0)
            .GroupBy(expedition => expedition.Id)
            .ToDictionary(group => group.Key, group => group.First());
        var missionById = missions
            .Where(mission => mission.MissionId > 0)
            .GroupBy(mission => mission.MissionId)
            .ToDictionary(group => group.Key, group => group.First());
        // Collects the display numbers of event support expeditions that have a mission snapshot,
        // compared case-insensitively. Master-only rows with the same number are hidden later.
        var missionBackedEventDisplayNos = missionById.Values
            .Where(mission => IsEventSupportExpeditionArea(mission.MapAreaId, mission.DisplayNo))
            .Select(mission => mission.DisplayNo)
            .Where(displayNo => !string.IsNullOrWhiteSpace(displayNo))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var items = new List<ExpeditionListItemViewModel>();
        // Takes the union of ids from both sources in ascending order, so an id known to only one
        // source still gets a row.
        var allExpeditionIds = masterById.Keys
            .Concat(missionById.Keys)
            .Where(id => id > 0)
            .Distinct()
            .OrderBy(id => id);
        foreach (var id in allExpeditionIds)
        {
            masterById.TryGetValue(id, out var master);
            missionById.TryGetValue(id, out var mission);
            if (ShouldHideMasterOnlyEventSupportRow(master, mission, hasMissionMasterList, missionBackedEventDisplayNos))
            {
                continue;
            }

            // With no mission master list yet, every row counts as available. Once the list
            // exists, only rows that have a mission snapshot are available.
            var isAvailableInGameList = !hasMissionMasterList || mission is not null;
            items.Add(Create(id, master, mission, mapAreaNames, isAvailableInGameList, eventAreaNames));
        }
        return items;
    }

    /// <summary>
    /// A term matches if any field contains it, ignoring case under the current culture. The
    /// numeric Id is searched as well as DisplayId.
    /// </summary>
    private bool MatchesSearchTerm(string term)
    {
        return Contains(DisplayId, term)
            || Contains(Id.ToString(CultureInfo.InvariantCulture), term)
            || Contains(Name, term)
            || Contains(AreaName, term)
            || Contains(DurationText, term)
            || Contains(RewardSummary, term)
            || Contains(Description, term);
    }

    private static IReadOnlyList<MissionRewardItemSnapshot> MergeRewardItems(
        IReadOnlyList<MissionRewardItemSnapshot> current,
        IReadOnlyList<ExpeditionRewardItem> extraItems)
    {
        // Keys are (item id, count) pairs, so the same item with two different counts stays as two
        // entries.
        var merged = current.ToDictionary(item => (item.UseItemId, item.Count));
        // Only "useItem" entries with a positive id and a positive count are added. TryAdd keeps
        // the existing entry when the same pair is already present.
        foreach (var item in extraItems.Where(item => item.Kind == "useItem" && item.Id > 0 && item.Count > 0))
        {
            merged.TryAdd((item.Id, item.Count), new MissionRewardItemSnapshot(
                item.Id,
                item.Count,
                ExpeditionRewardText.ResolveUseItemName(item.Id)));
        }

        // Sorted by item id and then by count. For example, (10,2), (3,5), (10,1) becomes (3,5),
        // (10,1), (10,2).
        return merged.Values.OrderBy(item => item.UseItemId).ThenBy(item => item.Count).ToArray();
    }

    private static string ResolveAreaName(
        int? mapAreaId,
        string displayNo,
        IReadOnlyDictionary<int, string> mapAreaNames,
        IReadOnlyDictionary<int, string>? eventAreaNames)
    {
        // An event support row shows イベント「name」 using the resolved event area name, or the
        // fallback constant when no name resolves.
        if (IsEventSupportExpeditionArea(mapAreaId, displayNo))
        {
            var currentEventAreaName = ResolveCurrentEventAreaName(mapAreaId, mapAreaNames, eventAreaNames);
            return string.IsNullOrWhiteSpace(currentEventAreaName)
                ? EventExpeditionAreaFallbackName
                : $"イベント「{currentEventAreaName}」";
        }

        // A regular row uses its mapped area name. Otherwise area 3 becomes "海域3", and a null or
        // non-positive id becomes "未分類".
        if (mapAreaId is > 0
            && mapAreaNames.TryGetValue(mapAreaId.Value, out var mapAreaName)
            && !string.IsNullOrWhiteSpace(mapAreaName))
        {
            return mapAreaName;
        }

        return mapAreaId is > 0
            ? $"海域{mapAreaId.Value.ToString(CultureInfo.InvariantCulture)}"
            : "未分類";
    }

    /// <summary>
    /// Tries the event names by id, then the map names by id, then the lowest-keyed map area above
    /// 7 that has a name. It returns null when none of these applies.
    /// </summary>
    private static string? ResolveCurrentEventAreaName(
        int? mapAreaId,
        IReadOnlyDictionary<int, string> mapAreaNames,
        IReadOnlyDictionary<int, string>? eventAreaNames)
    {
        if (mapAreaId is > LastRegularExpeditionMapAreaId
            && eventAreaNames is not null
            && eventAreaNames.TryGetValue(mapAreaId.Value, out var eventAreaName)
            && !string.IsNullOrWhiteSpace(eventAreaName))
        {
            return eventAreaName;
        }

        if (mapAreaId is > LastRegularExpeditionMapAreaId
            && mapAreaNames.TryGetValue(mapAreaId.Value, out var fallbackAreaName)
            && !string.IsNullOrWhiteSpace(fallbackAreaName))
        {
            return fallbackAreaName;
        }

        return mapAreaNames
            .Where(area => area.Key > LastRegularExpeditionMapAreaId)
            .Where(area => !string.IsNullOrWhiteSpace(area.Value))
            .OrderBy(area => area.Key)
            .Select(area => area.Value)
            .FirstOrDefault();
    }

    /// <summary>
    /// Both conditions are required, so "S1" in area 3 is not an event row and neither is "A1" in
    /// area 45.
    /// </summary>
    private static bool IsEventSupportExpeditionArea(int? mapAreaId, string displayNo)
    {
        return IsSupportExpeditionDisplayNo(displayNo)
            && mapAreaId is > LastRegularExpeditionMapAreaId;
    }

    private static bool IsSupportExpeditionDisplayNo(string displayNo)
    {
        return displayNo.StartsWith("S", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// "S2" in area 45 gives 8, "A1" in area 2 gives 2, and a null area gives int.MaxValue.
    /// </summary>
    private static int ResolveAreaSortOrder(int? mapAreaId, string displayNo)
    {
        if (IsEventSupportExpeditionArea(mapAreaId, displayNo))
        {
            return EventExpeditionAreaSortOrder;
        }

        return mapAreaId is > 0 ? mapAreaId.Value : int.MaxValue;
    }

    /// <summary>
    /// A row is hidden only when the mission list exists, the id has no mission, and the master's
    /// embedded mission is an event support expedition. Its display number must also already be
    /// shown by a row backed by a mission snapshot.
    /// </summary>
    private static bool ShouldHideMasterOnlyEventSupportRow(
        ExpeditionMasterRecord? master,
        MissionMasterSnapshot? mission,
        bool hasMissionMasterList,
        ISet<string> missionBackedEventDisplayNos)
    {
        if (!hasMissionMasterList || mission is not null || master?.Mission is not { } masterMission)
        {
            return false;
        }

        return IsEventSupportExpeditionArea(masterMission.MapAreaId, masterMission.DisplayNo)
            && missionBackedEventDisplayNos.Contains(masterMission.DisplayNo);
    }

    /// <summary>
    /// Hours are not wrapped at 24, so 90 gives "01:30" and 1500 gives "25:00". Null, zero and
    /// negative values give "--".
    /// </summary>
    private static string FormatDuration(int? minutes)
    {
        if (minutes is not > 0)
        {
            return "--";
        }

        var timeSpan = TimeSpan.FromMinutes(minutes.Value);
        return $"{(int)timeSpan.TotalHours:00}:{timeSpan.Minutes:00}";
    }

    /// <summary>
    /// An empty or whitespace-only description shows the placeholder "説明文は未受信です" instead.
    /// </summary>
    private static string CleanDescription(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "説明文は未受信です";
        }

        // Line-break tags become spaces. The text is then split on whitespace and rejoined, so
        // "a<br>  b" becomes "a b".
        var cleaned = value.Replace("<br />", " ", StringComparison.OrdinalIgnoreCase)
            .Replace("<br/>", " ", StringComparison.OrdinalIgnoreCase)
            .Replace("<br>", " ", StringComparison.OrdinalIgnoreCase);
        return string.Join(" ", cleaned.Split([' ', '\t', '\r', '\n', '\u3000'], StringSplitOptions.RemoveEmptyEntries));
    }

    private static IReadOnlyList<int> ResourceList(ExpeditionResourceRewards? resources)
    {
        // The fixed order matches the Fuel, Ammo, Steel and Bauxite getters, and a null input
        // yields four zeros rather than an empty list.
        return resources is null
            ? [0, 0, 0, 0]
            : [resources.Fuel, resources.Ammo, resources.Steel, resources.Bauxite];
    }

    /// <summary>
    /// Ignores case under the current culture, so the result can depend on the user's locale.
    /// </summary>
    private static bool Contains(string value, string term)
    {
        return value.Contains(term, StringComparison.CurrentCultureIgnoreCase);
    }
}
