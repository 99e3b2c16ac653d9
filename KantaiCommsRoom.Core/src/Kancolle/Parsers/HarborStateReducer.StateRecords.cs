/*
 * Holds immutable positional records nested in the harbor state reducer for map cells, map gauges,
 * docks and quests; being records, each compares by value.
 */
using KantaiCommsRoom.Core.Battle.Events;

namespace KantaiCommsRoom.Core.Kancolle.Parsers;

public sealed partial class HarborStateReducer : IBattleNameResolver, IBattleEquipmentResolver, IBattleShipMasterResolver, IBattleFleetContextResolver, IBattleFriendlyShipIdResolver, IDisposable

{
    private readonly partial record struct AirBaseDistanceState;
    private sealed record MapCellState(int EdgeId, int NodeNo, int? Distance, int ColorNo);
    private sealed record MapGaugeState(
        int MapId,
        int AreaId,
        int MapNo,
        bool Cleared,
        int GaugeType,
        int? CurrentHp,
        int? MaxHp,
        int? DefeatCount,
        int? RequiredDefeatCount,
        int SelectedRank);
    /// <summary>
    /// ShipRosterId defaults to 0 when the constructor is called without it.
    /// </summary>
    private sealed record DockState(int DockId, int State, string Label, string ShipName, DateTimeOffset? CompleteAt, int ShipRosterId = 0);
    /// <summary>
    /// RewardMaterials is compared by list reference, not contents, in this record's generated
    /// equality.
    /// </summary>
    private sealed record QuestState(
        int QuestId,
        string Name,
        string DetailText,
        string RewardText,
        IReadOnlyList<int> RewardMaterials,
        int State,
        int ProgressFlag,
        int ProgressPercent,
        string Badge,
        int Category);
}
