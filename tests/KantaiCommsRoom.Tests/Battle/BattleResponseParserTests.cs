/*
 * Feeds fixture battle and result bodies through the shared pipeline and checks what the parser
 * builds from them. Each hit becomes one event with its attacker, target, damage, HP before and
 * after, phase and tags, and the segment also carries friendly and enemy end states. Day and night
 * responses processed in turn by one pipeline must share a battle id but get distinct segment ids,
 * so the pipeline keeps state between calls. Several tests also check BattleTimelineLogFormatting,
 * whose phase groups and sort keys must rise in the order the hits are played. One test checks the
 * rank, MVP, drop and gimmick fields of a battle result.
 */
using KantaiCommsRoom.Core.Battle.Events;
using KantaiCommsRoom.Windows;
using static KantaiCommsRoom.Tests.Battle.BattleFixtures;

namespace KantaiCommsRoom.Tests.Battle;

public sealed class BattleResponseParserTests
{
    [Fact]
    public void DayBattleBecomesOneEventPerHitWithTheHpChainAndTheSunkShips()
    {
        using var pipeline = PipelineWithFleet();

        var result = pipeline.ProcessObservedResponse(Host + "api_req_sortie/battle", DayBattle, At, null);

        var segment = Assert.Single(result.BattleSegments);
        Assert.Equal(BattleSegmentKind.Day, segment.Kind);
        // Only events with a target count as hits in these checks; the other events in Events are
        // not part of this list.
        var hits = segment.Events.Where(e => e.Target is not null).ToArray();
        // Each tuple is attacker, target, damage, HP before, HP after, critical, miss and sunk.
        // HpAfter is HpBefore minus Damage: 20 − 9 = 11, and 8 − 5 = 3, with the next hit on that
        // target starting from 3. Damage above the remaining HP stops at zero: 4 against 3 gives
        // 0. A miss with 0 damage leaves 26 at 26.
        Assert.Equal(
            new (string?, string, int?, int?, int?, bool, bool, bool)[]
            {
                ("睦月", "駆逐イ級", 9, 20, 11, true, false, false),
                ("駆逐イ級", "長良", 0, 26, 26, false, true, false),
                ("長良", "駆逐イ級", 5, 8, 3, false, false, false),
                ("長良", "駆逐イ級", 4, 3, 0, false, false, true),
                ("睦月", "駆逐イ級", 11, 11, 0, false, false, true),
                ("駆逐イ級", "長良", 13, 26, 13, false, false, false),
            },
            hits.Select(e => (e.Attacker?.DisplayName, e.Target!.DisplayName, e.Damage, e.HpBefore, e.HpAfter, e.Critical, e.Miss, e.Sunk)));
        // The first four hits come from shelling and the last two from torpedoes, so Events keeps
        // the hits in phase order.
        Assert.Equal(
            new[] { BattlePhase.Shelling, BattlePhase.Shelling, BattlePhase.Shelling, BattlePhase.Shelling, BattlePhase.Torpedo, BattlePhase.Torpedo },
            hits.Select(e => e.Phase));
        // Every hit carries a damageState tag, including the miss and both sinking hits.
        Assert.Equal(["小破", "無傷", "中破", "撃沈", "撃沈", "中破"], hits.Select(e => e.Tags["damageState"]));
        // Only the third hit is checked for specialType, and its value comes through as a string.
        Assert.Equal("2", hits[2].Tags["specialType"]);
        // The second friendly ship ends at 13, the HP after the last hit on it (26 → 13). The
        // first friendly ship takes no hit in this list, stays at its 16 HP, and its State is
        // empty.
        Assert.Equal(
            [("睦月", 1, 16, ""), ("長良", 2, 13, "中破")],
            segment.FriendlyStates.Select(s => (s.Name, s.Slot, s.CurrentHp, s.State)));
        // Every enemy ends at 0 HP, which matches the two sinking hits above.
        Assert.All(segment.EnemyStates, s => Assert.Equal(0, s.CurrentHp));
        // Timeline holds one item per event, in the same Seq order, including the events that have
        // no target.
        Assert.Equal(segment.Events.Select(e => e.Seq), segment.Timeline.Select(i => i.Seq));
    }

