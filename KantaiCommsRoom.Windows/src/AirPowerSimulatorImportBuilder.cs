using System.Globalization;
using System.Text.Json.Nodes;
using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// The fleets and air bases in the simulator's import format (deck builder JSON), and the link
/// that opens the simulator with them.
/// </summary>
public sealed record AirPowerSimulatorImport(string Json, string Url);

/// <summary>
/// Builds the predeck link. The JSON is percent-encoded with Uri.EscapeDataString and appended as
/// the predeck query value.
/// </summary>
public static class AirPowerSimulatorImportBuilder
{
    private const string SimulatorUrl = "https://noro6.github.io/kc-web/";
    private const int DeckBuilderVersion = 4;

    /// <summary>
    /// The chosen fleets become f1, f2… in their order; fleet 1 of a combined fleet brings fleet 2
    /// as its escort. The air bases are those of the highest area, the one sortied to last in an
    /// event.
    /// </summary>
    public static AirPowerSimulatorImport Build(
        HarborSnapshot harbor,
        RosterSnapshot roster,
        IReadOnlyList<int> fleetIds,
        int combinedFleetType)
    {
        // Fleet 2 is added only when fleet 1 is chosen without it, and only then is the list
        // sorted. For a combined fleet, ids 3 and 1 give f1=1, f2=2 and f3=3. Without one, ids 3
        // and 1 give f1=3 and f2=1.
        var exportedFleetIds = combinedFleetType > 0 && fleetIds.Contains(1) && !fleetIds.Contains(2)
            ? fleetIds.Append(2).Order().ToArray()
            : fleetIds.ToArray();
        var deck = new JsonObject
        {
            ["version"] = DeckBuilderVersion,
            ["hqlv"] = harbor.Admiral.Level ?? 0,
        };

        // fleetNumber advances only for fleets that are found, so a missing fleet leaves no gap in
        // the f keys.
        int fleetNumber = 0;
        foreach (int fleetId in exportedFleetIds)
        {
            var fleet = harbor.GetFleet(fleetId);
            if (fleet is null)
            {
                continue;
            }

            var ships = new JsonObject();
            for (int index = 0; index < fleet.Ships.Count; index++)
            {
                ships[Key("s", index + 1)] = ToShip(fleet.Ships[index]);
            }

            deck[Key("f", ++fleetNumber)] = ships;
        }

        // ToDictionary throws on a duplicate InstanceId. An instance missing from the roster
        // exports improvement 0 through GetValueOrDefault below.
        var improvementByInstance = roster.Equipment.ToDictionary(item => item.InstanceId, item => item.ImprovementLevel);
        // With no air bases, Max is never called and the filter below yields no a keys.
        int airBaseAreaId = harbor.AirBases.Count == 0 ? 0 : harbor.AirBases.Max(airBase => airBase.AreaId);
        var airBases = harbor.AirBases
            .Where(airBase => airBase.AreaId == airBaseAreaId)
            .OrderBy(airBase => airBase.BaseId)
            .ToArray();
        for (int index = 0; index < airBases.Length; index++)
        {
            deck[Key("a", index + 1)] = ToAirBase(airBases[index], improvementByInstance);
        }

        string json = deck.ToJsonString();
        return new AirPowerSimulatorImport(json, SimulatorUrl + "?predeck=" + Uri.EscapeDataString(json));
    }

    private static JsonObject ToShip(ShipSnapshot ship)
    {
        var items = new JsonObject();
        int slotNumber = 0;
        foreach (var slot in ship.EquipmentSlots)
        {
            // The reinforcement slot is "ix"; the other slots keep their position, empty or not.
            string key = slot.IsExSlot ? "ix" : Key("i", ++slotNumber);
            if (!slot.IsEmpty)
            {
                items[key] = ToItem(slot.EquipmentId, slot.ImprovementLevel, slot.AircraftLevel);
            }
        }

        return new JsonObject
        {
            ["id"] = ship.ShipId,
            ["lv"] = ship.Level,
            ["luck"] = ship.Luck,
            ["items"] = items,
        };
    }

    /// <summary>
    /// Mode 1 is a sortie and 2 air defence; any other action is exported as standby (0).
    /// </summary>
    private static JsonObject ToAirBase(AirBaseSnapshot airBase, IReadOnlyDictionary<int, int> improvementByInstance)
    {
        var items = new JsonObject();
        var squadrons = airBase.Squadrons.OrderBy(squadron => squadron.SquadronId).ToArray();
        for (int index = 0; index < squadrons.Length; index++)
        {
            var squadron = squadrons[index];
            if (squadron.State == 0 || squadron.EquipmentId <= 0)
            {
                continue;
            }

            // The key uses the position in SquadronId order, so skipped squadrons leave gaps. An
            // empty second slot out of four exports i1, i3 and i4.
            items[Key("i", index + 1)] = ToItem(
                squadron.EquipmentId,
                improvementByInstance.GetValueOrDefault(squadron.SlotItemInstanceId),
                squadron.Proficiency);
        }

        return new JsonObject
        {
            ["mode"] = airBase.ActionKind is AirBaseSnapshot.ActionSortie or AirBaseSnapshot.ActionAirDefense ? airBase.ActionKind : 0,
            ["distance"] = airBase.Distance,
            ["items"] = items,
        };
    }

    private static JsonObject ToItem(int equipmentId, int improvementLevel, int aircraftLevel) =>
        new()
        {
            ["id"] = equipmentId,
            ["rf"] = improvementLevel,
            ["mas"] = aircraftLevel,
        };

    /// <summary>
    /// The invariant culture keeps the keys as plain ASCII digits, such as f1 or i3.
    /// </summary>
    private static string Key(string prefix, int number) => prefix + number.ToString(CultureInfo.InvariantCulture);
}
