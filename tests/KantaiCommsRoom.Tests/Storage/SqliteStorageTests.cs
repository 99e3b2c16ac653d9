/*
 * Round-trips data through SqliteStorage in a temp database. A harbor snapshot is built by feeding
 * the fixture responses shared from SafeGamePipelineTests through the pipeline. Resource history
 * is checked for order and time filtering, and senka observations for keeping the latest value per
 * cutoff.
 */
using System.Text.Json;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.Pipeline;
using static KantaiCommsRoom.Tests.Core.SafeGamePipelineTests;

namespace KantaiCommsRoom.Tests.Storage;

public sealed class SqliteStorageTests : IDisposable
{
    private readonly TempDatabase database = new();

    public void Dispose() => database.Dispose();

    [Fact]
    public async Task HarborSnapshotComesBackWithTheSameContent()
    {
        using var pipeline = new SafeGamePipeline();
        const string host = "https://game.example/kcsapi/";
        // Masters and slot items are folded before the port response, which is then turned into a
        // snapshot by Process.
        pipeline.ProcessObservedResponse(host + "api_start2/getData", Masters, At, null);
        pipeline.ProcessObservedResponse(host + "api_get_member/require_info", SlotItems, At, null);
        var snapshot = pipeline.Process(pipeline.ProcessObservedResponse(host + "api_port/port", Port(), At, null).HarborUpdate!)!;

        // An empty database has no snapshot.
        Assert.Null(await database.Storage.LoadLatestHarborSnapshotAsync());
        // An hour-older copy is saved first, so the load must return the newer one.
        await database.Storage.SaveHarborSnapshotAsync(snapshot with { ObservedAt = At.AddHours(-1) });
        await database.Storage.SaveHarborSnapshotAsync(snapshot);

        var loaded = await database.Storage.GetLatestHarborSnapshotAsync();
        // Comparing the serialized JSON checks every field of the snapshot at once.
        Assert.Equal(JsonSerializer.Serialize(snapshot), JsonSerializer.Serialize(loaded));
        // The stored time keeps its original +9 hour offset.
        Assert.Equal(At.Offset, loaded!.ObservedAt.Offset);
    }

    [Fact]
    public async Task ResourceHistoryIsOldestFirstFromTheGivenTime()
    {
        var now = new DateTimeOffset(2026, 12, 13, 12, 0, 0, TimeSpan.FromHours(9));
        // Inserted out of time order, so the assertions check that results are sorted oldest
        // first.
        await database.Storage.AppendResourceSnapshotAsync(Resources(now, 300));
        await database.Storage.AppendResourceSnapshotAsync(Resources(now.AddHours(-30), 100));
        await database.Storage.AppendResourceSnapshotAsync(Resources(now.AddHours(-2), 200));

        var all = await database.Storage.GetResourceHistoryAsync(null);
        // From 24 hours back, the 30-hour-old entry with fuel 100 is left out, which leaves 200
        // and 300.
        var day = await database.Storage.GetResourceHistoryAsync(now.AddHours(-24));

        Assert.Equal(new[] { 100, 200, 300 }, all.Select(snapshot => snapshot.Fuel));
        Assert.Equal(new[] { 200, 300 }, day.Select(snapshot => snapshot.Fuel));
        Assert.Equal(Resources(now, 300), day[^1]);
    }

    [Fact]
    public async Task SenkaObservationsKeepTheLatestValueOfEachRankingCutoff()
    {
        var day = new DateTimeOffset(2026, 12, 13, 0, 0, 0, TimeSpan.FromHours(9));
        // Two days before the query start, so this one is outside the result.
        await database.Storage.UpsertSenkaObservationAsync(new SenkaObservation(day.AddDays(-2).AddHours(10), 900));
        await database.Storage.UpsertSenkaObservationAsync(new SenkaObservation(day.AddHours(10), 1200));
        // 04:00 and 10:00 fall in one cutoff; the 10:00 value 1,200 stays although the 04:00 one
        // was upserted after it.
        await database.Storage.UpsertSenkaObservationAsync(new SenkaObservation(day.AddHours(4), 1100));
        await database.Storage.UpsertSenkaObservationAsync(new SenkaObservation(day.AddHours(16), 1500));

        var loaded = await database.Storage.GetSenkaObservationsAsync(day);

        Assert.Equal(
            new[] { new SenkaObservation(day.AddHours(10), 1200), new SenkaObservation(day.AddHours(16), 1500) },
            loaded);
    }

    /// <summary>
    /// All other fields derive from fuel, so a record equality check catches any swapped column.
    /// </summary>
    private static ResourceSnapshot Resources(DateTimeOffset at, int fuel) => new(at, fuel, fuel + 1, fuel + 2, fuel + 3, 4, 5, 6, 7);
}
