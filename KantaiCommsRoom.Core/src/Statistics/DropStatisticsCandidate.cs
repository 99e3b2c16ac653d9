namespace KantaiCommsRoom.Core.Statistics;

/// <summary>
/// A sortie battle result as seen, before the owned count is known. ResultShipId and
/// ResultShipName are null when nothing dropped; HeadquartersLevel is null when not known.
/// </summary>
public sealed record DropStatisticsCandidate(
    string RecordId,
    DateTimeOffset ObservedAt,
    int? HeadquartersLevel,
    int MapAreaId,
    int MapInfoNo,
    int NodeNo,
    int Difficulty,
    string BattleRank,
    int EnemyFormation,
    IReadOnlyList<int> EnemyShipIdsMain,
    IReadOnlyList<int> EnemyShipIdsEscort,
    int? ResultShipId,
    string? ResultShipName);
