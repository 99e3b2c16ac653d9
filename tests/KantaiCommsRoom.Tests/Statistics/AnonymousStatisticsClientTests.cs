/*
 * Tests the anonymous statistics outbox and its batched upload against a loopback server that
 * accepts bodies up to 1,024 bytes. The coordinator turns workshop records and drop candidates
 * into queued events in a temp SQLite store, reading settings and the roster through delegates.
 * Tests reassign those fields to change opt-in state or owned ships. FlushPendingAsync sends the
 * queued events, and ReceivedEventIds reads the events the server accepted from the file it
 * writes. An outage file on the server side makes it fail requests.
 */
using System.Text.Json;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.Statistics;
using KantaiCommsRoom.Tests.LocalServices;
using KantaiCommsRoom.Tests.Storage;
using KantaiCommsRoom.Windows.Services;

namespace KantaiCommsRoom.Tests.Statistics;

/// <summary>
/// The statistics outbox and its batched upload, against the statistics server stand-in on loopback,
/// which takes bodies up to 1 KiB and appends the events it accepts to a file.
/// </summary>
public sealed class AnonymousStatisticsClientTests : IAsyncLifetime
{
    private readonly TempDatabase database = new();
    private LocalServicesHost server = null!;
    private AnonymousStatisticsClient client = null!;
    private AnonymousStatisticsCoordinator coordinator = null!;
    /// <summary>
    /// The opt-in time lies a day back, so events stamped now count as after the opt-in. The field
    /// is read through a lambda, so later `with` reassignments take effect at once.
    /// </summary>
    private AppSettings settings = new() { EnableAnonymousStatistics = true, AnonymousStatisticsEnabledAt = DateTimeOffset.UtcNow.AddDays(-1) };
    /// <summary>
    /// Starts with no ships owned.
    /// </summary>
    private RosterSnapshot roster = new(DateTimeOffset.UtcNow, [], []);

    public async Task InitializeAsync()
    {
        // The 1,024-byte body limit is what forces batches to be split and oversized events to be
        // dropped.
        server = await LocalServicesHost.StartAsync("--statistics-max-body-bytes", "1024");
        // The enabled check reads the field on every call; the handler forwards the client's
        // requests to the loopback server.
        client = new AnonymousStatisticsClient(database.Storage, () => settings.EnableAnonymousStatistics, new LoopbackForwardingHandler(server.BaseAddress));
        coordinator = new AnonymousStatisticsCoordinator(client, () => settings, () => roster);
    }

    public async Task DisposeAsync()
    {
        // The client is disposed before the database its outbox uses.
        client.Dispose();
        database.Dispose();
        await server.DisposeAsync();
    }

    [Fact]
    public async Task QueuedEventsAreSentAndLeaveTheOutbox()
    {
        await QueueDevelopmentsAsync(3);

        await client.FlushPendingAsync();

        // Sorted before comparing, since only the set of sent ids is checked, not the order in
        // which they were sent.
        Assert.Equal(new[] { "development:0", "development:1", "development:2" }, ReceivedEventIds().Order());
        Assert.Equal(0, await database.Storage.CountAnonymousStatisticsEventsAsync(default));
    }

    [Fact]
    public async Task ServerErrorKeepsTheBatchAndWaitsBeforeTheNextTry()
    {
        await QueueDevelopmentsAsync(2);
        // While this file exists the server fails requests.
        File.WriteAllText(server.StatisticsOutagePath, string.Empty);

        await client.FlushPendingAsync();
        File.Delete(server.StatisticsOutagePath);
        // The outage is lifted, yet an immediate second flush sends nothing, and both events stay
        // queued.
        await client.FlushPendingAsync();

        Assert.Empty(ReceivedEventIds());
        Assert.Equal(2, await database.Storage.CountAnonymousStatisticsEventsAsync(default));
    }

    [Fact]
    public async Task TooLargeBatchIsSplitAndATooLargeSingleEventIsDropped()
    {
        var at = DateTimeOffset.UtcNow;
        await QueueDevelopmentsAsync(3);
        // A 2,000-character result name alone exceeds the 1,024-byte limit. The three small events
        // still go through, the large one is dropped, and the outbox ends empty.
        await coordinator.OnWorkshopRecordAsync(Development("development:large", at.AddSeconds(-10)) with { ResultName = new string('x', 2000) });

        await client.FlushPendingAsync();

        Assert.Equal(new[] { "development:0", "development:1", "development:2" }, ReceivedEventIds().Order());
        Assert.Equal(0, await database.Storage.CountAnonymousStatisticsEventsAsync(default));
    }

