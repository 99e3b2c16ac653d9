/*
 * Gives each battle segment record a kind, set only through initializers.
 */
using KantaiCommsRoom.Core.Battle.Events;

namespace KantaiCommsRoom.Core.Kancolle.Models;

public sealed partial record VoyageBattleSegmentRecord
{
    public BattleSegmentKind Kind { get; init; }
}
