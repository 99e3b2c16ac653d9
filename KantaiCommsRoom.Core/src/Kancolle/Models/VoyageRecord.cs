namespace KantaiCommsRoom.Core.Kancolle.Models;

/// <summary>
/// One sortie from map start to the return to port. EndedAt is null while it is in progress; the
/// escort and ending fleets are empty or null when not combined or not yet back in port. Record
/// equality compares the lists by reference.
/// </summary>
public sealed record VoyageRecord(
    string VoyageId,
    DateTimeOffset StartedAt,
    DateTimeOffset? EndedAt,
    int MapAreaId,
    int MapInfoNo,
    string MapText,
    int FleetId,
    string Status,
    string? ResultRank,
    string? DropName,
    string Summary,
    IReadOnlyList<VoyageShipRecord> StartingFleet,
    IReadOnlyList<VoyageShipRecord> StartingEscortFleet,
    IReadOnlyList<VoyageShipRecord>? EndingFleet,
    IReadOnlyList<VoyageShipRecord>? EndingEscortFleet,
    IReadOnlyList<VoyageNodeRecord> Nodes,
    IReadOnlyList<VoyageBattleRecord> Battles);
