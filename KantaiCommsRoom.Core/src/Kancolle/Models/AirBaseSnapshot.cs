namespace KantaiCommsRoom.Core.Kancolle.Models;

/// <summary>
/// A land-based air corps of one area. ActionKind is the game's value: 0 standby, 1 sortie, 2 air
/// defense, 3 retreat, 4 rest.
/// </summary>
public sealed record AirBaseSnapshot(
    int AreaId,
    string? AreaName,
    int BaseId,
    string Name,
    int ActionKind,
    int Distance,
    int BaseDistance,
    int BonusDistance,
    int? CurrentHp,
    int? MaxHp,
    IReadOnlyList<AirBaseSquadronSnapshot> Squadrons,
    IReadOnlyList<AirBaseTargetSnapshot>? ReachableTargets = null,
    IReadOnlyList<AirBaseTargetSnapshot>? StrikeTargets = null)
{
    /// <summary>
    /// These match ActionKind values; ActionKind 4 (rest) has no named constant.
    /// </summary>
    public const int ActionStandby = 0;
    public const int ActionSortie = 1;
    public const int ActionAirDefense = 2;
    public const int ActionRetreat = 3;
}

/// <summary>
/// One squadron slot. State: 0 empty, 1 normal, 2 redeploying. Condition: 1 normal, 2 tired, 3 very
/// tired.
/// </summary>
public sealed record AirBaseSquadronSnapshot(
    int SquadronId,
    int State,
    int SlotItemInstanceId,
    int EquipmentId,
    string EquipmentName,
    int AircraftCount,
    int MaxAircraftCount,
    int Condition,
    int Proficiency,
    int AircraftDistance,
    int FighterPower = 0,
    int FighterPowerMin = 0,
    int DefenseFighterPower = 0,
    int DefenseFighterPowerMin = 0)
{
    public const int StateNormal = 1;
    public const int StateRedeploying = 2;

    /// <summary>
    /// Any State other than 1 or 2, including 0, shows 未配備.
    /// </summary>
    public string StateText => State switch
    {
        StateNormal => "配備",
        StateRedeploying => "配置転換中",
        _ => "未配備",
    };
}

/// <summary>
/// A map cell an air base can reach; Distance is null when the cell's distance is unknown.
/// </summary>
public sealed record AirBaseTargetSnapshot(int EdgeId, string NodeLabel, int? Distance);
