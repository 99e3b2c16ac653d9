using KantaiCommsRoom.Core.Narration.Clients;
using KantaiCommsRoom.Windows.Services;

namespace KantaiCommsRoom.Tests.Services;

public sealed class LlmGenerationGatewayTests
{
    [Fact]
    public async Task RunsOneGenerationAtATimeAndDispatchesHighPriorityFirst()
    {
        var client = new HeldClient();
        // Every generation goes through this one client, so Started shows the dispatch order.
        var gateway = new LlmGenerationGateway(() => client);

        var first = gateway.CompleteAsync(new LlmGatewayRequest("test", "first"));
        // The first request must hold the single turn before the others queue; otherwise normal
        // and high would race for it.
        await client.WaitForStartAsync("first");
        var normal = gateway.CompleteAsync(new LlmGatewayRequest("test", "normal"));
        var high = gateway.CompleteAsync(new LlmGatewayRequest("test", "high") { Priority = LlmGatewayPriority.High });
        // Gives the gateway time to wrongly start a second generation; only first may have
        // started.
        await Task.Delay(50);
        Assert.Equal(new[] { "first" }, client.Started);

        client.Release("first");
        // High was queued after normal but must be dispatched next.
        await client.WaitForStartAsync("high");
        Assert.Equal(new[] { "first", "high" }, client.Started);
        client.Release("high");
        await client.WaitForStartAsync("normal");
        client.Release("normal");

        Assert.Equal("reply:first", (await first).Value);
        Assert.Equal("reply:high", (await high).Value);
        Assert.Equal("reply:normal", (await normal).Value);
        Assert.Equal(new[] { "first", "high", "normal" }, client.Started);
    }

    [Fact]
    public async Task RefusesADuplicateKeyWhileTheFirstIsPending()
    {
        var client = new HeldClient();
        var gateway = new LlmGenerationGateway(() => client);

        var first = gateway.CompleteAsync(new LlmGatewayRequest("test", "first") { DuplicateKey = "battle-report:1" });
        await client.WaitForStartAsync("first");
        // Awaited while first is still held, so the duplicate is answered at once without waiting
        // for the turn.
        var duplicate = await gateway.CompleteAsync(new LlmGatewayRequest("test", "again") { DuplicateKey = "battle-report:1" });
        client.Release("first");
        await first;
        // Once first has completed, the same key is accepted again.
        var afterwards = gateway.CompleteAsync(new LlmGatewayRequest("test", "later") { DuplicateKey = "battle-report:1" });
        await client.WaitForStartAsync("later");
        client.Release("later");

        Assert.Equal(LlmGatewayStatus.Duplicate, duplicate.Status);
        Assert.Equal(LlmGatewayStatus.Completed, (await afterwards).Status);
    }

    [Fact]
    public async Task RefusesARequestWhenItsQueueCapIsReached()
    {
        var client = new HeldClient();
        var gateway = new LlmGenerationGateway(() => client);

        var running = gateway.CompleteAsync(new LlmGatewayRequest("test", "running"));
        await client.WaitForStartAsync("running");
        var queued = gateway.CompleteAsync(new LlmGatewayRequest("test", "queued"));
        // One running and one queued already make 2, so this third request with a cap of 2 is
        // refused; the cap belongs to the request.
        var refused = await gateway.CompleteAsync(new LlmGatewayRequest("test", "refused") { MaxQueuedOrRunning = 2 });
        client.Release("running");
        await client.WaitForStartAsync("queued");
        client.Release("queued");

        Assert.Equal(LlmGatewayStatus.QueueFull, refused.Status);
        Assert.True((await running).Succeeded);
        Assert.True((await queued).Succeeded);
    }

    [Fact]
    public async Task TimesOutBeforeDispatchWithoutHoldingTheTurn()
    {
        var client = new HeldClient();
        var gateway = new LlmGenerationGateway(() => client);

        var running = gateway.CompleteAsync(new LlmGatewayRequest("test", "running"));
        await client.WaitForStartAsync("running");
        // The 50 ms timeout expires while running holds the turn; the waiting prompt must never
        // reach the client.
        var waited = await gateway.CompleteAsync(new LlmGatewayRequest("test", "waiting") { RequestTimeout = TimeSpan.FromMilliseconds(50) });
        client.Release("running");
        await running;
        // Proves the timed-out request left no stale claim on the turn.
        var next = gateway.CompleteAsync(new LlmGatewayRequest("test", "next"));
        await client.WaitForStartAsync("next");
        client.Release("next");

        Assert.Equal(LlmGatewayStatus.TimedOutBeforeDispatch, waited.Status);
        Assert.DoesNotContain("waiting", client.Started);
        Assert.Equal("reply:next", (await next).Value);
    }

    /// <summary>
    /// Each prompt's completion waits until the test releases it.
    /// </summary>
    private sealed class HeldClient : ILlmClient
    {
        /// <summary>
        /// Guards Started and both signal maps, which the gateway thread and the test touch at the
        /// same time.
        /// </summary>
        private readonly object gate = new();
        private readonly Dictionary<string, TaskCompletionSource> started = [];
        private readonly Dictionary<string, TaskCompletionSource> released = [];

        public List<string> Started { get; } = [];

        public async Task<string> CompleteAsync(
            string prompt,
            CancellationToken cancellationToken = default,
            string? systemPrompt = null,
            double? temperature = null,
            int? maxTokens = null)
        {
            // Recording and signalling under one lock means that once a start is seen, Started
            // already holds that prompt.
            lock (gate)
            {
                Started.Add(prompt);
                Signal(started, prompt).TrySetResult();
            }

            // Honours cancellation, so a cancelled generation does not wait for a release forever.
            await Signal(released, prompt).Task.WaitAsync(cancellationToken);
            return "reply:" + prompt;
        }

        /// <summary>
        /// The 10 second cap turns a wrong dispatch order into a failure instead of a hang.
        /// </summary>
        public Task WaitForStartAsync(string prompt) => Signal(started, prompt).Task.WaitAsync(TimeSpan.FromSeconds(10));

        public void Release(string prompt) => Signal(released, prompt).TrySetResult();

        /// <summary>
        /// Creates the signal on first use, so a wait or a release may come before the generation
        /// starts.
        /// </summary>
        private TaskCompletionSource Signal(Dictionary<string, TaskCompletionSource> signals, string prompt)
        {
            lock (gate)
            {
                if (!signals.TryGetValue(prompt, out var signal))
                {
                    // Continuations run asynchronously, so awaiting test code never resumes inside
                    // the lock on the completing thread.
                    signal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    signals[prompt] = signal;
                }

                return signal;
            }
        }
    }
}
