/*
 * Holds, as a positional record with init-only properties, the inputs and outcome of matching
 * coverage frames to expected timeline anchors: the expected phases and anchors, script
 * identifiers, per-criterion frame counts, rejection reason tallies and the resulting matches.
 */
using System.Collections.Generic;

namespace KantaiCommsRoom.Windows
{
    /// <summary>
    /// Generated record equality compares the list and dictionary members by reference, so two
    /// instances built from separate but equal collections are not equal.
    /// </summary>
    internal sealed record BattleTimelineCoverageMatchDiagnostics(
        IReadOnlyList<string> ExpectedPhases,
        IReadOnlyList<string> ExpectedAnchorIds,
        string CatalogScriptQuery,
        string CatalogScriptSha256,
        IReadOnlyList<string> CoverageScriptUrls,
        IReadOnlyList<string> CoverageScriptIds,
        IReadOnlyList<string> CoverageScriptSha256s,
        int FrameCount,
        int MainScriptFrameCount,
        int ScriptUrlMatchedFrameCount,
        int ScriptQueryMatchedFrameCount,
        int ScriptSha256MatchedFrameCount,
        int ScriptSha256MismatchedFrameCount,
        int RangeOverlapCandidates,
        int MatchedAnchorCount,
        IReadOnlyDictionary<string, int> RejectedReasonCounts,
        IReadOnlyList<BattleTimelineCoverageAnchorMatch> Matches);
}
