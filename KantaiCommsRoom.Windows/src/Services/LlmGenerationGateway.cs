/*
 * Admits LLM generation requests in two stages. A reservation caps how many calls may be queued or
 * running and rejects duplicate keys. A single dispatch turn then lets only one generation run at
 * a time: high-priority waiters go before normal ones, and each priority is served in FIFO order.
 * ExecuteAsync reserves, waits for the turn under an optional timeout, fetches the current client,
 * and runs the call; its finally block releases the turn and then the reservation. stateGate
 * guards the count and keys, and dispatchGate guards the active flag and both waiter queues.
 */
using KantaiCommsRoom.Core.Narration.Clients;

namespace KantaiCommsRoom.Windows.Services;

internal sealed class LlmGenerationGateway
{
    /// <summary>
    /// Used as the cap whenever a request passes a limit of zero or less.
    /// </summary>
    public const int DefaultMaxQueuedOrRunning = 4;

    /// <summary>
    /// Resolved only after the turn is granted, so the client current at dispatch time is the one
    /// used.
    /// </summary>
    private readonly Func<ILlmClient?> currentClient;
    private readonly object stateGate = new();
    private readonly object dispatchGate = new();
    private readonly HashSet<string> reservedKeys = new(StringComparer.Ordinal);
    private readonly LinkedList<LlmGatewayWaiter> highPriorityWaiters = [];
    private readonly LinkedList<LlmGatewayWaiter> normalPriorityWaiters = [];
    /// <summary>
    /// Stays true while the turn passes directly from one waiter to the next; it is cleared only
    /// when a release finds no live waiter.
    /// </summary>
    private bool generationActive;
    /// <summary>
    /// Counts every reserved request, whether it is waiting for the turn or already generating.
    /// </summary>
    private int queuedOrRunning;

    public LlmGenerationGateway(Func<ILlmClient?> currentClient)
    {
        this.currentClient = currentClient;
    }

    public Task<LlmGatewayResult<string>> CompleteAsync(
        LlmGatewayRequest request,
        CancellationToken cancellationToken = default)
    {
        return ExecuteAsync(
            request.OperationName,
            request.DuplicateKey,
            request.QueuePolicy,
            request.MaxQueuedOrRunning,
            request.Priority,
            request.RequestTimeout,
            cancellationToken,
            (client, token) => client.CompleteAsync(
                request.Prompt,
                token,
                request.SystemPrompt,
                request.Temperature,
                request.MaxTokens));
    }

    public Task<LlmGatewayResult<LlmCompletionResult>> CompleteWithMetricsAsync(
        LlmGatewayRequest request,
        CancellationToken cancellationToken = default)
    {
        return ExecuteAsync(
            request.OperationName,
            request.DuplicateKey,
            request.QueuePolicy,
            request.MaxQueuedOrRunning,
            request.Priority,
            request.RequestTimeout,
            cancellationToken,
            async (client, token) =>
            {
                // Only this client type reports metrics; any other client's text is wrapped with
                // the three metric fields set to null.
                if (client is LocalOpenAiChatClient local)
                    return await local.CompleteWithMetricsAsync(
                        request.Prompt,
                        token,
                        request.SystemPrompt,
                        request.Temperature,
                        request.MaxTokens).ConfigureAwait(false);

                var text = await client.CompleteAsync(
                    request.Prompt,
                    token,
                    request.SystemPrompt,
                    request.Temperature,
                    request.MaxTokens).ConfigureAwait(false);
                return new LlmCompletionResult(text, null, null, null);
            });
    }

