namespace KantaiCommsRoom.Core.Kancolle.Models;

/// <summary>
/// An expedition as the game's master table describes it.
/// </summary>
public sealed record MissionMasterSnapshot(
    int MissionId,
    int MapAreaId,
    string DisplayNo,
    string Name,
    int TimeMinutes,
    string? Details,
    IReadOnlyList<MissionRewardItemSnapshot> RewardItems);

/// <summary>
/// One reward of an expedition. UseItemId is the game's use-item id.
/// </summary>
public sealed record MissionRewardItemSnapshot(int UseItemId, int Count, string Name);

public sealed record MapAreaMasterSnapshot(int MapAreaId, string Name);
