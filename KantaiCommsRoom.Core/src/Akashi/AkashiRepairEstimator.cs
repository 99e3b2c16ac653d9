using System.Globalization;
using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Core.Akashi;

/// <summary>
/// Anchorage repair: a repair ship (工作艦) as flagship of fleet 1 repairs itself and the ships
/// after it, two ships plus one per repair facility it carries. Ships at moderate damage or worse,
/// docked or evacuated ships are not repaired. Nothing is repaired before 20 minutes; after that a
/// ship recovers one HP per the dock's time for one HP.
/// </summary>
public static class AkashiRepairEstimator
{
    public const int TrackedFleetId = 1;

    public const int RepairShipTypeId = 19;

    /// <summary>艦艇修理施設</summary>
    public const int RepairFacilityEquipmentId = 86;

    public static readonly TimeSpan MinimumRepairTime = TimeSpan.FromMinutes(20);

    /// <summary>
    /// Only fleet 1, not on expedition, with a repair-ship flagship that is neither docked nor at
    /// moderate damage or worse; an empty fleet never qualifies.
    /// </summary>
    public static bool CanTrackAkashiRepair(int fleetId, FleetSnapshot? fleet) =>
        fleetId == TrackedFleetId
        && fleet is { Expedition: null, Ships.Count: > 0 }
        && fleet.Ships[0] is { ShipTypeId: RepairShipTypeId, InRepair: false } flagship
        && !flagship.IsModeratelyDamaged();

    public static int CountAkashiRepairFacilities(ShipSnapshot flagship) =>
        flagship.EquipmentSlots.Count(slot => slot.EquipmentId == RepairFacilityEquipmentId);

    /// <summary>
    /// targetCount is taken from the front of the fleet, so the flagship holds one place, and a
    /// ship that is skipped still uses up its place.
    /// </summary>
    public static IReadOnlyList<AkashiRepairCandidate> GetAkashiRepairCandidates(FleetSnapshot fleet, int targetCount) =>
        fleet.Ships
            .Take(targetCount)
            .Where(ship => ship.CurrentHp < ship.MaxHp
                && !ship.IsModeratelyDamaged()
                && !ship.InRepair
                && !ship.Evacuated)
            .Select(ship => new AkashiRepairCandidate(ship, ship.MaxHp - ship.CurrentHp))
            .ToArray();

    /// <summary>
    /// The time until every missing HP is back, never less than the 20 minutes before the first.
    /// </summary>
    public static TimeSpan EstimateAkashiRepairDuration(ShipSnapshot ship, int missingHp)
    {
        // Level 50 battleship: 250 + floor(√39) × 10 + 50 = 360 s per HP, × 2.0 = 720 s, so 3
        // missing HP take 36 minutes.
        var perHp = TimeSpan.FromSeconds(DockSecondsPerHp(ship.Level) * ShipTypeFactor(ship.ShipTypeId));
        // Negative missing HP counts as zero, which leaves only the 20-minute minimum.
        var duration = perHp * Math.Max(0, missingHp);
        // With 1 missing HP in the example above the 12 minutes rise to 20.
        return duration > MinimumRepairTime ? duration : MinimumRepairTime;
    }

    /// <summary>
    /// The ships that can be repaired and their order; a change starts the repair timer again.
    /// </summary>
    public static string BuildAkashiRepairFleetSignature(FleetSnapshot fleet, int targetCount) =>
        string.Create(
            CultureInfo.InvariantCulture,
            $"{fleet.FleetId}:{targetCount}:{string.Join(",", fleet.Ships.Take(targetCount).Select(ship => ship.RosterId))}");

    /// <summary>
    /// The dock's repair seconds for one HP at a level: level × 10 below 12, then
    /// level × 5 + floor(√(level − 11)) × 10 + 50.
    /// </summary>
    private static double DockSecondsPerHp(int level) =>
        level < 12
            ? level * 10
            : level * 5 + Math.Floor(Math.Sqrt(level - 11)) * 10 + 50;

    /// <summary>
    /// Multiplies the dock's per-HP time; a type not listed repairs at the plain rate.
    /// </summary>
    private static double ShipTypeFactor(int shipTypeId) => shipTypeId switch
    {
        // 戦艦, 航空戦艦, 正規空母, 超弩級戦艦, 装甲空母
        9 or 10 or 11 or 12 or 18 => 2.0,
        // 重巡, 航巡, 軽空母, 高速戦艦, 潜水母艦
        5 or 6 or 7 or 8 or 20 => 1.5,
        // 海防艦, 潜水艦
        1 or 13 => 0.5,
        _ => 1.0,
    };
}
