/*
 * Tests VoyageJournalBuilder by feeding it game responses through Feed. For each response, Feed
 * classifies the route, sanitizes any request body, and folds the harbor state into the pipeline.
 * It then passes the response and the latest harbor snapshot to the builder and returns its
 * update. The constructor loads masters, slot items and a port, so every test starts with a fleet
 * in harbor. Tests check the open voyage while sailing, the completed voyage after port or cut
 * off, and how voyages are stored and looked up in a temp SQLite database.
 */
using System.Text.Json;
using KantaiCommsRoom.Core.Browser;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.Kancolle.Parsers;
using KantaiCommsRoom.Core.Pipeline;
using KantaiCommsRoom.Core.Security.Sanitizer;
using KantaiCommsRoom.Tests.Storage;
using static KantaiCommsRoom.Tests.Core.SafeGamePipelineTests;

namespace KantaiCommsRoom.Tests.Voyages;

/// <summary>
/// A sortie fed to the journal builder as the game's responses, with the harbor state the pipeline
/// folds from the same traffic, and kept in the SQLite store.
/// </summary>
public sealed class VoyageJournalBuilderTests : IDisposable
{
    private const string GameHost = "https://game.example/kcsapi/";
    /// <summary>
    /// Every event time is an offset from this fixed start.
    /// </summary>
    private static readonly DateTimeOffset Start = new(2026, 12, 13, 12, 0, 0, TimeSpan.FromHours(9));

    /// <summary>
    /// The pipeline, builder and database are new for each test, so journal state never carries
    /// over.
    /// </summary>
    private readonly SafeGamePipeline pipeline = new();
    private readonly VoyageJournalBuilder builder = new();
    private readonly TempDatabase database = new();

    public VoyageJournalBuilderTests()
    {
        // Masters first, then slot items, then the port, matching the order the shared fixtures
        // are folded elsewhere.
        pipeline.ProcessObservedResponse(GameHost + "api_start2/getData", Masters, Start, null);
        pipeline.ProcessObservedResponse(GameHost + "api_get_member/require_info", SlotItems, Start, null);
        Feed("api_port/port", Port(), Start);
    }

    public void Dispose()
    {
        pipeline.Dispose();
        database.Dispose();
    }

    [Fact]
    public async Task SortieIsRecordedFromStartToPortAndStoredWhole()
    {
        // The request body supplies the deck and map chosen at sortie start.
        var started = Feed("api_req_map/start", MapStart, Start.AddSeconds(1), "api_deck_id=1&api_maparea_id=1&api_mapinfo_no=1&api_serial_cid=0");
        var segment = new VoyageBattleSegmentRecord("seg-1", true, null);
        // The second event is a friendly-side miss with no damage, given as a variant of the
        // first.
        VoyageBattleEventRecord[] events =
        [
            Hit("seg-1", 1, "睦月", "駆逐イ級", 12, sunk: true),
            Hit("seg-1", 2, "駆逐イ級", "長良", 0, sunk: false) with { TargetSide = "friendly", Miss = true },
        ];
        var battle = Feed("api_req_sortie/battle", BattleBody, Start.AddSeconds(20), null, segment, events);
        var result = Feed("api_req_sortie/battleresult", ResultBody, Start.AddSeconds(60));
        var port = Feed("api_port/port", Port(), Start.AddSeconds(90));

        Assert.Equal("1-1", started.ActiveVoyage!.MapText);
        Assert.Equal(new[] { "睦月", "長良" }, started.ActiveVoyage.StartingFleet.Select(ship => ship.Name));
        Assert.Equal(("通常戦闘", 5, false), (started.ActiveVoyage.Nodes[0].EventKind, started.ActiveVoyage.Nodes[0].NextRoute, started.ActiveVoyage.Nodes[0].IsBoss));
        Assert.Equal("単縦陣", battle.ActiveVoyage!.Nodes[0].FormationText);
        // Air base damage [22.1, 8] sums to 30.1 and is shown as 30.
        Assert.Equal("基地航空隊 1波 / 与ダメージ 30", battle.ActiveVoyage.Battles[0].AirBaseSummary);

        var candidate = result.DropStatistics!;
        Assert.Equal((1, 1, 2, "S", 1, 1, "雪風"), (candidate.MapAreaId, candidate.MapInfoNo, candidate.NodeNo, candidate.BattleRank, candidate.EnemyFormation, candidate.ResultShipId, candidate.ResultShipName));
        // Two enemy ids of 1501 are expected.
        Assert.Equal(new[] { 1501, 1501 }, candidate.EnemyShipIdsMain);

        Assert.Null(port.ActiveVoyage);
        var completed = port.CompletedVoyage!;
        // The port response ends the voyage, with status 帰投 at the port time and the rank and drop
        // from the battle result.
        Assert.Equal(("帰投", Start.AddSeconds(90), "S", "雪風"), (completed.Status, completed.EndedAt, completed.ResultRank, completed.DropName));
        var fought = Assert.Single(completed.Battles);
        // 120 comes from api_get_exp and 2 from api_get_exmap_rate.
        Assert.Equal(("S", "敵先遣隊", "睦月", 120, 2), (fought.ResultRank, fought.EnemyFleetName, fought.MvpShipName, fought.HeadquartersExperienceGained, fought.ExtraOperationSenka));
        Assert.Equal(2, fought.Events.Count);
        Assert.Equal("1戦 S ドロップ: 雪風", completed.Summary);
        Assert.Equal(2, completed.EndingFleet!.Count);

        // Upserting the open voyage and then its completed form under the same id leaves one row
        // equal to the completed one.
        await database.Storage.UpsertVoyageAsync(started.ActiveVoyage);
        await database.Storage.UpsertVoyageAsync(completed);
        var stored = Assert.Single(await database.Storage.GetVoyagesAsync(10));
        Assert.Equal(JsonSerializer.Serialize(completed), JsonSerializer.Serialize(stored));
    }

