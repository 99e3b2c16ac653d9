namespace KantaiCommsRoom.Core.Kancolle.Models;

/// <summary>
/// AirPower is the minimum fighter power, AirPowerMax the maximum and AirPowerBasic the value
/// without proficiency.
/// </summary>
public sealed record FleetSnapshot(
    int FleetId,
    string Name,
    IReadOnlyList<ShipSnapshot> Ships,
    ExpeditionSnapshot? Expedition,
    int Speed,
    int AirPower,
    int AirPowerBasic,
    int AirPowerMax,
    SearchScoreSnapshot? SearchScore = null,
    int? TransportPoint = null,
    FleetCombatStats? CombatStats = null);

/// <summary>
/// The expedition a fleet is on; CompleteAt is null when the game gave no return time.
/// </summary>
public sealed record ExpeditionSnapshot(int MissionId, string DisplayNo, string Name, DateTimeOffset? CompleteAt);

/// <summary>
/// The fleet's search score by term: one value per branch weight (1 to 4), the ship and equipment
/// line-of-sight terms, the admiral penalty and the empty-slot bonus.
/// </summary>
public sealed record SearchScoreSnapshot(
    double BranchWeight1,
    double BranchWeight2,
    double BranchWeight3,
    double BranchWeight4,
    double ShipLoS,
    double EquipmentLoS,
    double AdmiralPenalty,
    double EmptySlotBonus);

public sealed record FleetCombatStats(
    int Firepower,
    int Torpedo,
    int AntiAir,
    int AntiSubmarine,
    int Evasion,
    int Armor,
    int Hp,
    int LineOfSight,
    int FleetAntiAir);
