/*
 * Groups roster ids into removed, reused and added lists.
 */
using System.Collections.Generic;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// Record equality compares the list references, not their contents.
/// </summary>
internal sealed record ShipListRosterReconcilePlan(
    IReadOnlyList<int> RemovedRosterIds,
    IReadOnlyList<int> ReusedRosterIds,
    IReadOnlyList<int> AddedRosterIds);
