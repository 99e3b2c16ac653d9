/*
 * Checks a fleet against an expedition's success and great-success conditions. The fleet's ships
 * are first turned into ShipFacts, which take their stats from the roster and their drum count
 * from their equipment. Conditions turns each requirement that is set into a label, a required
 * value and a measure, in a fixed order. FindMissing lists the conditions whose measure falls
 * short, and Evaluate combines that list with the fleet's availability and with warnings. The two
 * Format methods reuse the same labels, so the condition list and the missing list always word a
 * condition the same way.
 */
using System.Globalization;
using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Core.Expeditions;

/// <summary>
/// Checks a fleet against the success and great-success conditions of an expedition master record.
/// A fleet is ready only when it can leave (it has ships and is not on an expedition) and meets
/// every condition; a great success also needs the success conditions.
/// </summary>
public static class ExpeditionRequirementEvaluator
{
    /// <summary>ドラム缶(輸送用)</summary>
    public const int DrumEquipmentId = 75;

    /// <summary>
    /// Ships whose condition is 50 or higher count as sparkled; a ship at 49 does not.
    /// </summary>
    public const int SparkleCondition = 50;

    /// <summary>
    /// Without a fleet snapshot, the result has fleet id 0 and every flag false, with one missing
    /// line and no others. A null roster makes every stat come from the fleet snapshot.
    /// </summary>
    public static ExpeditionFleetEvaluation Evaluate(ExpeditionMasterRecord master, FleetSnapshot? fleet, RosterSnapshot? roster)
    {
        if (fleet is null)
        {
            return new ExpeditionFleetEvaluation(0, string.Empty, false, false, false, ["艦隊情報 未受信"], [], []);
        }

        // Each ship's facts are built once, and every condition measure then reads from them.
        var ships = fleet.Ships.Select(ship => ShipFacts.From(ship, roster)).ToArray();
        var missingSuccess = new List<string>();
        var isAvailable = ships.Length > 0 && fleet.Expedition is null;
        // An empty fleet reports only the no-ships reason and not the expedition reason, and
        // either reason comes before the unmet conditions.
        if (ships.Length == 0)
        {
            missingSuccess.Add("艦隊未編成");
        }
        else if (fleet.Expedition is not null)
        {
            missingSuccess.Add("遠征中");
        }

        // The conditions are measured even when the fleet cannot leave, so the player sees
        // everything that is lacking at once.
        missingSuccess.AddRange(FindMissing(master.Success, ships));
        // The great-success list holds only the great-success conditions, even though readiness
        // for a great success also needs the success conditions.
        var missingGreatSuccess = FindMissing(master.GreatSuccess, ships);
        var isSuccessReady = isAvailable && missingSuccess.Count == 0;
        // A record without great-success conditions is never ready for a great success, even
        // though its missing list is empty.
        var isGreatSuccessReady = isSuccessReady && master.GreatSuccess is not null && missingGreatSuccess.Count == 0;

        // Warnings do not change readiness, and they read the fleet snapshot's ships directly, not
        // the roster stats.
        var warnings = new List<string>();
        if (fleet.Ships.Any(ship => ship.NeedsSupply()))
        {
            warnings.Add("補給が必要な艦がいます");
        }

        if (fleet.Ships.Any(ship => ship.IsHeavilyDamaged()))
        {
            warnings.Add("大破艦がいます");
        }

        if (fleet.Ships.Any(ship => ship.InRepair))
        {
            warnings.Add("入渠中の艦がいます");
        }

        return new ExpeditionFleetEvaluation(
            fleet.FleetId,
            fleet.Name,
            isAvailable,
            isSuccessReady,
            isGreatSuccessReady,
            missingSuccess,
            missingGreatSuccess,
            warnings);
    }

    /// <summary>
    /// A record with no success conditions gives a single placeholder line instead of an empty
    /// list.
    /// </summary>
    public static IReadOnlyList<string> FormatSuccessConditions(ExpeditionMasterRecord master)
    {
        var lines = Conditions(master.Success).Select(condition => condition.Label).ToArray();
        return lines.Length > 0 ? lines : ["条件なし"];
    }

    /// <summary>
    /// An absent GreatSuccess gives a different placeholder from a great-success set that is
    /// present but empty.
    /// </summary>
    public static IReadOnlyList<string> FormatGreatSuccessConditions(ExpeditionMasterRecord master)
    {
        if (master.GreatSuccess is null)
        {
            return ["大成功条件 未登録"];
        }

        var lines = Conditions(master.GreatSuccess).Select(condition => condition.Label).ToArray();
        return lines.Length > 0 ? lines : ["条件なし"];
    }

    /// <summary>
    /// A condition is met when its measured value reaches Required. For example, ShipCount 4 with
    /// three ships adds the label followed by the current value "3" and the unit "隻".
    /// </summary>
    private static IReadOnlyList<string> FindMissing(ExpeditionRequirements? requirements, IReadOnlyList<ShipFacts> ships)
    {
        var missing = new List<string>();
        foreach (var condition in Conditions(requirements))
        {
            var value = condition.Measure(ships);
            if (value >= condition.Required)
            {
                continue;
            }

            // A null unit, used for the pass/fail conditions, shows the label alone. An empty unit
            // shows the value with no suffix, so a total level of 150 shows just "150".
            missing.Add(condition.Unit is null
                ? condition.Label
                : $"{condition.Label} (現在 {value.ToString(CultureInfo.InvariantCulture)}{condition.Unit})");
        }

        return missing;
    }

