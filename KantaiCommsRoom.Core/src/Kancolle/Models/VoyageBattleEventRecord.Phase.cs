/*
 * Gives each journal battle event a phase, set only through initializers.
 */
using KantaiCommsRoom.Core.Battle.Events;

namespace KantaiCommsRoom.Core.Kancolle.Models;

public sealed partial record VoyageBattleEventRecord
{
    public BattlePhase Phase { get; init; }
}
