/*
 * Keeps anonymous statistics events in a local SQLite-backed outbox and uploads them in JSON
 * batches of up to 40. AnonymousStatisticsCoordinator turns app activity into events, drops those
 * from before the opt-in time, and hands the rest to AnonymousStatisticsClient.EnqueueAsync. A
 * flush prunes entries older than six days, then repeatedly takes a batch and posts it. A batch is
 * deleted from the outbox when the server accepts it or rejects it permanently. Other failures
 * leave the batch stored and set a backoff time, and later flush calls return early until that
 * time has passed.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using KantaiCommsRoom.Core.Statistics;
using KantaiCommsRoom.Core.Storage;

namespace KantaiCommsRoom.Windows.Services;

public sealed class AnonymousStatisticsClient : IDisposable
{
    private static readonly Uri Endpoint = new("https://statistics.example/api/statistics/v1/events");
    public const string UserAgent = "KantaiCommsRoom-Statistics/1";
    public const int MaxBatchSize = 40;
    private static readonly TimeSpan SendableWindow = TimeSpan.FromDays(6);
    private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromHours(6);
    private readonly SqliteStorage storage;
    private readonly Func<bool> isEnabled;
    private readonly HttpClient httpClient;
    /// <summary>
    /// At most one send pass runs at a time. TrySendPendingAsync waits zero milliseconds here, so a
    /// second caller returns at once instead of queuing behind the first.
    /// </summary>
    private readonly SemaphoreSlim sendGate = new(1, 1);
    private readonly CancellationTokenSource shutdown = new();
    /// <summary>
    /// Backoff state is written only while sendGate is held; consecutiveFailures drives the
    /// exponential delay and nextAttemptAt gates later passes.
    /// </summary>
    private int consecutiveFailures;
    private DateTimeOffset nextAttemptAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Holds the delay taken from a 408 or 429 Retry-After header until the send loop uses it once.
    /// </summary>
    private TimeSpan? serverRetryAfter;

    public AnonymousStatisticsClient(SqliteStorage storage, Func<bool> isEnabled, HttpMessageHandler? handlerForTests = null)
    {
        this.storage = storage;
        this.isEnabled = isEnabled;
        // Redirects and cookies are turned off, so each post goes only to Endpoint and carries no
        // stored cookie state.
        HttpMessageHandler handler = handlerForTests ?? new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false };
        httpClient = new HttpClient(handler) { Timeout = SendTimeout };
        httpClient.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", UserAgent);
    }

    /// <summary>
    /// The task is discarded; FlushPendingAsync catches its own exceptions, and Dispose cancels
    /// this token.
    /// </summary>
    public void Start() => _ = FlushPendingAsync(shutdown.Token);

    public async Task EnqueueAsync(StatisticsEvent statisticsEvent, CancellationToken cancellationToken = default)
    {
        if (!isEnabled()) return;
        await storage.AppendAnonymousStatisticsEventAsync(statisticsEvent.EventId, statisticsEvent.OccurredAt, StatisticsJson.SerializeEvent(statisticsEvent), DateTimeOffset.UtcNow, cancellationToken);
    }

    public Task PurgeAsync(CancellationToken cancellationToken = default) => storage.ClearAnonymousStatisticsEventsAsync(cancellationToken);

    public async Task FlushPendingAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            if (!isEnabled() || await storage.CountAnonymousStatisticsEventsAsync(cancellationToken) == 0) return;
            await TrySendPendingAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            Serilog.Log.Warning(exception, "anonymous-statistics flush failed");
        }
    }

    public async Task TrySendPendingAsync(CancellationToken cancellationToken)
    {
        // While a backoff is pending, every call returns without touching storage.
        if (!isEnabled() || DateTimeOffset.UtcNow < nextAttemptAt) return;
        if (!await sendGate.WaitAsync(0, cancellationToken)) return;
        try
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // The cutoff is in Unix seconds, six days before now, and is passed to the outbox
            // prune before any batch is taken.
            await storage.PruneAnonymousStatisticsEventsAsync((now - SendableWindow).ToUnixTimeSeconds(), cancellationToken);
            while (!cancellationToken.IsCancellationRequested && isEnabled())
            {
                IReadOnlyList<AnonymousStatisticsOutboxEntry> batch = await storage.TakeAnonymousStatisticsBatchAsync(MaxBatchSize, cancellationToken);
                // An empty outbox counts as success and clears the failure streak.
                if (batch.Count == 0) { consecutiveFailures = 0; return; }
                SendOutcome outcome = await SendBatchAsync(batch, cancellationToken);
                if (outcome == SendOutcome.Retry)
                {
                    consecutiveFailures++;
                    // The delay is 2^failures minutes, capped at 360 minutes: 1 failure gives 2
                    // min, 3 gives 8, 8 gives 256, and from the 9th (512) on it stays at 6 hours.
                    TimeSpan computedBackoff = TimeSpan.FromMinutes(Math.Min(Math.Pow(2, consecutiveFailures), MaxBackoff.TotalMinutes));
                    // A server Retry-After wins over the computed delay; it is cleared so it
                    // applies to this backoff only.
                    nextAttemptAt = DateTimeOffset.UtcNow + (serverRetryAfter ?? computedBackoff);
                    serverRetryAfter = null;
                    return;
                }
                consecutiveFailures = 0;
                // A batch shorter than 40 means the outbox was drained, so the loop stops; a
                // Discarded outcome also ends this pass.
                if (outcome == SendOutcome.Discarded || batch.Count < MaxBatchSize) return;
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            sendGate.Release();
        }
    }

    private async Task<SendOutcome> SendBatchAsync(IReadOnlyList<AnonymousStatisticsOutboxEntry> batch, CancellationToken cancellationToken)
    {
        HttpResponseMessage response;
        try
        {
            using HttpRequestMessage request = new(HttpMethod.Post, Endpoint)
            {
                Content = new StringContent(StatisticsJson.BuildEnvelopeJson(1, batch.Select(entry => entry.PayloadJson).ToArray()), Encoding.UTF8, "application/json")
            };
            response = await httpClient.SendAsync(request, cancellationToken);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            Serilog.Log.Information("anonymous-statistics send failed status=network count={Count}", batch.Count);
            return SendOutcome.Retry;
        }
        using (response)
        {
            int status = (int)response.StatusCode;
            if (response.IsSuccessStatusCode)
            {
                await DeleteBatchAsync(batch, cancellationToken);
                Serilog.Log.Information("anonymous-statistics send completed count={Count}", batch.Count);
                return SendOutcome.Sent;
            }
            switch (status)
            {
                // A single event that is still too large can never be sent, so it is deleted
                // instead of retried forever.
                case 413 when batch.Count <= 1:
                    await DeleteBatchAsync(batch, cancellationToken);
                    Serilog.Log.Information("anonymous-statistics oversized event discarded count={Count}", batch.Count);
                    return SendOutcome.Discarded;
                // The batch is split in half and each half is sent on its own, recursively: 40
                // becomes 20 and 20, then 10 and 10, and so on. If the first half asks for a
                // retry, the second half is not sent; otherwise the second half's outcome is
                // returned.
                case 413:
                    int half = batch.Count / 2;
                    if (await SendBatchAsync(batch.Take(half).ToArray(), cancellationToken) == SendOutcome.Retry) return SendOutcome.Retry;
                    return await SendBatchAsync(batch.Skip(half).ToArray(), cancellationToken);
                // These statuses are treated as permanent rejections, so the batch is deleted
                // rather than kept.
                case 400: case 403: case 415: case 422:
                    await DeleteBatchAsync(batch, cancellationToken);
                    Serilog.Log.Information("anonymous-statistics batch discarded status={Status} count={Count}", status, batch.Count);
                    return SendOutcome.Discarded;
                case 408: case 429:
                    // Prefers a delta Retry-After and otherwise subtracts now from a date form.
                    // With no header the value is null and the exponential backoff applies.
                    serverRetryAfter = response.Headers.RetryAfter?.Delta ?? response.Headers.RetryAfter?.Date - DateTimeOffset.UtcNow;
                    Serilog.Log.Information("anonymous-statistics send failed status={Status} count={Count}", status, batch.Count);
                    return SendOutcome.Retry;
                default:
                    Serilog.Log.Information("anonymous-statistics send failed status={Status} count={Count}", status, batch.Count);
                    return SendOutcome.Retry;
            }
        }
    }

    /// <summary>
    /// Removes entries by their event IDs, so only the events in this batch leave the outbox.
    /// </summary>
    private Task DeleteBatchAsync(IReadOnlyList<AnonymousStatisticsOutboxEntry> batch, CancellationToken cancellationToken) =>
        storage.DeleteAnonymousStatisticsEventsAsync(batch.Select(entry => entry.EventId).ToArray(), cancellationToken);

    /// <summary>
    /// Cancelling first stops the background flush started by Start before the HTTP client it uses
    /// is disposed.
    /// </summary>
    public void Dispose()
    {
        shutdown.Cancel();
        shutdown.Dispose();
        httpClient.Dispose();
    }

    private enum SendOutcome { Sent, Discarded, Retry }
}

public sealed class AnonymousStatisticsCoordinator
{
    private readonly AnonymousStatisticsClient client;
    private readonly Func<AppSettings> settingsAccessor;
    private readonly Func<KantaiCommsRoom.Core.Kancolle.Models.RosterSnapshot?> rosterAccessor;
    private readonly StatisticsEventFactory factory = new();

    public AnonymousStatisticsCoordinator(AnonymousStatisticsClient client, Func<AppSettings> settingsAccessor, Func<KantaiCommsRoom.Core.Kancolle.Models.RosterSnapshot?> rosterAccessor)
    {
        this.client = client; this.settingsAccessor = settingsAccessor; this.rosterAccessor = rosterAccessor;
    }

    private bool Enabled => settingsAccessor().EnableAnonymousStatistics;

    public async Task OnWorkshopRecordAsync(KantaiCommsRoom.Core.Kancolle.Models.WorkshopRecord record)
    {
        // Only workshop records of type "development" produce events.
        if (!Enabled || record.Type != "development") return;
        await EnqueueAsync(StatisticsEventFactory.TryCreateDevelopment(record));
    }

    public async Task OnConstructionCandidateAsync(ConstructionStatisticsCandidate candidate)
    {
        if (!Enabled || candidate is null) return;
        await EnqueueAsync(StatisticsEventFactory.TryCreateConstruction(candidate));
    }

    public async Task OnDropCandidateAsync(DropStatisticsCandidate candidate)
    {
        if (!Enabled || candidate is null) return;
        // owned stays null when the drop produced no ship. When there is a ship, it counts roster
        // ships whose names match exactly under ordinal comparison. With no roster snapshot, the
        // event is skipped entirely rather than sent without a count.
        int? owned = null;
        if (candidate.ResultShipId is not null)
        {
            KantaiCommsRoom.Core.Kancolle.Models.RosterSnapshot? roster = rosterAccessor();
            if (roster is null) return;
            owned = roster.Ships.Count(ship => string.Equals(ship.Name, candidate.ResultShipName, StringComparison.Ordinal));
        }
        await EnqueueAsync(factory.TryCreateDrop(candidate, owned));
    }

    public async Task OnActualPortAsync()
    {
        // The factory is notified of the roster refresh before queued events are flushed.
        factory.OnPortRosterRefreshed();
        await client.FlushPendingAsync();
    }

    public async Task ApplySettingsAsync()
    {
        // Turning statistics off deletes everything still queued; turning them on tries to send
        // what is there.
        if (!Enabled) await client.PurgeAsync();
        else await client.FlushPendingAsync();
    }

    private async Task EnqueueAsync(StatisticsEvent? statisticsEvent)
    {
        if (statisticsEvent is null) return;
        // OccurredAt is compared in Unix seconds; events that happened before the user enabled
        // statistics are dropped.
        if (settingsAccessor().AnonymousStatisticsEnabledAt is { } enabledAt && statisticsEvent.OccurredAt < enabledAt.ToUnixTimeSeconds()) return;
        await client.EnqueueAsync(statisticsEvent);
    }
}
