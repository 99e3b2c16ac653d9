namespace KantaiCommsRoom.Core.Kancolle.Models;

/// <summary>
/// A map's gauge. GaugeType: 1 defeat count, 2 HP, 3 transport; a transport gauge is carried in the
/// defeat-count fields (required = maximum, defeated = maximum - remaining).
/// </summary>
public sealed record MapGaugeSnapshot(
    int MapId,
    int AreaId,
    int MapNo,
    string? AreaName,
    string MapText,
    bool Cleared,
    int GaugeType,
    string GaugeTypeText,
    int? CurrentHp,
    int? MaxHp,
    int? DefeatCount,
    int? RequiredDefeatCount,
    int SelectedRank,
    string SelectedRankText);
