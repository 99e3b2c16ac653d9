using KantaiCommsRoom.Core.Statistics;

namespace KantaiCommsRoom.Core.Kancolle.Models;

/// <summary>
/// What one game response changed: the new harbor state (null when the response left it as it was),
/// the roster, and the one-off records and notices the response carried.
/// </summary>
public sealed record HarborUpdate(
    HarborUpdateKind Kind,
    string SourcePath,
    HarborSnapshot? Snapshot,
    RosterSnapshot Roster)
{
    public bool QuestsRefreshed { get; init; }

    /// <summary>
    /// The lists default to empty and the single records to null, so an update that carried none of
    /// them needs no null checks on the lists.
    /// </summary>
    public IReadOnlyList<HarborNotification> Notifications { get; init; } = [];

    public IReadOnlyList<WorkshopRecord> WorkshopRecords { get; init; } = [];

    public IReadOnlyList<RemodelRecord> RemodelRecords { get; init; } = [];

    public ConstructionStatisticsCandidate? ConstructionStatistics { get; init; }

    public IReadOnlyList<MissionMasterSnapshot> MissionMasters { get; init; } = [];

    public IReadOnlyList<MapAreaMasterSnapshot> MapAreaMasters { get; init; } = [];

    public ModernizationResultSnapshot? ModernizationResult { get; init; }

    public NewShipEncounterSnapshot? NewShipEncounter { get; init; }

    public IReadOnlyList<SallyAreaAssignedSnapshot> SallyAreaAssigned { get; init; } = [];

    public SortieLogSnapshot? SortieLog { get; init; }

    /// <summary>
    /// The fleet, expedition and outcome (0 failure, 1 success, 2 great success) of an expedition
    /// result.
    /// </summary>
    public int? ExpeditionResultFleetId { get; init; }

    public string? ExpeditionResultName { get; init; }

    public int? ExpeditionResultMissionId { get; init; }

    /// <summary>
    /// This is read together with the fleet, name and mission id above it.
    /// </summary>
    public int? ExpeditionClearResult { get; init; }
}

/// <summary>
/// Other is the zero value, so an unset kind reads as Other.
/// </summary>
public enum HarborUpdateKind
{
    Other,
    HomeportScreen,
    ShipList,
    ResupplyPerformed,
    SortieStarted,
    Practice,
    BattleEnded,
    ExpeditionResultRevealed,
}

public sealed record HarborNotification(string Category, string Text);

public sealed record ModernizationResultSnapshot(DateTimeOffset ObservedAt, string ShipName, IReadOnlyList<ModernizationGain> Gains);

/// <summary>
/// One stat raised by modernization; Max is 0 when the cap is unknown.
/// </summary>
public sealed record ModernizationGain(string Label, int Delta, int Current, int Max);

public sealed record NewShipEncounterSnapshot(DateTimeOffset ObservedAt, string ShipName);

public sealed record SallyAreaAssignedSnapshot(DateTimeOffset ObservedAt, int FleetId, int SallyArea, string ShipName);

/// <summary>
/// NodeNo is null when the entry is not tied to a node.
/// </summary>
public sealed record SortieLogSnapshot(DateTimeOffset ObservedAt, string Badge, string Text, int? NodeNo = null)
{
    /// <summary>The enemy candidates a node shows (master ship ids); one list per enemy fleet pattern.</summary>
    public IReadOnlyList<IReadOnlyList<int>> EnemyShipIdGroups { get; init; } = [];

    public IReadOnlyList<int> EnemyShipIds { get; init; } = [];
}