    [Fact]
    public async Task EventsFromBeforeTheOptInOrWhileOptedOutAreNotSent()
    {
        var optedInAt = DateTimeOffset.UtcNow;
        // Moves the opt-in to now: an event a minute earlier and one recorded while opted out must
        // not reach the server, and only development:2 does.
        settings = settings with { AnonymousStatisticsEnabledAt = optedInAt };
        await coordinator.OnWorkshopRecordAsync(Development("development:1", optedInAt.AddMinutes(-1)));
        await coordinator.OnWorkshopRecordAsync(Development("development:2", optedInAt.AddMinutes(1)));
        settings = settings with { EnableAnonymousStatistics = false };
        await coordinator.OnWorkshopRecordAsync(Development("development:3", optedInAt.AddMinutes(2)));
        settings = settings with { EnableAnonymousStatistics = true };

        await client.FlushPendingAsync();

        Assert.Equal(new[] { "development:2" }, ReceivedEventIds());
    }

    [Fact]
    public async Task DropOwnedCountIncludesEarlierDropsUntilThePortRoster()
    {
        // One ship of that name is owned, so drop:1 expects 1 owned before it and drop:2 expects
        // 2, counting drop:1.
        roster = new RosterSnapshot(DateTimeOffset.UtcNow, [Ship("雪風")], []);
        var at = DateTimeOffset.UtcNow;
        await coordinator.OnDropCandidateAsync(Drop("drop:1", at, 5, "雪風"));
        await coordinator.OnDropCandidateAsync(Drop("drop:2", at.AddMinutes(1), 5, "雪風"));
        // With the outage in place, any send fails and the events stay in the outbox to be read
        // back below.
        File.WriteAllText(server.StatisticsOutagePath, string.Empty);
        await coordinator.OnActualPortAsync();
        // The port roster now holds three ships of that name, so drop:3 expects 3; the earlier
        // drops are not added on top of the roster again.
        roster = new RosterSnapshot(DateTimeOffset.UtcNow, [Ship("雪風"), Ship("雪風"), Ship("雪風")], []);
        await coordinator.OnDropCandidateAsync(Drop("drop:3", at.AddMinutes(5), 5, "雪風"));

        var queued = await database.Storage.TakeAnonymousStatisticsBatchAsync(10, default);

        Assert.Equal(
            new[] { 1, 2, 3 },
            queued.Select(entry => JsonDocument.Parse(entry.PayloadJson).RootElement.GetProperty("payload").GetProperty("owned_same_name_count_before").GetInt32()));
    }

    /// <summary>
    /// Returns an empty array until the server has accepted something and created its events file.
    /// </summary>
    private string[] ReceivedEventIds() =>
        File.Exists(server.StatisticsEventsPath)
            ? File.ReadAllLines(server.StatisticsEventsPath)
                .Select(line => JsonDocument.Parse(line).RootElement.GetProperty("event_id").GetString()!)
                .ToArray()
            : [];

    private async Task QueueDevelopmentsAsync(int count)
    {
        var at = DateTimeOffset.UtcNow;
        for (var index = 0; index < count; index++)
        {
            // Timestamps go back one second per event, all after the opt-in a day earlier.
            await coordinator.OnWorkshopRecordAsync(Development($"development:{index}", at.AddSeconds(-index)));
        }
    }

    private static WorkshopRecord Development(string id, DateTimeOffset at) =>
        new(id, at, "development", "api_req_kousyou/createitem", true, "12.7cm連装砲", 10, 10, 10, 10, 1, false, "睦月", 100, true, null);

    private static DropStatisticsCandidate Drop(string id, DateTimeOffset at, int shipId, string shipName) =>
        new(id, at, 100, 1, 1, 2, 0, "S", 1, [1501], [], shipId, shipName);

    private static ShipRosterEntry Ship(string name) =>
        new(1, 5, name, null, 2, "駆逐艦", 1, 0, 100, null, 49, 16, 16, 15, 15, 15, 15, 10, 20, 10, 5, 40, 20, 5, 10, 10, 1, false, 0, false, false, false, 0, string.Empty, string.Empty, string.Empty);
}
