using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Core.Kancolle.Calculations;

/// <summary>
/// A ship with the master stats of the equipment it carries, as the fleet formulas need them.
/// </summary>
public sealed record FittedShip(ShipSnapshot Ship, IReadOnlyList<FittedEquipment> Equipment);

/// <summary>
/// One piece of equipment on a ship: the master's category, icon and stats, with the piece's
/// improvement, proficiency and the aircraft in its slot.
/// </summary>
public sealed record FittedEquipment(
    int EquipmentId,
    string Name,
    int CategoryId,
    int IconType,
    int AntiAir,
    int AntiSubmarine,
    int LineOfSight,
    int ImprovementLevel,
    int AircraftLevel,
    int AircraftCount);
