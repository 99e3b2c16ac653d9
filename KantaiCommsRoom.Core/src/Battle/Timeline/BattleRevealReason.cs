namespace KantaiCommsRoom.Core.Battle.Timeline;

/// <summary>
/// Why an item was shown when it was.
/// </summary>
public enum BattleRevealReason
{
    /// <summary>Its offset from the release origin elapsed.</summary>
    Timer,

    /// <summary>The game's code for its phase ran (V8 coverage).</summary>
    CoverageAnchor,

    /// <summary>A damage number or banner appeared on the game screen (PIXI probe).</summary>
    PixiProbe,

    /// <summary>A later phase started, so the items of the skipped phase were shown.</summary>
    PhaseAdvanceSafety,

    /// <summary>The next battle response closed the segment.</summary>
    SegmentCloseDrain,

    /// <summary>The battle ended (result or port) with the item still held.</summary>
    BattleEnd,

    /// <summary>The battle ended before the game could have shown the item.</summary>
    NoVisibleClaim,
}
