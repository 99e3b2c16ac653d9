using System.Globalization;
using System.Text.Json;
using KantaiCommsRoom.Core.Akashi;
using KantaiCommsRoom.Core.Battle.Data;
using KantaiCommsRoom.Core.Battle.Events;
using KantaiCommsRoom.Core.Browser;
using KantaiCommsRoom.Core.Kancolle;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.Kancolle.Parsers;
using KantaiCommsRoom.Core.QuestTracking;
using KantaiCommsRoom.Core.Security.Sanitizer;

namespace KantaiCommsRoom.Core.Pipeline;

/// <summary>
/// Turns observed game responses into harbor state. ProcessObservedResponse parses and folds off the
/// UI thread, one response at a time; Process then takes the update on the UI thread.
/// </summary>
public sealed class SafeGamePipeline : IDisposable
{
    private const string ResponsePrefix = "svdata=";
    private readonly ResponseClassifier classifier = new();
    private readonly HarborStateReducer reducer = new();
    private readonly BattleResponseParser battleParser;
    private HarborSnapshot? latestHarborSnapshot;

    public SafeGamePipeline()
    {
        Roster = new PipelineRoster(reducer);
        battleParser = new BattleResponseParser(reducer, reducer, reducer, reducer, reducer);
    }

    public PipelineRoster Roster { get; }

    /// <summary>
    /// Written from the UI thread and read from others, so it goes through Volatile.
    /// </summary>
    public HarborSnapshot? LatestHarborSnapshot => Volatile.Read(ref latestHarborSnapshot);

    /// <summary>
    /// Classifies, parses and folds one response. A body that is not JSON throws JsonException and
    /// leaves the state as it was; a game error (api_result other than 1) is not handled.
    /// </summary>
    public PipelineResult ProcessObservedResponse(
        string rawUrl,
        string body,
        DateTimeOffset receivedAt,
        SanitizedGameRequest? request)
    {
        var classification = classifier.Classify(rawUrl);
        // An unknown route returns before the body is parsed, so even a malformed body does not
        // throw here.
        if (string.IsNullOrEmpty(classification.RouteName))
        {
            return new PipelineResult(classification, null, null);
        }

        // The "svdata=" prefix is stripped when present. A body without it is parsed as it stands.
        var json = body.StartsWith(ResponsePrefix, StringComparison.Ordinal) ? body[ResponsePrefix.Length..] : body;
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // A non-object root, a missing or non-numeric api_result, or any value other than 1
        // returns before the reducer sees the response.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("api_result", out var result)
            || result.ValueKind != JsonValueKind.Number
            || result.GetInt32() != 1)
        {
            return new PipelineResult(classification, null, null);
        }

