/*
 * Holds one anchor match as a flat set of init-only properties and computes or checks nothing
 * itself. Every string defaults to empty and both ordinal lists to an empty collection, so an
 * unset text or list is never null. The nullable ints, BoundaryPhase and ProjectedFromExpected
 * stay null when no value was set.
 */
using KantaiCommsRoom.Core.Battle.Events;

namespace KantaiCommsRoom.Core.Battle.Presentation;

/// <summary>
/// How a coverage anchor matched the planned presentation: the item expected next, the one the
/// anchor points at, and what the session decided.
/// </summary>
public sealed record BattlePresentationAnchorObservation
{
    /// <summary>
    /// Paired so that comparing them shows how far, if at all, this match moved the session's
    /// cursor.
    /// </summary>
    public int? CursorBefore { get; init; }
    public int? CursorAfter { get; init; }
    /// <summary>
    /// Each Expected/Observed pair puts the planned item next to the one the anchor points at, so
    /// comparing a pair shows where they differ.
    /// </summary>
    public int? ExpectedPresentationOrdinal { get; init; }
    public int? ObservedPresentationOrdinal { get; init; }
    public int? ExpectedSeq { get; init; }
    public int? ObservedSeq { get; init; }
    public string ExpectedSubjectKey { get; init; } = string.Empty;
    public string ExpectedEventKey { get; init; } = string.Empty;
    public string ObservedSubjectKey { get; init; } = string.Empty;
    public string ObservedEventKey { get; init; } = string.Empty;
    public string AnchorSignalKey { get; init; } = string.Empty;
    public string RuleId { get; init; } = string.Empty;
    public string StepKind { get; init; } = string.Empty;
    public string Visibility { get; init; } = string.Empty;
    public string Decision { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
    public int? BoundaryOrdinal { get; init; }
    public BattlePhase? BoundaryPhase { get; init; }
    public string BoundarySource { get; init; } = string.Empty;
    /// <summary>
    /// Both lists default to an empty collection expression, so readers can enumerate them without
    /// a null check.
    /// </summary>
    public IReadOnlyList<int> ReleasedOrdinals { get; init; } = [];
    public IReadOnlyList<int> HeldFutureOrdinals { get; init; } = [];
    public string ActiveArmKey { get; init; } = string.Empty;
    public string LockedEventKey { get; init; } = string.Empty;
    public string FlushReason { get; init; } = string.Empty;
    public string ObservedIdentityOrigin { get; init; } = string.Empty;
    public string AnchorSpecificity { get; init; } = string.Empty;
    /// <summary>
    /// Nullable so that "not recorded" (null) stays distinct from an explicit false.
    /// </summary>
    public bool? ProjectedFromExpected { get; init; }
    public string GenericAnchorPolicyDecision { get; init; } = string.Empty;
    public string ExpectedReleaseUnit { get; init; } = string.Empty;
    public string ObservedReleaseUnit { get; init; } = string.Empty;
    public string ExpectedCanonicalSlotName { get; init; } = string.Empty;
    public int? ExpectedCanonicalSlotOccurrence { get; init; }
    public string ObservedCanonicalSlotName { get; init; } = string.Empty;
    public int? ObservedCanonicalSlotOccurrence { get; init; }
}
