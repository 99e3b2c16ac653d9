namespace KantaiCommsRoom.Windows.Services;

/// <summary>
/// The equipment list's filter, kept in the settings between runs.
/// </summary>
public sealed record EquipmentListFilterState
{
    public string? Search { get; init; }
    public bool LockedOnly { get; init; }
    public bool ImprovedOnly { get; init; }
    /// <summary>
    /// Defaults to an empty list rather than null.
    /// </summary>
    public IReadOnlyList<string> Categories { get; init; } = [];
}
