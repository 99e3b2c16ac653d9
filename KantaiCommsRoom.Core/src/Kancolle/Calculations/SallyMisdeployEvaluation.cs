namespace KantaiCommsRoom.Core.Kancolle.Calculations;

public enum SallyMisdeployLevel
{
    None,
    Weak,
    Strong,
}

public sealed record SallyMisdeployEvaluation(
    SallyMisdeployLevel Level,
    IReadOnlyList<SallyReservedShip> ReservedShips,
    IReadOnlyList<int> TaggedSallyAreas)
{
    /// <summary>
    /// One shared instance for no tagged ships, with both lists empty.
    /// </summary>
    public static SallyMisdeployEvaluation None { get; } = new(SallyMisdeployLevel.None, [], []);
}

/// <summary>
/// A ship of a sortie fleet that already carries the tag of an area.
/// </summary>
public sealed record SallyReservedShip(string ShipName, int SallyArea);
