using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Core.Battle.Presentation;

/// <summary>
/// Names the MVP ships of a battle result from their 1-based slots: the main fleet's from the
/// sortie's starting fleet when known, else from the harbor; the escort's from fleet 2.
/// </summary>
public static class BattleMvpResolver
{
    /// <summary>
    /// A slot below 1 means no MVP; 0 is what the result sends when there is none.
    /// </summary>
    public static string? ResolveMain(int mvpSlot, IEnumerable<string>? startingFleetNames, HarborSnapshot? snapshot, int fleetId)
    {
        if (mvpSlot < 1)
        {
            return null;
        }

        // ElementAtOrDefault gives null past the end, so a short or missing starting list falls
        // back to the harbor. Slot 3 reads index 2.
        var name = startingFleetNames?.ElementAtOrDefault(mvpSlot - 1);
        return string.IsNullOrWhiteSpace(name) ? ShipName(snapshot, fleetId, mvpSlot) : name;
    }

    /// <summary>
    /// The escort name always comes from harbor fleet 2, never from the starting fleet names.
    /// </summary>
    public static string? ResolveEscort(int mvpCombinedSlot, HarborSnapshot? snapshot) =>
        mvpCombinedSlot < 1 ? null : ShipName(snapshot, 2, mvpCombinedSlot);

    /// <summary>
    /// "main", "main / escort" or "escort"; empty when both are blank.
    /// </summary>
    public static string FormatNames(string? main, string? escort)
    {
        var names = new[] { main, escort }.Where(static name => !string.IsNullOrWhiteSpace(name)).ToArray();
        return string.Join(" / ", names);
    }

    private static string? ShipName(HarborSnapshot? snapshot, int fleetId, int slot)
    {
        var ships = snapshot.GetFleet(fleetId)?.Ships;
        // A slot past the fleet's ship count gives null instead of throwing.
        var name = ships is not null && slot <= ships.Count ? ships[slot - 1].Name : null;
        return string.IsNullOrWhiteSpace(name) ? null : name;
    }
}
