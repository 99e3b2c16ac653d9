namespace KantaiCommsRoom.Core.QuestTracking;

/// <summary>
/// Something done in the game that quest counters count. DedupeKey names the occurrence (a response's
/// time and place), so the same response seen twice counts once.
/// </summary>
public sealed record QuestProgressEvent(
    string Kind,
    DateTimeOffset ObservedAt,
    string DedupeKey,
    string? MapLabel = null,
    string? Rank = null,
    bool IsBoss = false,
    int Count = 1,
    int? MissionId = null)
{
    /// <summary>
    /// Counter definitions are matched against these strings with ordinal equality, so the master
    /// must use exactly this spelling.
    /// </summary>
    public const string Sortie = "sortie";
    public const string Battle = "battle";
    public const string Practice = "practice";
    public const string Expedition = "expedition";
    public const string Supply = "supply";
    public const string Repair = "repair";
    public const string Development = "development";
    public const string Construction = "construction";
    public const string Modernization = "modernization";
    public const string Improvement = "improvement";
    public const string ScrapShip = "scrap-ship";
    public const string ScrapEquipment = "scrap-equipment";

    /// <summary>
    /// The Kind prefix keeps apart events of different kinds with the same DedupeKey, such as the
    /// modernization and route events FromHarborUpdate builds from one update.
    /// </summary>
    public string StableKey => $"{Kind}:{DedupeKey}";
}

/// <summary>
/// Events that tell how a sortie battle ended: shown early they would give the outcome away before
/// the battle has played.
/// </summary>
public static class QuestProgressEventSpoilerPolicy
{
    /// <summary>
    /// Only battle events carry a result; a sortie event gives the map but not how it went.
    /// </summary>
    public static bool IsBattleSpoilerSensitive(QuestProgressEvent progressEvent) =>
        progressEvent.Kind == QuestProgressEvent.Battle;
}
