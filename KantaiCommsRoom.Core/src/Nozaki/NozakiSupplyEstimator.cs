using System.Globalization;
using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Core.Nozaki;

/// <summary>
/// The supply ship Nozaki (野埼) in a fleet that is neither sortieing nor on an expedition raises
/// the condition of the fleet's ships every three minutes, by more than the harbor's own recovery,
/// up to 49. The ticks count from the moment the fleet took its present form.
/// </summary>
public static class NozakiSupplyEstimator
{
    public const string SupplyShipName = "野埼";

    public const int TargetCondition = 49;

    public static readonly TimeSpan TickInterval = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Only the first matching ship counts. The name is matched by prefix, so remodelled names
    /// beginning with 野埼 match too.
    /// </summary>
    public static ShipSnapshot? FindSupplyShip(FleetSnapshot? fleet, bool isSortieing) =>
        fleet is null || isSortieing || fleet.Expedition is not null
            ? null
            : fleet.Ships.FirstOrDefault(ship =>
                ship.Name.StartsWith(SupplyShipName, StringComparison.Ordinal)
                && !ship.InRepair
                && !ship.Evacuated);

    /// <summary>
    /// Condition gained per tick: 4, or 5 once the supply ship is remodelled (改).
    /// </summary>
    public static int GetSupplyConditionStep(ShipSnapshot supplyShip) =>
        supplyShip.Name.Contains('改') ? 5 : 4;

    public static IReadOnlyList<NozakiSupplyCandidate> GetNozakiSupplyCandidates(FleetSnapshot fleet, ShipSnapshot supplyShip) =>
        fleet.Ships
            .Where(ship => ship.RosterId > 0 && ship.Condition < TargetCondition && !ship.Evacuated)
            .Select(ship => new NozakiSupplyCandidate(ship))
            .ToArray();

    /// <summary>
    /// The tick at which a ship whose condition was observed at observedAt reaches 49: the ticks
    /// already passed since the timer start, plus the ticks the remaining condition needs.
    /// </summary>
    public static DateTimeOffset EstimateNozakiSupplyTargetAt(
        DateTimeOffset timerStartedAt,
        DateTimeOffset observedAt,
        int condition,
        int step)
    {
        // Example: a timer started at 12:00, observed at 12:07 with condition 40 and step 4, gives
        // floor(7/3) = 2 ticks passed and ceil(9/4) = 3 needed, so 12:15. An observation before
        // the start counts no ticks passed.
        var passedTicks = observedAt > timerStartedAt
            ? (long)Math.Floor((observedAt - timerStartedAt) / TickInterval)
            : 0;
        // A condition of exactly 49 needs no ticks, giving the last tick at or before observedAt.
        var neededTicks = (long)Math.Ceiling((TargetCondition - condition) / (double)step);
        return timerStartedAt + TickInterval * (passedTicks + neededTicks);
    }

    /// <summary>
    /// Example: "1:12,34,56". Any change of member or of their order changes the signature, which
    /// marks a new fleet form.
    /// </summary>
    public static string BuildNozakiSupplyFleetSignature(FleetSnapshot fleet) =>
        string.Create(
            CultureInfo.InvariantCulture,
            $"{fleet.FleetId}:{string.Join(",", fleet.Ships.Select(ship => ship.RosterId))}");
}
