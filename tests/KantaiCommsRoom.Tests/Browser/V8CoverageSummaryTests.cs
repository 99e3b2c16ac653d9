/*
 * Feeds two coverage results, in the shape of a DevTools Profiler precise-coverage reply, to
 * V8ExecutionProfileObserver.SummarizeCoveragePoll. Between polls, the caller owns the two
 * dictionaries that hold per-function and per-range counts, and the second summary lists only what
 * grew since the first. Its FrameDetails and Functions then go to
 * BattleTimelineCoverageAnchorCatalog.FindMatches for the Shelling phase. The contract is
 * process-wide state set through Use, so the constructor swaps one in and Dispose puts back the
 * one held in the field.
 */
using System.Text.Json;
using KantaiCommsRoom.Core.Battle.Events;
using KantaiCommsRoom.Core.Battle.Timeline;
using KantaiCommsRoom.Windows;
using KantaiCommsRoom.Windows.Browser;

namespace KantaiCommsRoom.Tests.Browser;

/// <summary>
/// A coverage poll as the observer takes it, summarised and then matched by the battle catalog.
/// The catalog reads the animation contract, so each test puts in one whose only anchor is a
/// Shelling range of 1000-2000 in main.js of version 6.1.2.0, and restores the previous contract.
/// </summary>
public sealed class V8CoverageSummaryTests : IDisposable
{
    /// <summary>
    /// Its query carries the same version text as the contract the constructor installs.
    /// </summary>
    private const string MainScriptUrl = "https://w00g.kancolle-server.com/kcs2/js/main.js?version=6.1.2.0";
    /// <summary>
    /// Read at construction, before Use replaces it, so Dispose can restore it.
    /// </summary>
    private readonly BattleAnimationDurations previous = BattleAnimationDurations.Current;

    public V8CoverageSummaryTests()
    {
        // The anchor's range 1000-2000 encloses attack's inner range 1200-1500 but not its outer
        // range 900-2500.
        var contract = new BattleTimelineCoverageContract(
            "version=6.1.2.0",
            string.Empty,
            [new BattleTimelineCoverageAnchorEntry("Shelling", "Shelling.test-hit", "test-hit", [new BattleTimelineCoverageRange(1000, 2000)])]);
        // The current document is serialized with only BattleTimelineCoverage replaced and parsed
        // back, so every other duration stays as it was.
        BattleAnimationDurations.Use(BattleAnimationDurations.FromJson(
            JsonSerializer.Serialize(previous.Document with { BattleTimelineCoverage = contract })));
    }

    public void Dispose() => BattleAnimationDurations.Use(previous);

    [Fact]
    public void RangesThatRanSinceThePreviousPollAreTheFramesTheCatalogMatches()
    {
        var functionCounts = new Dictionary<string, int>();
        var rangeCounts = new Dictionary<string, int>();
        // The first poll only seeds the counts (attack inner 3, idle 2, vendor 9); its summary is
        // discarded.
        V8ExecutionProfileObserver.SummarizeCoveragePoll(Coverage(attackInner: 3, idle: 2, vendor: 9), functionCounts, rangeCounts);

        // The same dictionaries carry the first poll's counts into this call, which is how the
        // deltas are found.
        var summary = V8ExecutionProfileObserver.SummarizeCoveragePoll(Coverage(attackInner: 7, idle: 2, vendor: 12), functionCounts, rangeCounts);

        // Only the inner range of "attack" ran again; "idle" did not, and vendor.js is no main script.
        var function = Assert.Single(summary.Functions);
        Assert.Equal("attack", function.FunctionName);
        var range = Assert.Single(function.Ranges);
        // Count is the new total, 7, and Delta is the rise since the last poll, 7 - 3 = 4; the
        // outer range stays at 1 and is not listed.
        Assert.Equal((1200, 1500, 7, 4), (range.StartOffset, range.EndOffset, range.Count, range.Delta));
        Assert.Equal("attack", Assert.Single(summary.FrameDetails).FunctionName);
        // A frame reads as function name, then @, then the script file name and the offset; only
        // the prefix is pinned.
        Assert.StartsWith("attack@main.js:offset=", Assert.Single(summary.Frames));

        // FindMatches may return other matches; this requires exactly one for the
        // Shelling.test-hit anchor.
        var match = Assert.Single(
            BattleTimelineCoverageAnchorCatalog.FindMatches([BattlePhase.Shelling], summary.FrameDetails, summary.Functions),
            match => match.AnchorId == "Shelling.test-hit");
        // The anchor's coverage delta is the range's delta of 4.
        Assert.Equal(4, match.CoverageDelta);
        // The matched frame is the inner range, whose start at 1200 lies inside the anchor's
        // 1000-2000.
        Assert.Equal(1200, Assert.Single(match.MatchedFrames).StartOffset);
    }

    [Fact]
    public void APollWithNothingNewGivesNoFramesAndNoMatch()
    {
        var functionCounts = new Dictionary<string, int>();
        var rangeCounts = new Dictionary<string, int>();
        V8ExecutionProfileObserver.SummarizeCoveragePoll(Coverage(attackInner: 3, idle: 2, vendor: 9), functionCounts, rangeCounts);

        // Same counts as the first poll, so every delta is zero.
        var summary = V8ExecutionProfileObserver.SummarizeCoveragePoll(Coverage(attackInner: 3, idle: 2, vendor: 9), functionCounts, rangeCounts);

        Assert.Empty(summary.Frames);
        Assert.Empty(summary.Functions);
        // With no frames and no functions, nothing is left for the anchor to match.
        Assert.Empty(BattleTimelineCoverageAnchorCatalog.FindMatches([BattlePhase.Shelling], summary.FrameDetails, summary.Functions));
    }

    /// <summary>
    /// Builds a reply with main.js (id 42), holding attack's outer range fixed at count 1, its
    /// inner range counted by attackInner, and idle, and with vendor.js (id 7), whose only range
    /// has the same offsets as attack's inner one, so only the script URL keeps it out.
    /// </summary>
    private static string Coverage(int attackInner, int idle, int vendor) => $$"""
        {"result":[
          {"scriptId":"42","url":"{{MainScriptUrl}}","functions":[
            {"functionName":"attack","ranges":[{"startOffset":900,"endOffset":2500,"count":1},{"startOffset":1200,"endOffset":1500,"count":{{attackInner}}}]},
            {"functionName":"idle","ranges":[{"startOffset":5000,"endOffset":5100,"count":{{idle}}}]}]},
          {"scriptId":"7","url":"https://w00g.kancolle-server.com/kcs2/js/vendor.js","functions":[
            {"functionName":"x","ranges":[{"startOffset":1200,"endOffset":1500,"count":{{vendor}}}]}]}]}
        """;
}
