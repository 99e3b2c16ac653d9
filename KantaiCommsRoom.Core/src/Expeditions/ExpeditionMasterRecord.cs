namespace KantaiCommsRoom.Core.Expeditions;

/// <summary>
/// One expedition of the master. Mission repeats what the game's mission list says, for
/// expeditions the game has not listed yet; Success and GreatSuccess are the fleet conditions.
/// </summary>
public sealed record ExpeditionMasterRecord
{
    public int Id { get; init; }

    /// <summary>
    /// Null when the master repeats nothing of the mission list.
    /// </summary>
    public ExpeditionMissionRecord? Mission { get; init; }

    public ExpeditionResourceRewards? ResourceRewards { get; init; }

    /// <summary>
    /// Empty, not null, when no extra rewards are set.
    /// </summary>
    public IReadOnlyList<ExpeditionRewardItem> ExtraRewardItems { get; init; } = [];

    /// <summary>
    /// Null yields no conditions, so a success then depends only on the fleet being able to leave.
    /// </summary>
    public ExpeditionRequirements? Success { get; init; }

    /// <summary>
    /// Null when the master does not say what a great success needs.
    /// </summary>
    public ExpeditionRequirements? GreatSuccess { get; init; }
}

public sealed record ExpeditionMissionRecord
{
    /// <summary>
    /// Null where the master does not give the value.
    /// </summary>
    public int? MapAreaId { get; init; }

    public string DisplayNo { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public int? TimeMinutes { get; init; }

    public string? Details { get; init; }
}

public sealed record ExpeditionResourceRewards(int Fuel, int Ammo, int Steel, int Bauxite);

/// <summary>
/// A reward beside the resources. Kind "useItem" names a use item by Id; SuccessOnly and
/// GreatSuccessOnly tie it to one outcome.
/// </summary>
public sealed record ExpeditionRewardItem(
    string Kind,
    int Id,
    int Count,
    bool SuccessOnly = false,
    bool GreatSuccessOnly = false);
