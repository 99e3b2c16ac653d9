using System.Net;
using System.Text.Json;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.Statistics;
using KantaiCommsRoom.Tests.Storage;
using KantaiCommsRoom.Windows.Services;

namespace KantaiCommsRoom.Tests.Statistics;

/// <summary>
/// The statistics outbox and its batched upload, against a handler that answers as each test sets.
/// </summary>
public sealed class AnonymousStatisticsClientTests : IDisposable
{
    private readonly TempDatabase database = new();
    private readonly RecordingHandler handler = new();
    private readonly AnonymousStatisticsClient client;
    private readonly AnonymousStatisticsCoordinator coordinator;
    private AppSettings settings = new() { EnableAnonymousStatistics = true, AnonymousStatisticsEnabledAt = DateTimeOffset.UtcNow.AddDays(-1) };
    private RosterSnapshot roster = new(DateTimeOffset.UtcNow, [], []);

    public AnonymousStatisticsClientTests()
    {
        client = new AnonymousStatisticsClient(database.Storage, () => settings.EnableAnonymousStatistics, handler);
        coordinator = new AnonymousStatisticsCoordinator(client, () => settings, () => roster);
    }

    public void Dispose()
    {
        client.Dispose();
        database.Dispose();
    }

    [Fact]
    public async Task QueuedEventsAreSentInOneBatchAndLeaveTheOutbox()
    {
        await QueueDevelopmentsAsync(3);

        await client.FlushPendingAsync();

        var batch = Assert.Single(handler.Batches);
        Assert.Equal(1, batch.RootElement.GetProperty("schema_version").GetInt32());
        Assert.Equal(
            new[] { "development", "development", "development" },
            batch.RootElement.GetProperty("events").EnumerateArray().Select(item => item.GetProperty("kind").GetString()));
        Assert.Equal(0, await database.Storage.CountAnonymousStatisticsEventsAsync(default));
    }

    [Fact]
    public async Task ServerErrorKeepsTheBatchAndWaitsBeforeTheNextTry()
    {
        await QueueDevelopmentsAsync(2);
        handler.Statuses.Enqueue(HttpStatusCode.ServiceUnavailable);

        await client.FlushPendingAsync();
        await client.FlushPendingAsync();

        Assert.Single(handler.Batches);
        Assert.Equal(2, await database.Storage.CountAnonymousStatisticsEventsAsync(default));
    }

    [Fact]
    public async Task TooLargeBatchIsSplitInHalvesAndATooLargeSingleEventIsDropped()
    {
        await QueueDevelopmentsAsync(4);
        handler.Statuses.Enqueue(HttpStatusCode.RequestEntityTooLarge);
        handler.Statuses.Enqueue(HttpStatusCode.RequestEntityTooLarge);
        handler.Statuses.Enqueue(HttpStatusCode.RequestEntityTooLarge);

        await client.FlushPendingAsync();

        // 4 → 2 (413) → 1 (413, dropped) + 1 (sent), then the other 2 sent together.
        Assert.Equal(new[] { 4, 2, 1, 1, 2 }, handler.Batches.Select(batch => batch.RootElement.GetProperty("events").GetArrayLength()));
        Assert.Equal(0, await database.Storage.CountAnonymousStatisticsEventsAsync(default));
    }

    [Fact]
    public async Task EventsFromBeforeTheOptInOrWhileOptedOutAreNotQueued()
    {
        var optedInAt = DateTimeOffset.UtcNow;
        settings = settings with { AnonymousStatisticsEnabledAt = optedInAt };
        await coordinator.OnWorkshopRecordAsync(Development("development:1", optedInAt.AddMinutes(-1)));
        await coordinator.OnWorkshopRecordAsync(Development("development:2", optedInAt.AddMinutes(1)));
        settings = settings with { EnableAnonymousStatistics = false };
        await coordinator.OnWorkshopRecordAsync(Development("development:3", optedInAt.AddMinutes(2)));

        var queued = await database.Storage.TakeAnonymousStatisticsBatchAsync(10, default);

        Assert.Equal(new[] { "development:2" }, queued.Select(entry => entry.EventId));
    }

    [Fact]
    public async Task DropOwnedCountIncludesEarlierDropsUntilThePortRoster()
    {
        roster = new RosterSnapshot(DateTimeOffset.UtcNow, [Ship("雪風")], []);
        var at = DateTimeOffset.UtcNow;
        await coordinator.OnDropCandidateAsync(Drop("drop:1", at, 5, "雪風"));
        await coordinator.OnDropCandidateAsync(Drop("drop:2", at.AddMinutes(1), 5, "雪風"));
        handler.Statuses.Enqueue(HttpStatusCode.InternalServerError);
        await coordinator.OnActualPortAsync();
        roster = new RosterSnapshot(DateTimeOffset.UtcNow, [Ship("雪風"), Ship("雪風"), Ship("雪風")], []);
        await coordinator.OnDropCandidateAsync(Drop("drop:3", at.AddMinutes(5), 5, "雪風"));

        var queued = await database.Storage.TakeAnonymousStatisticsBatchAsync(10, default);

        Assert.Equal(
            new[] { 1, 2, 3 },
            queued.Select(entry => JsonDocument.Parse(entry.PayloadJson).RootElement.GetProperty("payload").GetProperty("owned_same_name_count_before").GetInt32()));
    }

    private async Task QueueDevelopmentsAsync(int count)
    {
        var at = DateTimeOffset.UtcNow;
        for (var index = 0; index < count; index++)
        {
            await coordinator.OnWorkshopRecordAsync(Development($"development:{index}", at.AddSeconds(-index)));
        }
    }

    private static WorkshopRecord Development(string id, DateTimeOffset at) =>
        new(id, at, "development", "api_req_kousyou/createitem", true, "12.7cm連装砲", 10, 10, 10, 10, 1, false, "睦月", 100, true, null);

    private static DropStatisticsCandidate Drop(string id, DateTimeOffset at, int shipId, string shipName) =>
        new(id, at, 100, 1, 1, 2, 0, "S", 1, [1501], [], shipId, shipName);

    private static ShipRosterEntry Ship(string name) =>
        new(1, 5, name, null, 2, "駆逐艦", 1, 0, 100, null, 49, 16, 16, 15, 15, 15, 15, 10, 20, 10, 5, 40, 20, 5, 10, 10, 1, false, 0, false, false, false, 0, string.Empty, string.Empty, string.Empty);

    /// <summary>
    /// Answers each send with the next queued status, 200 when none is left, and keeps the bodies.
    /// </summary>
    private sealed class RecordingHandler : HttpMessageHandler
    {
        public Queue<HttpStatusCode> Statuses { get; } = new();

        public List<JsonDocument> Batches { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Batches.Add(JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancellationToken)));
            return new HttpResponseMessage(Statuses.TryDequeue(out var status) ? status : HttpStatusCode.OK);
        }
    }
}
