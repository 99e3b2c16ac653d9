namespace KantaiCommsRoom.Core.Akashi;

/// <summary>
/// Names the improvement schedule shows for the ids in the Akashi master, taken from the game's
/// master tables; an id the game has not listed is shown with its number.
/// </summary>
public sealed class AkashiNameMaps(
    IReadOnlyDictionary<int, string> equipmentNames,
    IReadOnlyDictionary<int, int> equipmentIconTypes,
    IReadOnlyDictionary<int, string> shipNames,
    IReadOnlyDictionary<int, string> useItemNames)
{
    /// <summary>
    /// Every lookup on this instance falls back: equipment 5 shows as 装備#5, ship 5 as 艦#5, and icon
    /// type is 0.
    /// </summary>
    public static AkashiNameMaps Empty { get; } = new(
        new Dictionary<int, string>(),
        new Dictionary<int, int>(),
        new Dictionary<int, string>(),
        new Dictionary<int, string>());

    public string ResolveEquipmentName(int equipmentId) =>
        equipmentNames.TryGetValue(equipmentId, out var name) ? name : $"装備#{equipmentId}";

    /// <summary>
    /// An unlisted id gets icon type 0; unlike names, icons have no numbered fallback.
    /// </summary>
    public int ResolveEquipmentIconType(int equipmentId) =>
        equipmentIconTypes.TryGetValue(equipmentId, out var iconType) ? iconType : 0;

    public string ResolveShipName(int shipId) =>
        shipNames.TryGetValue(shipId, out var name) ? name : $"艦#{shipId}";

    public string ResolveUseItemName(int useItemId) =>
        useItemNames.TryGetValue(useItemId, out var name) ? name : $"アイテム#{useItemId}";
}
