namespace KantaiCommsRoom.Core.Kancolle.Models;

/// <summary>
/// One battle at a node, day and night segments together. NodeSequence links it to
/// <see cref="VoyageNodeRecord.Sequence"/>; HeadquartersExperienceGained is api_get_exp and
/// ExtraOperationSenka api_get_exmap_rate from the result.
/// </summary>
public sealed record VoyageBattleRecord(
    string BattleId,
    int NodeSequence,
    DateTimeOffset StartedAt,
    DateTimeOffset? EndedAt,
    bool IsBoss,
    string? EnemyFleetName,
    string? FormationText,
    string? ResultRank,
    string? DropName,
    string? MvpShipName,
    string? MvpEscortShipName,
    string? ReviewText,
    string AirBaseSummary,
    int HeadquartersExperienceGained,
    int ExtraOperationSenka,
    IReadOnlyList<VoyageBattleSegmentRecord> Segments,
    IReadOnlyList<VoyageBattleEventRecord> Events);