    /// <summary>
    /// The order of the yields below sets the order of both the condition lines and the missing
    /// lines. Null requirements yield no conditions.
    /// </summary>
    private static IEnumerable<Condition> Conditions(ExpeditionRequirements? requirements)
    {
        if (requirements is null)
        {
            yield break;
        }

        if (requirements.FlagshipLevel is int flagshipLevel)
        {
            // The flagship is the first ship in the fleet, and an empty fleet measures level 0.
            yield return new Condition($"旗艦Lv{Number(flagshipLevel)}以上", flagshipLevel, ships => ships.FirstOrDefault()?.Ship.Level ?? 0, string.Empty);
        }

        if (requirements.TotalLevel is int totalLevel)
        {
            yield return new Condition($"合計Lv{Number(totalLevel)}以上", totalLevel, ships => ships.Sum(ship => ship.Ship.Level), string.Empty);
        }

        if (requirements.ShipCount is int shipCount)
        {
            yield return new Condition($"{Number(shipCount)}隻以上", shipCount, ships => ships.Count, "隻");
        }

        // The flagship ship-type condition exists only when type ids are listed; a blank label
        // falls back to a generic wording.
        if (requirements.FlagshipShipTypeIds.Count > 0)
        {
            var label = string.IsNullOrWhiteSpace(requirements.FlagshipShipTypeLabel) ? "指定艦種" : requirements.FlagshipShipTypeLabel;
            // Pass/fail conditions measure 1 or 0 against a required value of 1.
            yield return new Condition(
                $"旗艦が{label}",
                1,
                ships => ships.Count > 0 && requirements.FlagshipShipTypeIds.Contains(ships[0].Ship.ShipTypeId) ? 1 : 0,
                null);
        }

        // Each ship-type entry is counted on its own, so a ship whose type is listed in two
        // entries counts toward both.
        foreach (var shipType in requirements.ShipTypes)
        {
            yield return new Condition(
                $"{shipType.Label}{Number(shipType.Count)}隻以上",
                shipType.Count,
                ships => ships.Count(ship => shipType.ShipTypeIds.Contains(ship.Ship.ShipTypeId)),
                "隻");
        }

        // DrumCount sums the drums across all ships, while DrumShipCount counts the ships that
        // carry at least one.
        if (requirements.DrumCount is int drumCount)
        {
            yield return new Condition($"ドラム缶{Number(drumCount)}個以上", drumCount, ships => ships.Sum(ship => ship.Drums), "個");
        }

        if (requirements.DrumShipCount is int drumShipCount)
        {
            yield return new Condition($"ドラム缶搭載艦{Number(drumShipCount)}隻以上", drumShipCount, ships => ships.Count(ship => ship.Drums > 0), "隻");
        }

        if (requirements.Firepower is int firepower)
        {
            yield return new Condition($"火力合計{Number(firepower)}以上", firepower, ships => ships.Sum(ship => ship.Firepower), string.Empty);
        }

        if (requirements.AntiAir is int antiAir)
        {
            yield return new Condition($"対空合計{Number(antiAir)}以上", antiAir, ships => ships.Sum(ship => ship.AntiAir), string.Empty);
        }

        if (requirements.AntiSubmarine is int antiSubmarine)
        {
            yield return new Condition($"対潜合計{Number(antiSubmarine)}以上", antiSubmarine, ships => ships.Sum(ship => ship.AntiSubmarine), string.Empty);
        }

        if (requirements.LineOfSight is int lineOfSight)
        {
            yield return new Condition($"索敵合計{Number(lineOfSight)}以上", lineOfSight, ships => ships.Sum(ship => ship.LineOfSight), string.Empty);
        }

        if (requirements.SparkledShipCount is int sparkled)
        {
            yield return new Condition($"キラ付け{Number(sparkled)}隻以上", sparkled, CountSparkled, "隻");
        }

        if (requirements.AllShipsSparkled)
        {
            // All ships sparkled fails on an empty fleet, because the measure needs at least one
            // ship.
            yield return new Condition(
                "全艦キラ付け",
                1,
                ships => ships.Count > 0 && CountSparkled(ships) == ships.Count ? 1 : 0,
                null);
        }
    }

    private static int CountSparkled(IReadOnlyList<ShipFacts> ships) =>
        ships.Count(ship => ship.Ship.Condition >= SparkleCondition);

    private static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Unit null means the line is shown without the current value.
    /// </summary>
    private sealed record Condition(string Label, int Required, Func<IReadOnlyList<ShipFacts>, int> Measure, string? Unit);

    /// <summary>
    /// Drums is the number of equipment slots that hold the transport drum, taken from the fleet
    /// snapshot.
    /// </summary>
    private sealed record ShipFacts(ShipSnapshot Ship, int Firepower, int AntiAir, int AntiSubmarine, int LineOfSight, int Drums)
    {
        /// <summary>
        /// The stats come from the roster when it lists the ship: it is rebuilt on every update, while
        /// a fleet snapshot restored from storage may predate its stat fields.
        /// </summary>
        public static ShipFacts From(ShipSnapshot ship, RosterSnapshot? roster)
        {
            // The roster is searched by RosterId, and the first match wins. When the roster has no
            // entry, each stat comes from the fleet snapshot's own fields.
            var entry = roster?.Ships.FirstOrDefault(candidate => candidate.RosterId == ship.RosterId);
            return new ShipFacts(
                ship,
                entry?.Firepower ?? ship.Firepower,
                entry?.AntiAir ?? ship.AntiAir,
                entry?.AntiSubmarine ?? ship.AntiSubmarine,
                entry?.LineOfSight ?? ship.LoS,
                ship.EquipmentSlots.Count(slot => slot.EquipmentId == DrumEquipmentId));
        }
    }
}