    [Fact]
    public async Task PreviousFormationComesFromAnotherVoyageAtTheSameNode()
    {
        // Two voyages to the same map; the first fights at node 2 and gets its formation from
        // BattleBody.
        Feed("api_req_map/start", MapStart, Start.AddSeconds(1), "api_deck_id=1");
        Feed("api_req_sortie/battle", BattleBody, Start.AddSeconds(20));
        var first = Feed("api_port/port", Port(), Start.AddSeconds(90)).CompletedVoyage!;
        var second = Feed("api_req_map/start", MapStart, Start.AddMinutes(5), "api_deck_id=1").ActiveVoyage!;
        await database.Storage.UpsertVoyageAsync(first);
        await database.Storage.UpsertVoyageAsync(second);

        Assert.Equal("単縦陣", await database.Storage.GetPreviousFormationAsync(second.VoyageId, 1, 1, 2));
        // A voyage's own record is excluded, so looking up from the first voyage finds nothing
        // before it.
        Assert.Equal(string.Empty, await database.Storage.GetPreviousFormationAsync(first.VoyageId, 1, 1, 2));
        // No voyage fought at node 3, so the lookup comes back empty.
        Assert.Equal(string.Empty, await database.Storage.GetPreviousFormationAsync(second.VoyageId, 1, 1, 3));
    }

    [Fact]
    public void NewSortieBeforePortClosesTheOpenVoyageAsCutOff()
    {
        var first = Feed("api_req_map/start", MapStart, Start.AddSeconds(1), "api_deck_id=1").ActiveVoyage!;
        // Moves on to node 3, whose item gain of 40 shows up as the fuel text.
        var next = Feed("api_req_map/next", NextBody, Start.AddSeconds(30));
        var second = Feed("api_req_map/start", MapStart, Start.AddMinutes(5), "api_deck_id=1");

        Assert.Equal(new[] { 2, 3 }, next.ActiveVoyage!.Nodes.Select(node => node.NodeNo));
        Assert.Equal("燃料 +40", next.ActiveVoyage.Nodes[1].ResourceText);
        // A new start before port closes the open voyage as 中断, without battles, and keeps its id.
        Assert.Equal((first.VoyageId, "中断", "戦闘なし"), (second.CompletedVoyage!.VoyageId, second.CompletedVoyage.Status, second.CompletedVoyage.Summary));
        Assert.NotEqual(first.VoyageId, second.ActiveVoyage!.VoyageId);
        Assert.Single(second.ActiveVoyage.Nodes);
    }

    [Fact]
    public void ResponsesOutsideASortieLeaveTheJournalAsItWas()
    {
        // A battle result or port with no open voyage changes nothing, nor does a failed start
        // with api_result 100.
        Assert.False(Feed("api_req_sortie/battleresult", ResultBody, Start).HasChanges);
        Assert.False(Feed("api_port/port", Port(), Start).HasChanges);
        Assert.False(Feed("api_req_map/start", "svdata={\"api_result\":100,\"api_result_msg\":\"error\"}", Start).HasChanges);
    }

