using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Core.QuestTracking;

/// <summary>
/// The quest master: for each quest its code, period and the counters the app keeps for it locally,
/// with the rewards and requirements the quest list shows.
/// </summary>
public sealed record QuestMasterDocument(
    string DataVersion,
    DateTimeOffset GeneratedAt,
    IReadOnlyList<QuestMasterRecord> Quests);

/// <summary>
/// Periodicity is "daily", "weekly", "monthly", "quarterly", "yearly" or "once"; a yearly quest resets
/// on the first day of YearlyResetMonth.
/// </summary>
public sealed record QuestMasterRecord(
    int QuestId,
    string Code,
    string Name,
    string Periodicity,
    IReadOnlyList<QuestCounterDefinition> Counters,
    int YearlyResetMonth = 1,
    IReadOnlyList<QuestRewardEntry>? FixedRewards = null,
    IReadOnlyList<QuestRewardSelectGroup>? SelectRewards = null,
    IReadOnlyList<QuestFleetRequirement>? FleetRequirements = null,
    IReadOnlyList<string>? MapRequirements = null,
    QuestHoldGate? HoldGate = null);

/// <summary>
/// One local counter: events of Kind count towards Required when they match the maps, ranks, boss and
/// missions given (an empty list matches everything).
/// </summary>
public sealed record QuestCounterDefinition(
    string CounterId,
    string Kind,
    string Label,
    int Required,
    IReadOnlyList<string>? Maps = null,
    IReadOnlyList<string>? Ranks = null,
    bool BossOnly = false,
    IReadOnlyList<int>? MissionIds = null);

/// <summary>
/// A fleet condition of a quest: at least MinCount ships of the given types or names, or the flagship
/// alone when FlagshipOnly is set.
/// </summary>
public sealed record QuestFleetRequirement(
    string Label,
    IReadOnlyList<int>? ShipTypeIds = null,
    IReadOnlyList<string>? ShipNames = null,
    int MinCount = 1,
    bool FlagshipOnly = false);

/// <summary>
/// Items the admiral must hold for a quest, such as the equipment or use items it consumes.
/// </summary>
public sealed record QuestHoldGate(IReadOnlyList<QuestHoldRequirement> Items);

/// <summary>
/// Kind and Id pick the item the admiral must hold, Count is how many, and Name is the text shown
/// for it.
/// </summary>
public sealed record QuestHoldRequirement(QuestRewardIconKind Kind, int Id, string Name, int Count);

/// <summary>
/// The outcome of checking a hold gate: one line of text for each item, each marked met or not.
/// </summary>
public sealed record QuestHoldGateEvaluation(IReadOnlyList<QuestHoldGateLine> Lines);

/// <summary>
/// Satisfied is kept next to the text, so a line can be shown as met or unmet without checking the
/// item again.
/// </summary>
public sealed record QuestHoldGateLine(string Text, bool Satisfied);
