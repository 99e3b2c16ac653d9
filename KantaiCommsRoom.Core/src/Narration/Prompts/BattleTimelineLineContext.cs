/*
 * Immutable battle-level context for a timeline line; every field defaults to an empty string.
 */
namespace KantaiCommsRoom.Core.Narration.Prompts;

public sealed record BattleTimelineLineContext(
    string ResultRank = "",
    string EnemyFleetName = "",
    string MvpShipName = "",
    string DropName = "");