    /// <summary>
    /// Runs one response through the same steps the app follows and returns the builder's update.
    /// </summary>
    private VoyageJournalUpdate Feed(
        string route,
        string body,
        DateTimeOffset at,
        string? requestBody = null,
        VoyageBattleSegmentRecord? segment = null,
        IReadOnlyList<VoyageBattleEventRecord>? events = null)
    {
        var classification = new ResponseClassifier().Classify(GameHost + route);
        SanitizedGameRequest? request = null;
        if (requestBody is not null)
        {
            // Prepends an api_token field to the form body before sanitizing; the return value is
            // ignored, so request stays null if sanitizing fails.
            new RequestBodySanitizer().TrySanitize(classification, "api_token=secret&" + requestBody, at, out request);
        }

        // The harbor state is folded first, as the app does before the journal update.
        pipeline.Process(pipeline.ProcessObservedResponse(GameHost + route, body, at, request).HarborUpdate ?? EmptyUpdate());
        // The snapshot passed on already includes this response's harbor changes.
        return builder.Apply(classification, body, at, request, segment, events ?? [], pipeline.LatestHarborSnapshot);
    }

    /// <summary>
    /// Used when a response has no harbor update, so Process still runs for every route.
    /// </summary>
    private static HarborUpdate EmptyUpdate() => new(HarborUpdateKind.Other, string.Empty, null, new RosterSnapshot(Start, [], []));

    /// <summary>
    /// HP goes from 12 to 12 minus damage, and the sunk flag fills the sunk text and kind fields.
    /// </summary>
    private static VoyageBattleEventRecord Hit(string segmentId, int seq, string attacker, string target, int damage, bool sunk) =>
        new(segmentId, seq, "attack", new Dictionary<string, string>(), attacker, target,
            new VoyageCombatantRecord("friendly", "main", 1), new VoyageCombatantRecord("enemy", "main", 1), null,
            "enemy", 1, damage, false, false, sunk, null, null, sunk ? "撃沈" : string.Empty, sunk ? "sunk" : string.Empty,
            sunk, false, 12, 12 - damage);

    /// <summary>
    /// A start at 1-1 that moves to node 2, a normal battle node with next route 5, which is also
    /// the boss cell.
    /// </summary>
    private const string MapStart = """
        svdata={"api_result":1,"api_result_msg":"成功","api_data":{"api_cell_data":[{"api_id":1,"api_no":1,"api_color_no":0},{"api_id":2,"api_no":2,"api_color_no":4}],
          "api_rashin_flg":1,"api_maparea_id":1,"api_mapinfo_no":1,"api_no":2,"api_color_no":4,"api_event_id":4,"api_event_kind":1,
          "api_next":5,"api_bosscell_no":5,"api_bosscomp":0}}
        """;

    /// <summary>
    /// Node 3 with no next node and one item gain.
    /// </summary>
    private const string NextBody = """
        svdata={"api_result":1,"api_result_msg":"成功","api_data":{"api_maparea_id":1,"api_mapinfo_no":1,"api_no":3,"api_color_no":2,
          "api_event_id":2,"api_event_kind":0,"api_next":0,"api_bosscell_no":5,"api_itemget":[{"api_usemst":4,"api_id":1,"api_getcount":40,"api_name":"","api_icon_id":1}]}}
        """;

    /// <summary>
    /// One enemy fleet of two ships plus one land-base air wave.
    /// </summary>
    private const string BattleBody = """
        svdata={"api_result":1,"api_result_msg":"成功","api_data":{"api_deck_id":1,"api_formation":["1","1",1],
          "api_ship_ke":[1501,1501],"api_e_nowhps":[20,20],"api_e_maxhps":[20,20],
          "api_air_base_attack":[{"api_base_id":1,"api_stage3":{"api_edam":[22.1,8]}}]}}
        """;

    /// <summary>
    /// An S-rank result with drop, experience and senka fields; the ship list starts with -1.
    /// </summary>
    private const string ResultBody = """
        svdata={"api_result":1,"api_result_msg":"成功","api_data":{"api_ship_id":[-1,1501,1501],"api_win_rank":"S","api_get_exp":120,
          "api_mvp":1,"api_member_lv":100,"api_member_exp":123456,"api_get_base_exp":60,"api_get_exmap_rate":"2",
          "api_enemy_info":{"api_level":"","api_rank":"","api_deck_name":"敵先遣隊"},
          "api_get_flag":[0,1,0],"api_get_ship":{"api_ship_id":1,"api_ship_type":"駆逐艦","api_ship_name":"雪風","api_ship_getmes":""}}}
        """;
}
