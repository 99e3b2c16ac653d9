namespace KantaiCommsRoom.Windows.Services;

/// <summary>
/// The ship list's filter, kept in the settings between runs.
/// </summary>
public sealed record ShipListFilterState
{
    public string? Search { get; init; }
    public bool LockedOnly { get; init; }
    public bool RemodelOnly { get; init; }
    public bool DaihatsuOnly { get; init; }
    /// <summary>
    /// Empty rather than null when the stored settings lack these lists.
    /// </summary>
    public IReadOnlyList<int> SallyAreas { get; init; } = [];
    public IReadOnlyList<string> Types { get; init; } = [];
}
