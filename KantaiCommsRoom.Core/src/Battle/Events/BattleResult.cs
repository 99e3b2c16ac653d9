namespace KantaiCommsRoom.Core.Battle.Events;

/// <summary>
/// A battle result. MvpSlot and MvpCombinedSlot are 1-based (0 when none); GimmickCleared is the
/// result's map gimmick flag. EscapeIndices are the 1-based positions the result offers to
/// evacuate (api_escape_idx and api_tow_idx; 7-12 are the escort fleet), empty when none.
/// </summary>
public sealed record BattleResult(
    string? Rank,
    string? DroppedShipName,
    string? EnemyFleetName,
    int MvpSlot,
    int MvpCombinedSlot,
    bool GimmickCleared,
    IReadOnlyList<int>? EscapeIndices = null);
