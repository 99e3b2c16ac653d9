namespace KantaiCommsRoom.Core.Kancolle.Models;

/// <summary>
/// Enemy ship, sea area, map and event area names kept between runs, so they resolve before the
/// game sends its masters again. Map names are keyed by map id (area × 10 + map number).
/// </summary>
public sealed record MasterNameCatalog
{
    public DateTimeOffset SavedAt { get; init; }

    /// <summary>
    /// Each dictionary starts empty, never null, so lookups on a fresh catalog simply miss. Map 3
    /// of area 5 has the key 53.
    /// </summary>
    public IReadOnlyDictionary<int, string> EnemyShipNames { get; init; } = new Dictionary<int, string>();

    public IReadOnlyDictionary<int, string> MapAreaNames { get; init; } = new Dictionary<int, string>();

    public IReadOnlyDictionary<int, string> MapNames { get; init; } = new Dictionary<int, string>();

    public IReadOnlyDictionary<int, string> EventAreaNames { get; init; } = new Dictionary<int, string>();
}
