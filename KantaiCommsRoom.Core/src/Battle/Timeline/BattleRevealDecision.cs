/*
 * Describes one reveal together with every pacing value the flow log writes for it. It carries the
 * same chain, candidate and timestamp fields as BattleDeterministicTailTrace, plus the cursor
 * positions, the rule and release labels, and the timeline subject keys. Only Item, At and Reason
 * are required; every other value is filled in through init, and unset values keep their unknown
 * defaults.
 */
using KantaiCommsRoom.Core.Battle.Events;

namespace KantaiCommsRoom.Core.Battle.Timeline;

/// <summary>
/// One item revealed by a release session: when (At, counted from the session's release origin),
/// why, and the pacing details the flow log records. Ordinals are -1 and texts empty when unknown.
/// </summary>
public sealed record BattleRevealDecision(BattleTimelineItem Item, TimeSpan At, BattleRevealReason Reason)
{
    /// <summary>
    /// The key and subtask of the signal that released the item, empty when no signal did, for
    /// example on a timer release.
    /// </summary>
    public string AnchorSignalKey { get; init; } = string.Empty;
    public string AnchorSubtask { get; init; } = string.Empty;
    /// <summary>
    /// These are the positions of the release cursor just before and just after this item was
    /// revealed.
    /// </summary>
    public int CursorBefore { get; init; } = -1;
    public int CursorAfter { get; init; } = -1;
    public int PresentationOrdinal { get; init; } = -1;
    public string RuleId { get; init; } = string.Empty;
    public string StepKind { get; init; } = string.Empty;
    public string Visibility { get; init; } = string.Empty;
    public string ReleaseDecision { get; init; } = string.Empty;
    public string ReleaseReason { get; init; } = string.Empty;
    public string CanonicalSlotName { get; init; } = string.Empty;
    /// <summary>
    /// Unlike the ordinals, the occurrence counts default to 0 rather than -1, so 0 does not by
    /// itself mean unknown.
    /// </summary>
    public int CanonicalSlotOccurrence { get; init; }
    public string ReleaseUnit { get; init; } = string.Empty;
    public string DeterministicChainId { get; init; } = string.Empty;
    public int DeterministicChainStartOrdinal { get; init; } = -1;
    public int DeterministicChainUpperBoundOrdinal { get; init; } = -1;
    public string DeterministicChainCanonicalSlot { get; init; } = string.Empty;
    public int DeterministicChainCanonicalSlotOccurrence { get; init; }
    public int ReleaseCandidateOrdinal { get; init; } = -1;
    public string ReleaseCandidateCanonicalSlot { get; init; } = string.Empty;
    /// <summary>
    /// CrossSlotRejected defaults to false and is set only when the candidate's slot was turned
    /// down.
    /// </summary>
    public bool CrossSlotRejected { get; init; }
    public string ActiveArmKey { get; init; } = string.Empty;
    public string LockedEventKey { get; init; } = string.Empty;
    /// <summary>
    /// Each timestamp stays null when it was not observed or computed for this reveal.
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
    public int? DurationMs { get; init; }
    public string DurationSource { get; init; } = string.Empty;
    public string ResolvedAttackCatalogId { get; init; } = string.Empty;
    /// <summary>
    /// These identify the subject and the event the timeline shows for the item, and are empty when
    /// not set.
    /// </summary>
    public string TimelineSubjectKey { get; init; } = string.Empty;
    public string TimelineSubjectLabel { get; init; } = string.Empty;
    public string TimelineEventKey { get; init; } = string.Empty;
}