    [Fact]
    public void NightSegmentKeepsTheDayBattleIdAndParsesTheCutIn()
    {
        using var pipeline = PipelineWithFleet();
        // The day battle is processed first on the same pipeline, because the night segment's
        // battle id is expected to equal the day one.
        var day = pipeline.ProcessObservedResponse(Host + "api_req_sortie/battle", DayBattle, At, null).BattleSegments[0];

        var night = Assert.Single(pipeline.ProcessObservedResponse(Host + "api_req_battle_midnight/battle", NightBattle, At.AddSeconds(40), null).BattleSegments);

        Assert.Equal(BattleSegmentKind.Night, night.Kind);
        Assert.Equal(day.Timeline[0].BattleId, night.Timeline[0].BattleId);
        Assert.NotEqual(day.SegmentId, night.SegmentId);
        var hit = Assert.Single(night.Events, e => e.Phase == BattlePhase.NightAttack);
        // 30 damage against 9 HP still ends at 0 and marks the target sunk.
        Assert.Equal(("長良", 30, 9, 0, true, true), (hit.Attacker!.DisplayName, hit.Damage, hit.HpBefore, hit.HpAfter, hit.Critical, hit.Sunk));
        Assert.Equal("魚雷カットイン", hit.Tags["special"]);
    }

    [Fact]
    public void NightEngagementLineJoinsTheNightPhaseGroup()
    {
        using var pipeline = PipelineWithFleet();
        var day = pipeline.ProcessObservedResponse(Host + "api_req_sortie/battle", DayBattle, At, null).BattleSegments[0];
        var night = pipeline.ProcessObservedResponse(Host + "api_req_battle_midnight/battle", NightBattle, At, null).BattleSegments[0];

        // Each night event, including the engagement line at index 0, is resolved with the
        // segment's ResponseKind, and all of them must fall into one PhaseItemKey.
        var groups = night.Events.Select(e => BattleTimelineLogFormatting.ResolvePhaseGroup("battle-1", e, night.ResponseKind)).ToArray();

        Assert.Equal(BattlePhase.Engagement, night.Events[0].Phase);
        Assert.Single(groups.Select(g => g.PhaseItemKey).Distinct());
        // Every day event's FallbackPriority is below the night group's, so day rows sort before
        // night rows.
        Assert.All(day.Events, e => Assert.True(BattleTimelineLogFormatting.ResolvePhaseGroup("battle-1", e, day.ResponseKind).FallbackPriority < groups[0].FallbackPriority));
    }

    [Fact]
    public void RowsAfterTheBattleReportSortAfterItAndBeforeTheNextBattle()
    {
        // With phaseRank 99 and no third argument, the key must sort above battle 2 at rank 98
        // with a large third value (999_999), and below battle 3 at rank -1 and 0.
        var afterReport = BattleTimelineLogFormatting.BuildSortKey(2, phaseRank: 99);

        Assert.True(afterReport > BattleTimelineLogFormatting.BuildSortKey(2, 98, 999_999));
        Assert.True(afterReport < BattleTimelineLogFormatting.BuildSortKey(3, -1, 0));
    }

    [Theory]
    [InlineData("api_req_combined_battle/battle", "hougeki1 raigeki hougeki2 hougeki3")]
    [InlineData("api_req_combined_battle/each_battle", "hougeki1 hougeki2 raigeki hougeki3")]
    [InlineData("api_req_combined_battle/each_battle_water", "hougeki1 hougeki2 hougeki3 raigeki")]
    public void ClosingTorpedoComesWhereTheRoutePlaysItAndTheLogRowsFollow(string route, string order)
    {
        using var pipeline = PipelineWithFleet();
        // Spliced in ahead of api_raigeki in DayBattle, so the body gains hougeki2 and hougeki3
        // rounds of one attack each.
        const string rounds = """
            "api_hougeki2":{"api_at_list":[0],"api_df_list":[[0]],"api_cl_list":[[1]],"api_damage":[[3]]},
            "api_hougeki3":{"api_at_list":[1],"api_df_list":[[0]],"api_cl_list":[[1]],"api_damage":[[2]]},
            "api_raigeki"
            """;

        var segment = pipeline.ProcessObservedResponse(Host + route, DayBattle.Replace("\"api_raigeki\"", rounds), At, null).BattleSegments[0];

        var hits = segment.Events.Where(e => e.Target is not null).ToArray();
        // The source tag is sliced from index 4, so it is expected to carry a four-character
        // prefix before the round name. Distinct collapses the hits of one round into one word.
        Assert.Equal(order, string.Join(" ", hits.Select(e => e.Tags["source"][4..]).Distinct()));
        var ranks = segment.Events.Select(e => BattleTimelineLogFormatting.ResolvePhaseGroup("battle-1", e, route).FallbackPriority).ToArray();
        // Priorities must already be ascending along Events, wherever the route places the torpedo
        // round.
        Assert.Equal(ranks.Order(), ranks);
    }

