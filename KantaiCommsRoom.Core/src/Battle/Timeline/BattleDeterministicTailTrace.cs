/*
 * Records the diagnostic details of an item that was released on its contract duration alone: the
 * deterministic chain it belonged to, the candidate picked for release, and the observed or
 * computed timestamps that bounded the release.
 */
namespace KantaiCommsRoom.Core.Battle.Timeline;

/// <summary>
/// Trace of an item released by its contract duration alone, with no signal from the game.
/// </summary>
public sealed record BattleDeterministicTailTrace(TimeSpan ReleaseTimestamp, string ReleaseReason)
{
    /// <summary>
    /// The chain fields identify the run of items released together; an ordinal of -1 means none
    /// was recorded.
    /// </summary>
    public string DeterministicChainId { get; init; } = string.Empty;
    public int DeterministicChainStartOrdinal { get; init; } = -1;
    public int DeterministicChainUpperBoundOrdinal { get; init; } = -1;
    public string DeterministicChainCanonicalSlot { get; init; } = string.Empty;
    public int DeterministicChainCanonicalSlotOccurrence { get; init; }
    /// <summary>
    /// The release candidate is the item chosen for release, and its canonical slot is compared
    /// against the chain's slot.
    /// </summary>
    public int ReleaseCandidateOrdinal { get; init; } = -1;
    public string ReleaseCandidateCanonicalSlot { get; init; } = string.Empty;
    public bool CrossSlotRejected { get; init; }
    public string ActiveArmKey { get; init; } = string.Empty;
    public string LockedEventKey { get; init; } = string.Empty;
    /// <summary>
    /// Each timestamp stays null when it was never observed or computed for this release.
    /// </summary>
    public TimeSpan? LaunchObservedAt { get; init; }
    public TimeSpan? NativeDamageObservedAt { get; init; }
    public TimeSpan? NotBefore { get; init; }
    public TimeSpan? DueAt { get; init; }
    public TimeSpan? AirBattleSlotStartAt { get; init; }
    public TimeSpan? AirBattleChainStartAt { get; init; }
    public TimeSpan? AirBattleAircraftFlightAt { get; init; }
    public TimeSpan? AirBattleSeikuAt { get; init; }
    public TimeSpan? AirBattleDamageDueAt { get; init; }
    /// <summary>
    /// A null DurationMs means no duration was recorded; DurationSource names where a recorded
    /// duration came from.
    /// </summary>
    public int? DurationMs { get; init; }
    public string DurationSource { get; init; } = string.Empty;
    public string ResolvedAttackCatalogId { get; init; } = string.Empty;
}
