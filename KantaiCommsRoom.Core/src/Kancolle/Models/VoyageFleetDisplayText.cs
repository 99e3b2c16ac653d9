namespace KantaiCommsRoom.Core.Kancolle.Models;

public static class VoyageFleetDisplayText
{
    /// <summary>
    /// The fleet label and ship names, e.g. "第1艦隊 長門/陸奥"; a combined fleet shows both fleets
    /// as "連合艦隊 長門/陸奥 + 阿武隈/夕立".
    /// </summary>
    public static string Format(VoyageRecord voyage)
    {
        var main = string.Join("/", voyage.StartingFleet.Select(ship => ship.Name));
        // An empty escort means a single fleet, labelled by FleetId. TrimEnd drops the trailing
        // space when the main fleet has no ships.
        if (voyage.StartingEscortFleet.Count == 0)
        {
            return $"第{voyage.FleetId}艦隊 {main}".TrimEnd();
        }

        // Both fleets' names are joined with "/", and the two fleets are separated by " + ".
        var escort = string.Join("/", voyage.StartingEscortFleet.Select(ship => ship.Name));
        return $"連合艦隊 {main} + {escort}";
    }
}