    [Fact]
    public void CombinedFleetIndexesFromSixAreTheEscort()
    {
        using var pipeline = PipelineWithFleet();
        // The _combined arrays add six friendly escort HPs and two enemy escorts. The two hougeki1
        // attacks use indexes 7 and 6, which lie past the six main-fleet slots.
        const string body = """
            svdata={"api_result":1,"api_data":{
              "api_deck_id":1,"api_formation":[11,14,2],
              "api_f_nowhps":[16,26,30,30],"api_f_maxhps":[16,26,30,30],
              "api_f_nowhps_combined":[20,20,20,20,20,20],"api_f_maxhps_combined":[20,20,20,20,20,20],
              "api_ship_ke":[1501,1501,1501,1501,1501],"api_e_nowhps":[20,20,20,20,20],"api_e_maxhps":[20,20,20,20,20],
              "api_ship_ke_combined":[1501,1501],"api_e_nowhps_combined":[8,8],"api_e_maxhps_combined":[8,8],
              "api_hougeki1":{"api_at_eflag":[1,0],"api_at_list":[7,6],"api_at_type":[0,0],
                "api_df_list":[[6],[7]],"api_si_list":[[-1],[-1]],"api_cl_list":[[1],[1]],"api_damage":[[6],[8]]}}}
            """;

        var segment = Assert.Single(pipeline.ProcessObservedResponse(Host + "api_req_combined_battle/each_battle", body, At, null).BattleSegments);

        Assert.True(segment.EnemyCombined);
        Assert.True(segment.PlayerCombinedFleetType > 0);
        var hits = segment.Events.Where(e => e.Target is not null).ToArray();
        // Index 7 becomes escort slot 2 and index 6 escort slot 1, that is index − 6 + 1. The
        // first attack, flagged 1 in api_at_eflag, is an enemy hit of 6 on a 20-HP escort, leaving
        // 14. The second is a friendly hit of 8 on an 8-HP enemy escort, leaving 0.
        Assert.Equal(
            [(CombatantSide.Enemy, CombatantFleetRole.Escort, 2, CombatantSide.Friendly, CombatantFleetRole.Escort, 1, 14),
             (CombatantSide.Friendly, CombatantFleetRole.Escort, 1, CombatantSide.Enemy, CombatantFleetRole.Escort, 2, 0)],
            hits.Select(e => (e.Attacker!.Side, e.Attacker.FleetRole, e.Attacker.Slot, e.Target!.Side, e.Target.FleetRole, e.Target.Slot, e.HpAfter!.Value)));
        Assert.True(hits[1].Sunk);
        // Ten friendly states: four from api_f_nowhps plus six from api_f_nowhps_combined.
        Assert.Equal(10, segment.FriendlyStates.Count);
    }

    [Fact]
    public void BattleResultCarriesRankMvpDropAndGimmick()
    {
        using var pipeline = PipelineWithFleet();
        const string body = """
            svdata={"api_result":1,"api_data":{"api_win_rank":"S","api_mvp":2,"api_m1":1,
              "api_enemy_info":{"api_deck_name":"敵前衛艦隊"},"api_get_ship":{"api_ship_name":"睦月"},"api_escape_flag":0}}
            """;

        var result = pipeline.ProcessObservedResponse(Host + "api_req_sortie/battleresult", body, At, null).BattleResult;

        // GimmickCleared is true when api_m1 is 1. MvpCombinedSlot comes out as 0 because the body
        // has no combined MVP field.
        Assert.Equal(("S", "敵前衛艦隊", "睦月", 2, 0, true), (result!.Rank, result.EnemyFleetName, result.DroppedShipName, result.MvpSlot, result.MvpCombinedSlot, result.GimmickCleared));
    }
}
