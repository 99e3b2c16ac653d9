namespace KantaiCommsRoom.Core.Kancolle.Models;

/// <summary>
/// The special attacks a ship is ready for; None is the value with nothing ready.
/// </summary>
public sealed record ShipCombatReadiness(
    bool OpeningAsw = false,
    string OpeningAswDetail = "",
    bool AntiAirCutIn = false,
    string AntiAirCutInDetail = "",
    int? RocketBarrageProbability = null,
    string RocketBarrageDetail = "",
    int WeightedAntiAir = 0,
    int NightBattlePower = 0,
    double? NightContactProbability = null,
    int NightScoutCount = 0)
{
    /// <summary>
    /// One shared instance, with every flag false, every detail empty and the probabilities null.
    /// </summary>
    public static ShipCombatReadiness None { get; } = new();
}