    private async Task<LlmGatewayResult<T>> ExecuteAsync<T>(
        string operationName,
        string? duplicateKey,
        LlmGatewayQueuePolicy queuePolicy,
        int maxQueuedOrRunning,
        LlmGatewayPriority priority,
        TimeSpan? requestTimeout,
        CancellationToken cancellationToken,
        Func<ILlmClient, CancellationToken, Task<T>> executeAsync)
    {
        // A rejected request returns before the try block, so the finally block never releases a
        // reservation that was not taken.
        var status = TryReserve(duplicateKey, queuePolicy, maxQueuedOrRunning);
        if (status != LlmGatewayStatus.Completed)
        {
            LogSuppressed(operationName, duplicateKey, status);
            return new LlmGatewayResult<T>(status, default);
        }

        var acquiredGate = false;
        CancellationTokenSource? timeoutSource = null;
        try
        {
            var requestToken = cancellationToken;
            // The linked timeout token is also passed to executeAsync, so the deadline covers both
            // the wait and the generation itself.
            if (requestTimeout is { } timeout)
            {
                timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeoutSource.CancelAfter(timeout);
                requestToken = timeoutSource.Token;
            }

            await WaitForGenerationTurnAsync(priority, requestToken).ConfigureAwait(false);
            acquiredGate = true;

            var client = currentClient();
            if (client is null)
                return new LlmGatewayResult<T>(LlmGatewayStatus.NoClient, default);

            var value = await executeAsync(client, requestToken).ConfigureAwait(false);
            return new LlmGatewayResult<T>(LlmGatewayStatus.Completed, value);
        }
        catch (OperationCanceledException) when (!acquiredGate && !cancellationToken.IsCancellationRequested)
        {
            // Reached only when cancellation hits during the wait and the caller's own token is
            // not canceled, meaning the timeout fired. Caller cancellation and cancellation after
            // dispatch propagate as exceptions.
            return new LlmGatewayResult<T>(LlmGatewayStatus.TimedOutBeforeDispatch, default);
        }
        finally
        {
            // The NoClient return and exceptions from executeAsync also pass through here, so a
            // held turn is always handed on.
            if (acquiredGate)
                ReleaseGenerationTurn();
            timeoutSource?.Dispose();
            // Runs after the turn is released, so a slot frees only once this request has left the
            // dispatch queue.
            ReleaseReservation(duplicateKey);
        }
    }

    private LlmGatewayStatus TryReserve(
        string? duplicateKey,
        LlmGatewayQueuePolicy queuePolicy,
        int maxQueuedOrRunning)
    {
        lock (stateGate)
        {
            // Null or whitespace keys are never recorded, so such requests are never treated as
            // duplicates.
            if (!string.IsNullOrWhiteSpace(duplicateKey) && reservedKeys.Contains(duplicateKey))
                return LlmGatewayStatus.Duplicate;

            // Any reservation counts as busy, even one that is only waiting for the turn.
            if (queuePolicy == LlmGatewayQueuePolicy.DropIfBusy && queuedOrRunning > 0)
                return LlmGatewayStatus.Busy;

            // For example, a limit of 0 becomes 4; with four requests already reserved, the fifth
            // gets QueueFull.
            var limit = maxQueuedOrRunning <= 0 ? DefaultMaxQueuedOrRunning : maxQueuedOrRunning;
            if (queuedOrRunning >= limit)
                return LlmGatewayStatus.QueueFull;

            queuedOrRunning++;
            if (!string.IsNullOrWhiteSpace(duplicateKey))
                reservedKeys.Add(duplicateKey);
            return LlmGatewayStatus.Completed;
        }
    }

    private void ReleaseReservation(string? duplicateKey)
    {
        lock (stateGate)
        {
            // Clamped so an extra release can never drive the count below zero.
            queuedOrRunning = Math.Max(0, queuedOrRunning - 1);
            if (!string.IsNullOrWhiteSpace(duplicateKey))
                reservedKeys.Remove(duplicateKey);
        }
    }

    private static void LogSuppressed(
        string operationName,
        string? duplicateKey,
        LlmGatewayStatus status)
    {
        Serilog.Log.Debug(
            "LLM 生成をゲートウェイで抑制 operation={Operation} status={Status} key={DuplicateKey}",
            operationName,
            status,
            duplicateKey ?? string.Empty);
    }

