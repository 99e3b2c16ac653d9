/*
 * Tests SortieEvacuationTracker: a combined-fleet battle result offers ships for evacuation, a
 * goback_port request confirms the offer, and later fleet states come back marked as evacuated
 * until Reset. Result builds that battle result by running a hand-made response body through
 * SafeGamePipeline.
 */
using KantaiCommsRoom.Core.Battle.Events;
using KantaiCommsRoom.Core.Pipeline;
using KantaiCommsRoom.Windows;

namespace KantaiCommsRoom.Tests.Sortie;

public sealed class SortieEvacuationTrackerTests
{
    /// <summary>
    /// Two main-fleet ships and one escort, none evacuated; the second and third are the ones
    /// offered below.
    /// </summary>
    private static readonly FriendlyShipState[] Fleet =
    [
        new("長良", CombatantFleetRole.Main, 1, 30, 37, "", false),
        new("睦月", CombatantFleetRole.Main, 2, 3, 16, "大破", false),
        new("如月", CombatantFleetRole.Escort, 1, 4, 16, "大破", false),
    ];

    /// <summary>
    /// The first index becomes api_escape_idx and the rest become api_tow_idx; Result(2, 7) gives
    /// escape [2] and tow [7].
    /// </summary>
    private static BattleResult Result(params int[] escapeIndices)
    {
        using var pipeline = new SafeGamePipeline();
        var tow = string.Join(",", escapeIndices.Skip(1));
        // The closing run of braces ends api_escape, api_data and the root object.
        var body = "svdata={\"api_result\":1,\"api_data\":{\"api_win_rank\":\"A\",\"api_mvp\":1,\"api_escape_flag\":1,"
            + $"\"api_escape\":{{\"api_escape_idx\":[{escapeIndices[0]}],\"api_tow_idx\":[{tow}]}}}}}}";
        return pipeline.ProcessObservedResponse(
            "https://game.example/kcsapi/api_req_combined_battle/battleresult",
            body,
            DateTimeOffset.Now,
            null).BattleResult!;
    }

    [Fact]
    public void OfferedShipsAreEvacuatedOnGobackPortAndStayEvacuatedInLaterBattles()
    {
        var tracker = new SortieEvacuationTracker();
        // Index 2 picks the second main ship, and index 7 picks the first escort, as the expected
        // flags false, true, true show.
        tracker.ObserveBattleResult(Result(2, 7), 1, Fleet);

        Assert.True(tracker.TryConfirmOnEvacuationRequest("api_req_combined_battle/goback_port", out var confirmation));
        Assert.Equal(new[] { false, true, true }, confirmation.FriendlyStates.Select(state => state.Evacuated));
        // A confirmation is used up; a second goback_port request finds no offer.
        Assert.False(tracker.TryConfirmOnEvacuationRequest("api_req_combined_battle/goback_port", out _));

        // The confirmed evacuations still apply to the fleet states of a later battle in the same
        // sortie.
        var nextBattle = tracker.ApplyConfirmedEvacuations(1, Fleet);
        Assert.Equal(new[] { "睦月", "如月" }, nextBattle.Where(state => state.Evacuated).Select(state => state.Name));
    }

    [Fact]
    public void MovingOnDropsTheOfferAndPortClearsTheEvacuations()
    {
        var tracker = new SortieEvacuationTracker();
        tracker.ObserveBattleResult(Result(2), 1, Fleet);
        // Moving on without evacuating drops the offer, so the request that follows confirms
        // nothing.
        tracker.DiscardPendingCandidate();
        Assert.False(tracker.TryConfirmOnEvacuationRequest("api_req_sortie/goback_port", out _));

        tracker.ObserveBattleResult(Result(2), 1, Fleet);
        Assert.True(tracker.TryConfirmOnEvacuationRequest("api_req_sortie/goback_port", out _));
        // Reset clears the confirmed evacuations, so no ship comes back marked.
        tracker.Reset();
        Assert.DoesNotContain(tracker.ApplyConfirmedEvacuations(1, Fleet), state => state.Evacuated);
    }
}
