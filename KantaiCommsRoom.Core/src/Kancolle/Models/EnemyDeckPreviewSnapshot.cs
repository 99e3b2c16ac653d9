namespace KantaiCommsRoom.Core.Kancolle.Models;

/// <summary>
/// The enemy ships a response shows before the battle is fought (master ship ids, in fleet order;
/// the escort fleet of a combined enemy follows the main fleet).
/// </summary>
public sealed record EnemyDeckPreviewSnapshot(IReadOnlyList<int> ShipIds)
{
    /// <summary>
    /// Shared empty preview; lists compare by reference, so check ShipIds.Count.
    /// </summary>
    public static EnemyDeckPreviewSnapshot Empty { get; } = new([]);
}