    /// <summary>
    /// 同時に生成できる LLM 呼び出しは 1 本だけです。同じ優先度の呼び出しは
    /// FIFO で開始されます。予約上限の範囲内で待機でき、
    /// 開始前の待機時間はキャンセルやタイムアウトの対象になります。
    /// </summary>
    private Task WaitForGenerationTurnAsync(
        LlmGatewayPriority priority,
        CancellationToken cancellationToken)
    {
        lock (dispatchGate)
        {
            var hasWaiters = highPriorityWaiters.Count > 0 || normalPriorityWaiters.Count > 0;
            // The fast path requires an empty queue as well as an idle slot, so a new caller
            // cannot overtake queued waiters.
            if (!generationActive && !hasWaiters)
            {
                generationActive = true;
                return Task.CompletedTask;
            }

            var waiter = new LlmGatewayWaiter(priority);
            var queue = priority == LlmGatewayPriority.High
                ? highPriorityWaiters
                : normalPriorityWaiters;
            // The node is kept on the waiter and cleared when DequeueWaiter removes it.
            waiter.Node = queue.AddLast(waiter);
            return WaitForQueuedTurnAsync(waiter, cancellationToken);
        }
    }

    private async Task WaitForQueuedTurnAsync(
        LlmGatewayWaiter waiter,
        CancellationToken cancellationToken)
    {
        // If the token is already canceled, the callback runs at once and the await below throws.
        // A canceled waiter stays in its list until DequeueWaiter skips it.
        using var cancellationRegistration = cancellationToken.Register(
            static state => ((LlmGatewayWaiter)state!).Cancel(),
            waiter);

        await waiter.Task.ConfigureAwait(false);
    }

    private void ReleaseGenerationTurn()
    {
        // Loops because a waiter can be canceled between being dequeued and being signalled. When
        // that happens, the turn goes to the next waiter instead of being lost.
        while (true)
        {
            lock (dispatchGate)
            {
                // Normal-priority waiters are served only when no live high-priority waiter
                // remains.
                var next = DequeueWaiter(highPriorityWaiters) ?? DequeueWaiter(normalPriorityWaiters);
                if (next is null)
                {
                    generationActive = false;
                    return;
                }

                if (next.TrySetReady())
                    return;
            }
        }
    }

    private static LlmGatewayWaiter? DequeueWaiter(LinkedList<LlmGatewayWaiter> waiters)
    {
        // Canceled entries are removed and discarded here rather than when they are canceled.
        while (waiters.First is { } node)
        {
            waiters.RemoveFirst();
            var waiter = node.Value;
            waiter.Node = null;
            if (waiter.IsCanceled)
                continue;
            return waiter;
        }

        return null;
    }

    private sealed class LlmGatewayWaiter
    {
        /// <summary>
        /// TrySetResult is called while dispatchGate is held, so continuations are forced off that
        /// thread and do not run inside the lock.
        /// </summary>
        private readonly TaskCompletionSource ready = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        private bool canceled;
        private bool completed;

        public LlmGatewayWaiter(LlmGatewayPriority priority)
        {
            Priority = priority;
        }

        public LlmGatewayPriority Priority { get; }
        public LinkedListNode<LlmGatewayWaiter>? Node { get; set; }

        public bool IsCanceled
        {
            get
            {
                lock (this) return canceled;
            }
        }

        public Task Task => ready.Task;

        /// <summary>
        /// The lock and the two flags make Cancel and TrySetReady mutually exclusive: whichever
        /// runs first decides the waiter's outcome.
        /// </summary>
        public void Cancel()
        {
            lock (this)
            {
                if (canceled || completed)
                    return;
                canceled = true;
            }
            ready.TrySetCanceled();
        }

        /// <summary>
        /// Returns false for a waiter that is already canceled, which tells ReleaseGenerationTurn
        /// to try the next one.
        /// </summary>
        public bool TrySetReady()
        {
            lock (this)
            {
                if (canceled || completed)
                    return false;
                completed = true;
            }
            return ready.TrySetResult();
        }
    }
}
