/*
 * Drives one engagement through BattleLogBundleWriter and checks the single JSONL bundle it
 * leaves: a map-node response, a day battle, a flow-log session start, the battle result and a
 * flow flush that comes after the result. The pipeline parses the battle and result bodies first,
 * because the writer's append calls take the parsed segment or result along with the raw body. A
 * BattleTimelineFlowLogWriter is given the same writer, so its flow records land in that bundle.
 * Each line is parsed back and checked by RecordKind order and a few payload fields. The temp
 * directory is unique per test instance and is removed on Dispose.
 */
using System.Text.Json;
using KantaiCommsRoom.Core.Battle.Events;
using KantaiCommsRoom.Core.Browser;
using KantaiCommsRoom.Windows.Browser;
using KantaiCommsRoom.Windows.Services;
using static KantaiCommsRoom.Tests.Battle.BattleFixtures;

namespace KantaiCommsRoom.Tests.Battle;

public sealed class BattleLogBundleWriterTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so each test instance writes into a
    /// directory of its own.
    /// </summary>
    private readonly string directory = Path.Combine(Path.GetTempPath(), "kcr-bundle-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // The test never creates this directory itself, so it exists only if the writer made it.
        if (Directory.Exists(directory))
        {
            Directory.Delete(directory, true);
        }
    }

    [Fact]
    public async Task OneEngagementHoldsTheNodeTheSegmentTheFlowAndTheResultInOrder()
    {
        using var pipeline = PipelineWithFleet();
        var classifier = new ResponseClassifier();
        const string mapBody = """svdata={"api_result":1,"api_data":{"api_maparea_id":1,"api_mapinfo_no":1,"api_no":3,"api_event_id":4}}""";
        const string resultBody = """svdata={"api_result":1,"api_data":{"api_win_rank":"A","api_mvp":1}}""";
        var map = Observe("api_req_map/next", mapBody, At);
        var battle = Observe("api_req_sortie/battle", DayBattle, At.AddSeconds(5));
        var result = Observe("api_req_sortie/battleresult", resultBody, At.AddSeconds(60));
        // Both responses go through the pipeline before the writer sees them, so the segment and
        // result handed to the writer are the parsed forms of the same bodies.
        var segment = pipeline.ProcessObservedResponse(battle.SafeUrl, battle.Body, battle.ReceivedAt, null).BattleSegments[0];
        var battleResult = pipeline.ProcessObservedResponse(result.SafeUrl, result.Body, result.ReceivedAt, null).BattleResult!;

        // The two using declarations unwind in reverse order, so flowLog is disposed before
        // writer, and the file is read only after both are gone.
        await using (var writer = new BattleLogBundleWriter(directory))
        {
            await using var flowLog = new BattleTimelineFlowLogWriter(battleLogBundleWriter: writer);
            // In the expected order, this call's map-node-context comes only after
            // battle-log-start, and records[1] carries the node number from mapBody.
            writer.RememberMapNodeApiResponse(map, classifier.Classify(map.SafeUrl), null, mapBody);
            writer.AppendBattleSegmentApiResponse(battle, classifier.Classify(battle.SafeUrl), segment, null, null, DayBattle);
            flowLog.WriteSessionStart(segment);
            writer.AppendBattleResultApiResponse(result, classifier.Classify(result.SafeUrl), battleResult, null, resultBody);
            // A flow record of this battle arriving after the close still lands in its bundle.
            flowLog.WriteBoundaryFlush(segment.Timeline[0].BattleId, segment.SegmentId, "Port");
            await writer.FlushAsync();
        }

        var file = Assert.Single(Directory.GetFiles(directory, "*.jsonl"));
        var records = File.ReadAllLines(file).Select(line => JsonDocument.Parse(line).RootElement).ToArray();
        // Ten records in all. engagement-close follows the result's records, and the last
        // battle-timeline-flow is the boundary flush written after it.
        Assert.Equal(
            ["battle-log-start", "map-node-context", "api-response", "battle-segment", "api-response", "battle-timeline-flow", "battle-result", "api-response", "engagement-close", "battle-timeline-flow"],
            records.Select(record => record.GetProperty("RecordKind").GetString()));
        // CurrentNo is checked against api_no in mapBody, which is 3.
        Assert.Equal(3, records[1].GetProperty("Payload").GetProperty("ApiData").GetProperty("CurrentNo").GetInt32());
        Assert.Equal(segment.Events.Count, records[3].GetProperty("Payload").GetProperty("EventCount").GetInt32());
        Assert.Equal(segment.SegmentId, records[5].GetProperty("SegmentId").GetString());
        Assert.Equal("A", records[6].GetProperty("Payload").GetProperty("Rank").GetString());
        Assert.Equal(segment.Timeline[0].BattleId, records[9].GetProperty("BattleId").GetString());
    }

    private static ObservedWebResponseEventArgs Observe(string route, string body, DateTimeOffset at) =>
        new(Host + route, route, body, at);
}
