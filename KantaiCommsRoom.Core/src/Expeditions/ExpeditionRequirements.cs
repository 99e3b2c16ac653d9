namespace KantaiCommsRoom.Core.Expeditions;

/// <summary>
/// The fleet conditions of one outcome; a null or empty member sets no condition. Totals are sums
/// over the fleet's ships. The sparkle members are used for great success: a sparkled ship has a
/// condition of 50 or more.
/// </summary>
public sealed record ExpeditionRequirements
{
    public int? FlagshipLevel { get; init; }

    /// <summary>
    /// Sum of the levels of every ship in the fleet; null leaves total level unchecked.
    /// </summary>
    public int? TotalLevel { get; init; }

    public int? ShipCount { get; init; }

    /// <summary>
    /// The flagship must be one of these ship types (api_stype).
    /// </summary>
    public IReadOnlyList<int> FlagshipShipTypeIds { get; init; } = [];

    public string? FlagshipShipTypeLabel { get; init; }

    /// <summary>
    /// Each entry is checked on its own, so two entries can both count the same ship type; an empty
    /// list sets no condition.
    /// </summary>
    public IReadOnlyList<ExpeditionShipTypeRequirement> ShipTypes { get; init; } = [];

    public int? DrumCount { get; init; }

    public int? DrumShipCount { get; init; }

    public int? Firepower { get; init; }

    public int? AntiAir { get; init; }

    public int? AntiSubmarine { get; init; }

    public int? LineOfSight { get; init; }

    /// <summary>
    /// Used only for great success.
    /// </summary>
    public int? SparkledShipCount { get; init; }

    /// <summary>
    /// False sets no condition, like a null member; true asks that every ship be sparkled.
    /// </summary>
    public bool AllShipsSparkled { get; init; }
}

/// <summary>
/// At least Count ships whose type is one of ShipTypeIds, shown as Label (e.g. "駆逐艦").
/// </summary>
public sealed record ExpeditionShipTypeRequirement(string Label, IReadOnlyList<int> ShipTypeIds, int Count);