        // A missing api_data gives a default JsonElement whose kind is Undefined, so the Object
        // checks below skip battle parsing. The reducer still receives it.
        var data = root.TryGetProperty("api_data", out var value) ? value : default;
        // The resources are read before Apply because a changed resource state is recognised only
        // by the reducer returning a different object.
        var before = reducer.Resources;
        var update = reducer.Apply(classification.RouteName, data, request?.Fields, receivedAt);
        var after = reducer.Resources;
        var route = classification.RouteName;
        // The result is parsed once and used both for BattleResult and for the map gimmick flag.
        var battleResult = BattleResponseParser.IsResultRoute(route) && data.ValueKind == JsonValueKind.Object
            ? BattleResponseParser.ParseResult(data)
            : null;
        return new PipelineResult(
            classification,
            update,
            update is not null && after is not null && !ReferenceEquals(after, before) ? after : null)
        {
            BattleSegments = BattleResponseParser.IsBattleRoute(route) && data.ValueKind == JsonValueKind.Object
                ? [battleParser.ParseSegment(route, data, receivedAt)]
                : [],
            BattleResult = battleResult,
            MapGimmickCleared = battleResult?.GimmickCleared == true
                || (route == "api_req_map/next" && FlagIsSet(data, "api_m1")),
            PortGimmickCleared = route == "api_port/port"
                && data.ValueKind == JsonValueKind.Object
                && data.TryGetProperty("api_event_object", out var eventObject)
                && FlagIsSet(eventObject, "api_m_flag2"),
        };
    }

    /// <summary>
    /// Only a numeric 1 counts as set. Booleans, strings and other numbers do not.
    /// </summary>
    private static bool FlagIsSet(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(name, out var flag)
        && flag.ValueKind == JsonValueKind.Number
        && flag.GetInt32() == 1;

    /// <summary>
    /// Takes an update on the UI thread and returns the harbor to show: the update's snapshot, or
    /// the last one when the update carried none.
    /// </summary>
    public HarborSnapshot? Process(HarborUpdate update)
    {
        // An update without a snapshot keeps the last one, which may have been written by another
        // caller.
        if (update.Snapshot is not null)
        {
            Volatile.Write(ref latestHarborSnapshot, update.Snapshot);
        }
        return LatestHarborSnapshot;
    }

    public void SeedLastKnownAuxiliaryState(HarborSnapshot snapshot)
    {
        reducer.SeedLastKnownAuxiliaryState(snapshot);
        // The seed becomes the shown harbor only when none exists yet, so it never replaces a live
        // snapshot.
        Interlocked.CompareExchange(ref latestHarborSnapshot, snapshot, null);
    }

    /// <summary>
    /// Applies a battle's outcome to the fleet at once, before the next ship list arrives.
    /// </summary>
    public HarborUpdate ApplyBattleFriendlyStates(int fleetId, IReadOnlyList<FriendlyShipState> states, DateTimeOffset observedAt)
    {
        // This also replaces the shown harbor, like Process, when the reducer returns a snapshot.
        var update = reducer.ApplyBattleFriendlyStates(fleetId, states, observedAt);
        if (update.Snapshot is not null)
        {
            Volatile.Write(ref latestHarborSnapshot, update.Snapshot);
        }
        return update;
    }

    public int ResolvePlayerCombinedFleetType() => reducer.ResolveCombinedFleetType();

    public int ResolveEquipmentIconType(int equipmentId) => reducer.ResolveEquipmentIconType(equipmentId);

    public ShipFullArtPlacement? ResolveShipFullArtPlacement(
        int shipId,
        int currentHp = 1,
        int maxHp = 1,
        int shipOutwardOffsetPx = 0,
        bool emulate2dShipIllustrationScale = false) =>
        reducer.ResolveShipFullArtPlacement(shipId, currentHp, maxHp, shipOutwardOffsetPx, emulate2dShipIllustrationScale);

    public AkashiNameMaps GetAkashiNameMaps() => reducer.GetAkashiNameMaps();

    public IReadOnlyDictionary<int, string> GetUseItemNames() => reducer.GetUseItemNames();

    /// <summary>
    /// Null until the game has listed the owned use items.
    /// </summary>
    public int? GetOwnedUseItemCount(int useItemId) => reducer.GetOwnedUseItemCount(useItemId);

    public string DescribeEquipmentStock(int equipmentId)
    {
        var (owned, unequipped) = reducer.DescribeEquipmentStock(equipmentId);
        return string.Create(CultureInfo.InvariantCulture, $"所持 {owned} (未装備 {unequipped})");
    }

    /// <summary>
    /// Each fleet condition of a quest against the fleet given (the first fleet in the quest list):
    /// the label, how many ships match, and whether enough do.
    /// </summary>
    public IReadOnlyList<FleetRequirementLine> DescribeFleetRequirements(
        IReadOnlyList<QuestFleetRequirement> requirements,
        FleetSnapshot? fleet)
    {
        var ships = fleet?.Ships ?? [];
        return requirements.Select(requirement =>
        {
            // A flagship-only condition checks just the first ship. An empty fleet matches
            // nothing.
            var candidates = requirement.FlagshipOnly ? ships.Take(1) : ships;
            // An empty or null type list or name list places no limit, and names match by prefix.
            var matching = candidates.Count(ship =>
                (requirement.ShipTypeIds is not { Count: > 0 } || requirement.ShipTypeIds.Contains(ship.ShipTypeId))
                && (requirement.ShipNames is not { Count: > 0 } || requirement.ShipNames.Any(name => ship.Name.StartsWith(name, StringComparison.Ordinal))));
            var required = requirement.MinCount;
            // The count shown is capped at the requirement, so four matches of two show "2/2".
            return new FleetRequirementLine(
                string.Create(CultureInfo.InvariantCulture, $"{requirement.Label} {Math.Min(matching, required)}/{required}"),
                matching >= required);
        }).ToArray();
    }

    /// <summary>
    /// Whether the admiral holds what a quest asks to hold: use items from the item list (the four
    /// consumables from the resources), equipment by owned pieces.
    /// </summary>
    public QuestHoldGateEvaluation EvaluateHoldGate(QuestHoldGate gate)
    {
        var resources = reducer.Resources;
        return new QuestHoldGateEvaluation(gate.Items.Select(item =>
        {
            // Items 1 to 4 are read from the resources, and other use items from the item list.
            // Anything unknown or not yet listed counts as 0.
            var owned = item.Kind switch
            {
                QuestRewardIconKind.Equipment => reducer.DescribeEquipmentStock(item.Id).Owned,
                QuestRewardIconKind.Item => item.Id switch
                {
                    1 => resources?.InstantRepair ?? 0,
                    2 => resources?.InstantBuild ?? 0,
                    3 => resources?.DevelopmentMaterials ?? 0,
                    4 => resources?.ImprovementMaterials ?? 0,
                    _ => reducer.GetOwnedUseItemCount(item.Id) ?? 0,
                },
                _ => 0,
            };
            return new QuestHoldGateLine(string.Create(CultureInfo.InvariantCulture, $"{item.Name} {owned}/{item.Count}"), owned >= item.Count);
        }).ToArray());
    }

    public string? ResolveMapAreaName(int mapAreaId) => reducer.ResolveMapAreaName(mapAreaId);

    public string? ResolveMapName(int mapAreaId, int mapNo) => reducer.ResolveMapName(mapAreaId, mapNo);

    public void SeedMasterNameCatalog(MasterNameCatalog? catalog) => reducer.SeedMasterNameCatalog(catalog);

    public MasterNameCatalog ExportMasterNameCatalog(DateTimeOffset savedAt) => reducer.ExportMasterNameCatalog(savedAt);

    public void SetCurrentEventAreaNameOverrides(IReadOnlyDictionary<int, string> names) =>
        reducer.SetCurrentEventAreaNameOverrides(names);

    /// <summary>
    /// The enemy ships a battle response shows (api_ship_ke, then api_ship_ke_combined), before
    /// any of its events are revealed. A body without them gives an empty preview.
    /// </summary>
    public EnemyDeckPreviewSnapshot BuildEnemyDeckPreview(string body)
    {
        var json = body.StartsWith(ResponsePrefix, StringComparison.Ordinal) ? body[ResponsePrefix.Length..] : body;
        using var document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Object
            || !document.RootElement.TryGetProperty("api_data", out var data)
            || data.ValueKind != JsonValueKind.Object)
        {
            return EnemyDeckPreviewSnapshot.Empty;
        }

        var ids = new List<int>();
        // Main fleet ids come before the combined escort ids, and entries that are not positive
        // numbers are dropped.
        foreach (var name in new[] { "api_ship_ke", "api_ship_ke_combined" })
        {
            if (data.TryGetProperty(name, out var ships) && ships.ValueKind == JsonValueKind.Array)
            {
                ids.AddRange(ships.EnumerateArray()
                    .Where(static id => id.ValueKind == JsonValueKind.Number && id.GetInt32() > 0)
                    .Select(static id => id.GetInt32()));
            }
        }

        return ids.Count == 0 ? EnemyDeckPreviewSnapshot.Empty : new EnemyDeckPreviewSnapshot(ids);
    }

    public string? ResolveEnemyShipName(int masterShipId) => reducer.ResolveShipName(masterShipId);

    public string? ResolveEnemyShipBannerPath(int masterShipId) => reducer.ResolveEnemyShipBannerPath(masterShipId);

    public int ResolveShipRarity(string shipName) => reducer.ResolveShipRarity(shipName);

    public void Dispose() => reducer.Dispose();
}

/// <summary>
/// The roster as the pipeline knows it now.
/// </summary>
public sealed class PipelineRoster(HarborStateReducer reducer)
{
    /// <summary>
    /// Each call builds a new roster stamped with the local current time.
    /// </summary>
    public RosterSnapshot Snapshot() => reducer.BuildRoster(DateTimeOffset.Now);
}
