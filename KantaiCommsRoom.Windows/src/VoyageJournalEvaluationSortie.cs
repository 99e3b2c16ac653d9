using System.Collections.Generic;
using System.Linq;
using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// A voyage together with its battle records; <see cref="Events"/> lists the
/// events of all battles in battle order.
/// </summary>
internal sealed record VoyageJournalEvaluationSortie(
    VoyageRecord Voyage,
    IReadOnlyList<VoyageBattleRecord> Battles)
{
    /// <summary>
    /// Builds a new array on every read; with no battles or no events, the list is empty.
    /// </summary>
    public IReadOnlyList<VoyageBattleEventRecord> Events =>
        Battles.SelectMany(battle => battle.Events).ToArray();
}
