namespace KantaiCommsRoom.Core.Battle.Events;

/// <summary>
/// A battle result. MvpSlot and MvpCombinedSlot are 1-based (0 when none); GimmickCleared is the
/// result's map gimmick flag.
/// </summary>
public sealed record BattleResult(
    string? Rank,
    string? DroppedShipName,
    string? EnemyFleetName,
    int MvpSlot,
    int MvpCombinedSlot,
    bool GimmickCleared);
