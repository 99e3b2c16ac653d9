using KantaiCommsRoom.Core.QuestTracking;

namespace KantaiCommsRoom.Core.Kancolle.Models;

/// <summary>
/// A quest from the quest list. State: 1 not taken, 2 in progress, 3 done. The Local* and Master*
/// members are filled from local progress tracking and the quest master.
/// </summary>
public sealed record QuestSnapshot(
    int QuestId,
    string Name,
    string DetailText,
    string RewardText,
    IReadOnlyList<int>? RewardMaterials,
    int State,
    int ProgressFlag,
    int ProgressPercent,
    string Badge,
    int Category,
    string Periodicity,
    string? Code = null,
    string? LocalProgressText = null,
    int? LocalProgressPercent = null,
    IReadOnlyList<QuestProgressDetailLine>? LocalProgressRows = null,
    IReadOnlyList<QuestRewardEntry>? MasterFixedRewards = null,
    IReadOnlyList<QuestRewardSelectGroup>? MasterSelectRewards = null,
    IReadOnlyList<string>? MasterMapRequirements = null,
    IReadOnlyList<QuestFleetRequirement>? MasterFleetRequirements = null,
    QuestHoldGate? MasterHoldGate = null);

/// <summary>
/// Progress shown as Current out of Required.
/// </summary>
public sealed record QuestProgressDetailLine(string Label, int Current, int Required);

/// <summary>
/// None is the zero value.
/// </summary>
public enum QuestRewardIconKind
{
    None,
    Item,
    Equipment,
    Ship,
}

/// <summary>
/// IconKind decides what IconId refers to.
/// </summary>
public sealed record QuestRewardEntry(QuestRewardIconKind IconKind, int IconId, string Name, int Count);

public sealed record QuestRewardOption(IReadOnlyList<QuestRewardEntry> Items);

public sealed record QuestRewardSelectGroup(int GroupNumber, IReadOnlyList<QuestRewardOption> Options);
