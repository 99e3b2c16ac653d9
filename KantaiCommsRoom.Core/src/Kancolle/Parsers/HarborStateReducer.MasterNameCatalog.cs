/*
 * Keeps map, enemy ship and event area names from an earlier run next to the masters the game
 * sends, and writes their union out again. Seeding swaps in the stored catalog under the shared
 * lock. Exporting merges it with the live masters, so a seeded name lasts only until the game
 * names the same id.
 */
using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Core.Kancolle.Parsers;

public sealed partial class HarborStateReducer
{
    /// <summary>
    /// Empty until a catalog is seeded; the resolve methods fall back to it when the masters lack
    /// an id.
    /// </summary>
    private MasterNameCatalog seededNames = new();

    /// <summary>
    /// Names from an earlier run answer only where the game's masters have not named an id yet.
    /// </summary>
    public void SeedMasterNameCatalog(MasterNameCatalog? catalog)
    {
        if (catalog is null)
        {
            return;
        }

        lock (gate)
        {
            seededNames = catalog;
            // Stored event area names are taken only while none are set, so names set for the
            // current event beforehand are kept.
            if (eventAreaNameOverrides.Count == 0)
            {
                eventAreaNameOverrides = new Dictionary<int, string>(catalog.EventAreaNames);
            }
        }
    }

    /// <summary>
    /// The names known now, the game's masters over the seeded ones.
    /// </summary>
    public MasterNameCatalog ExportMasterNameCatalog(DateTimeOffset savedAt)
    {
        lock (gate)
        {
            return new MasterNameCatalog
            {
                SavedAt = savedAt,
                EnemyShipNames = Merge(seededNames.EnemyShipNames, shipMasters.Values.Where(master => master.IsEnemy).Select(master => (master.ShipId, master.Name))),
                MapAreaNames = Merge(seededNames.MapAreaNames, mapAreas.Values.Select(area => (area.MapAreaId, area.Name))),
                MapNames = Merge(seededNames.MapNames, mapNames.Select(pair => (pair.Key, pair.Value))),
                EventAreaNames = new Dictionary<int, string>(eventAreaNameOverrides),
            };
        }
    }

    /// <summary>
    /// A live name replaces the seeded one for the same id, and a live entry with a null or empty
    /// name leaves the seeded name in place. Example: seeded {5: A} with live (5, B) and (6, empty)
    /// gives {5: B}.
    /// </summary>
    private static Dictionary<int, string> Merge(IReadOnlyDictionary<int, string> seeded, IEnumerable<(int Id, string Name)> current)
    {
        var merged = new Dictionary<int, string>(seeded);
        foreach (var (id, name) in current.Where(item => !string.IsNullOrEmpty(item.Name)))
        {
            merged[id] = name;
        }

        return merged;
    }
}
