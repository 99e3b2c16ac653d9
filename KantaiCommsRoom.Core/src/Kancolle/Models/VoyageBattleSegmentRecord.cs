namespace KantaiCommsRoom.Core.Kancolle.Models;

/// <summary>
/// One response's part of a battle (day or night); CompletenessText tells what could not be read
/// when IsComplete is false.
/// </summary>
public sealed partial record VoyageBattleSegmentRecord(
    string SegmentId,
    bool IsComplete,
    string? CompletenessText);
