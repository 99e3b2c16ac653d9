namespace KantaiCommsRoom.Core.Kancolle.Parsers;

/// <summary>
/// Maps a map's cell numbers to the letters the game shows (A, B, ...). Current starts empty and
/// is replaced when a letter table is loaded.
/// </summary>
public sealed class MapNodeLetterCatalog(IReadOnlyDictionary<(int MapAreaId, int MapInfoNo, int NodeNo), string> letters)
{
    /// <summary>
    /// A single shared instance for the whole process. Until a table is assigned, every Resolve
    /// call returns null and nodes show their cell number.
    /// </summary>
    public static MapNodeLetterCatalog Current { get; set; } = new(new Dictionary<(int, int, int), string>());

    /// <summary>
    /// Null when the cell has no known letter.
    /// </summary>
    public string? Resolve(int mapAreaId, int mapInfoNo, int nodeNo) =>
        letters.TryGetValue((mapAreaId, mapInfoNo, nodeNo), out var letter) ? letter : null;
}
