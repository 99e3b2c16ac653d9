/*
 * Instruments a WebView2 page through the DevTools protocol so that V8 execution during a battle
 * window can be observed. AttachAsync registers the root session and every auto-attached child
 * session as a ProfileTarget. Each BeginBattleWindowAsync is paired with a
 * CompleteActiveWindowAsync; between them every target has Runtime and a push binding enabled,
 * runs precise coverage that is polled every 250 ms, and, with diagnostic capture, the browser
 * records a V8 trace. EvaluateReadOnlyExpressionAsync runs an expression in child sessions, and
 * DrainTargetTracker narrows those calls to the session that last returned observations. The gate
 * serialises nearly all state changes, while binding and tracing events use drainTargetLock, the
 * trace lock and volatile fields instead.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Serilog;

namespace KantaiCommsRoom.Windows.Browser;

public sealed class V8ExecutionProfileObserver : IAsyncDisposable
{
    private const string EmptyParameters = "{}";
    /// <summary>
    /// Child targets are auto-attached without being paused at startup, and with flatten on they
    /// are addressed by sessionId on this same connection, which is how
    /// CallDevToolsProtocolMethodForSessionAsync reaches them.
    /// </summary>
    private const string TargetAutoAttachParameters = "{\"autoAttach\":true,\"waitForDebuggerOnStart\":false,\"flatten\":true}";
    private const string BattleObservationBindingName = "__kcrBattleObsPush";
    /// <summary>
    /// Runtime.addBinding exposes a page function with this name, and each call to it arrives as a
    /// Runtime.bindingCalled event, which OnRuntimeBindingCalled filters by this same name.
    /// </summary>
    private const string BattleObservationBindingParameters = "{\"name\":\"" + BattleObservationBindingName + "\"}";
    /// <summary>
    /// Key of the root target in targets. Every per-target call below checks the session id and
    /// sends calls for this key through the session-less DevTools methods.
    /// </summary>
    private const string RootSessionId = "";
    private const string RootTargetLabel = "root";
    /// <summary>
    /// Starting value of diagnosticBudget, so only the first 120 ReportDiagnostic messages over the
    /// observer's lifetime are raised; later ones are dropped.
    /// </summary>
    private const int MaxDiagnosticEvents = 120;
    /// <summary>
    /// Caps only the text frames of each poll; FrameDetails and Functions carry every changed
    /// function.
    /// </summary>
    private const int MaxCoverageFrames = 24;
    /// <summary>
    /// Setting detailed to true asks V8 for block-level rather than function-level counts, which is
    /// why CoverageDiagnosticMode reports "block".
    /// </summary>
    private const string PreciseCoverageParameters = "{\"callCount\":true,\"detailed\":true}";
    private const string CoverageDiagnosticMode = "block";
    private const int CoveragePollIntervalMilliseconds = 250;
    /// <summary>
    /// With ReportEvents, trace chunks arrive as Tracing.dataCollected events, followed by a single
    /// Tracing.tracingComplete after Tracing.end.
    /// </summary>
    private const string TracingStartParameters = "{\"categories\":\"v8,v8.execute,disabled-by-default-v8.runtime_stats\",\"transferMode\":\"ReportEvents\"}";
    /// <summary>
    /// Once a trace holds this many events, further events are only counted in DroppedEventCount.
    /// </summary>
    private const int MaxTraceEvents = 20000;
    /// <summary>
    /// How long CompleteTracingAsync waits for Tracing.tracingComplete after Tracing.end before it
    /// reports the trace with a timeout reason.
    /// </summary>
    private static readonly TimeSpan TracingCompleteTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Number of consecutive empty answers from the active drain target before the tracker drops it
    /// and schedules a full scan.
    /// </summary>
    internal const int ActiveDrainEmptyResponseRescanThreshold = 60;
    /// <summary>
    /// Number of active-only selections after which the tracker forces a heartbeat full scan, even
    /// when the active target keeps answering.
    /// </summary>
    internal const int ActiveDrainHeartbeatFullScanInterval = 120;
    private readonly CoreWebView2 coreWebView;
    private readonly bool diagnosticCapture;
    /// <summary>
    /// Captured at construction, so the observer should be created on the WebView2 UI thread;
    /// EvaluateReadOnlyExpressionAsync marshals calls from other contexts back here.
    /// </summary>
    private readonly SynchronizationContext? uiSynchronizationContext;
    /// <summary>
    /// Single-slot semaphore that serialises attach, window changes, target registration, coverage
    /// polls and disposal, so that none of their awaited DevTools calls interleave.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly Dictionary<string, ProfileTarget> targets = new(StringComparer.Ordinal);
    /// <summary>
    /// Not thread-safe by itself; every call into it is made under drainTargetLock, because
    /// OnRuntimeBindingCalled reaches it without holding the gate.
    /// </summary>
    private readonly DrainTargetTracker drainTargetTracker = new(
        ActiveDrainEmptyResponseRescanThreshold,
        ActiveDrainHeartbeatFullScanInterval);
    private readonly System.Threading.Lock drainTargetLock = new();
    /// <summary>
    /// Receivers are kept so DetachTargetReceiver can unsubscribe the same instances.
    /// </summary>
    private CoreWebView2DevToolsProtocolEventReceiver? targetAttachedReceiver;
    private CoreWebView2DevToolsProtocolEventReceiver? targetDetachedReceiver;
    private CoreWebView2DevToolsProtocolEventReceiver? runtimeBindingCalledReceiver;
    private CoreWebView2DevToolsProtocolEventReceiver? tracingDataCollectedReceiver;
    private CoreWebView2DevToolsProtocolEventReceiver? tracingCompleteReceiver;
    /// <summary>
    /// Non-null only between BeginBattleWindowAsync and CompleteActiveWindowAsync; a poll loop
    /// compares its own window against it by reference to know whether it is still current.
    /// </summary>
    private ActiveProfileWindow? activeWindow;
    /// <summary>
    /// Incremented before use, so the first window gets profile id 1.
    /// </summary>
    private int nextProfileId;
    /// <summary>
    /// The trace being collected; trace chunks keep coming after the window is cleared, until
    /// Tracing.tracingComplete.
    /// </summary>
    private TraceCapture? collectingTrace;
    /// <summary>
    /// Child targets are numbered 1, 2, 3 and so on in attach order; the root target always gets 0.
    /// </summary>
    private int nextTargetIndex;
    private bool attached;
    /// <summary>
    /// Decremented on every ReportDiagnostic call; a message is raised only while the decremented
    /// value is still zero or above.
    /// </summary>
    private int diagnosticBudget = MaxDiagnosticEvents;

    /// <summary>
    /// Only stores its inputs; nothing is attached until AttachAsync. Without a current
    /// SynchronizationContext, evaluations run on whatever context calls them.
    /// </summary>
    public V8ExecutionProfileObserver(CoreWebView2 coreWebView, bool diagnosticCapture = false)
    {
        this.coreWebView = coreWebView;
        this.diagnosticCapture = diagnosticCapture;
        uiSynchronizationContext = SynchronizationContext.Current;
    }

    /// <summary>
    /// Raised by ReportDiagnostic, within the shared budget of MaxDiagnosticEvents messages.
    /// </summary>
    public event EventHandler<ObservedNetworkDiagnosticEventArgs>? DiagnosticMessage;

    /// <summary>
    /// Raised once per evaluation, including the case where no child session exists.
    /// </summary>
    public event EventHandler<PixiProbeResultEventArgs>? PixiProbeResult;

    /// <summary>
    /// Raised for each binding call whose payload parses as a JSON object, whether or not it holds
    /// any observations.
    /// </summary>
    public event EventHandler<PixiProbeResultEventArgs>? BattleObservationPushReceived;

    /// <summary>
    /// One poll of main.js precise coverage per running target while a battle window is open, and a
    /// last one with reason "stop" when it completes.
    /// </summary>
    public event EventHandler<V8ExecutionCoverageCapturedEventArgs>? ExecutionCoverageCaptured;

    /// <summary>
    /// The V8 trace of a battle window, raised when the window completes; only with diagnostic
    /// capture.
    /// </summary>
    public event EventHandler<V8ExecutionTraceCapturedEventArgs>? ExecutionTraceCaptured;

    /// <summary>
    /// Calling it again after a success does nothing. The event handlers are subscribed before
    /// auto-attach is switched on, so no attach event can be missed. Attach events raised meanwhile
    /// wait on the gate until this method releases it.
    /// </summary>
    public async Task AttachAsync()
    {
        await gate.WaitAsync().ConfigureAwait(true);
        try
        {
            if (attached)
            {
                return;
            }

            targetAttachedReceiver = coreWebView.GetDevToolsProtocolEventReceiver("Target.attachedToTarget");
            targetAttachedReceiver.DevToolsProtocolEventReceived += OnTargetAttachedToTarget;
            targetDetachedReceiver = coreWebView.GetDevToolsProtocolEventReceiver("Target.detachedFromTarget");
            targetDetachedReceiver.DevToolsProtocolEventReceived += OnTargetDetachedFromTarget;
            runtimeBindingCalledReceiver = coreWebView.GetDevToolsProtocolEventReceiver("Runtime.bindingCalled");
            runtimeBindingCalledReceiver.DevToolsProtocolEventReceived += OnRuntimeBindingCalled;
            tracingDataCollectedReceiver = coreWebView.GetDevToolsProtocolEventReceiver("Tracing.dataCollected");
            tracingDataCollectedReceiver.DevToolsProtocolEventReceived += OnTracingDataCollected;
            tracingCompleteReceiver = coreWebView.GetDevToolsProtocolEventReceiver("Tracing.tracingComplete");
            tracingCompleteReceiver.DevToolsProtocolEventReceived += OnTracingComplete;
            coreWebView.NavigationStarting += OnNavigationStarting;
            // Registers the root session as target index 0 before any child can attach.
            await EnsureObservationTargetAsync(RootSessionId, RootTargetLabel).ConfigureAwait(true);
            attached = true;
            // Comes after attached is set, because RegisterAttachedTargetAsync ignores attach
            // events while attached is false.
            await coreWebView.CallDevToolsProtocolMethodAsync("Target.setAutoAttach", TargetAutoAttachParameters).ConfigureAwait(true);
            ReportDiagnostic("v8 execution observation enabled");
        }
        catch (Exception exception)
        {
            // Any failure rolls the observer back to its unattached state and unsubscribes every
            // handler, so AttachAsync can be called again.
            attached = false;
            targets.Clear();
            DetachTargetReceiver();
            ReportDiagnostic("v8 execution observation attach failed: " + exception.GetType().Name);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Does nothing unless the observer is attached and no window is open; a second begin while a
    /// window is open only reports a diagnostic.
    /// </summary>
    public async Task BeginBattleWindowAsync(string routeName, string kind, DateTimeOffset observedAt, long observedTimestamp)
    {
        await gate.WaitAsync().ConfigureAwait(true);
        try
        {
            if (!attached)
            {
                return;
            }

            if (activeWindow is not null)
            {
                ReportDiagnostic("v8 execution observation already active: " + activeWindow.StartRouteName);
                return;
            }

            // The window receives its own CancellationTokenSource, which stops its poll loop and
            // nothing else.
            var window = new ActiveProfileWindow(
                Interlocked.Increment(ref nextProfileId),
                routeName,
                kind,
                observedAt,
                observedTimestamp,
                new CancellationTokenSource());
            // Published before targets are enabled, so the catch below can cancel and clear it if
            // any step throws.
            activeWindow = window;
            var startedCount = 0;
            foreach (var target in targets.Values.ToArray())
            {
                // Enables Runtime and the binding first. TryStartObservationTarget then refuses
                // targets that failed to enable, so coverage starts only on enabled targets that
                // were not already running.
                await TryEnableTargetInstrumentationAsync(target).ConfigureAwait(true);
                if (TryStartObservationTarget(target))
                {
                    // Counts only the targets that switched to running in this window.
                    startedCount++;
                    await TryStartCoverageAsync(target).ConfigureAwait(true);
                }
            }

            if (diagnosticCapture)
            {
                // The trace is browser-wide and runs only when the observer was built with
                // diagnostic capture.
                await TryStartTracingAsync(window).ConfigureAwait(true);
            }

            // Not awaited. The loop waits on the gate, so its first poll cannot run before this
            // method releases the gate.
            _ = PollCoverageAsync(window);

            ReportLifecycle(
                "v8 execution observation started: " +
                routeName +
                " targets=" +
                startedCount.ToString(CultureInfo.InvariantCulture) +
                " activeTargets=" +
                FormatTargetSummary(targets.Values));
        }
        catch (Exception exception)
        {
            // A failure mid-start closes the window, stops its poll loop and turns Runtime off on
            // every target that was enabled.
            activeWindow?.PollCancellation.Cancel();
            activeWindow = null;
            ReportDiagnostic("v8 execution observation start failed: " + exception.GetType().Name);

            foreach (var target in targets.Values.ToArray())
            {
                await TryDisableTargetInstrumentationAsync(target).ConfigureAwait(true);
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Does nothing when no window is open. The route and kind passed in describe the end of the
    /// window; the start values come from the stored window.
    /// </summary>
    public async Task CompleteActiveWindowAsync(string routeName, string kind, DateTimeOffset observedAt, long observedTimestamp)
    {
        await gate.WaitAsync().ConfigureAwait(true);
        try
        {
            if (!attached || activeWindow is null)
            {
                return;
            }

            var completedWindow = activeWindow;
            // Cleared and cancelled first, so a poll loop that is waiting on the gate finds a
            // different window once it gets in and returns without polling.
            activeWindow = null;
            completedWindow.PollCancellation.Cancel();
            // Taken before anything is stopped; only targets with coverage running get a final
            // poll.
            var stoppingTargets = targets.Values.Where(target => target.CoverageActive).ToArray();

            foreach (var target in targets.Values.ToArray())
            {
                // Clears Running on every target so that the next window can start them again.
                target.Running = false;
            }

            // The last poll takes what ran since the previous one, up to the battle's end.
            foreach (var target in stoppingTargets)
            {
                // Uses the caller's end time rather than the current time, so the stop event's
                // offset measures up to the battle's end.
                await TryTakeCoverageAsync(completedWindow, target, "stop", observedAt, observedTimestamp).ConfigureAwait(true);
                await TryStopCoverageAsync(target).ConfigureAwait(true);
            }

            foreach (var target in targets.Values.ToArray())
            {
                await TryDisableTargetInstrumentationAsync(target).ConfigureAwait(true);
            }

            // Trace exists whenever diagnostic capture tried to start tracing, including a failed
            // start, so the trace event is raised either way.
            if (completedWindow.Trace is not null)
            {
                await CompleteTracingAsync(completedWindow, routeName, kind, observedAt, observedTimestamp).ConfigureAwait(true);
            }

            ReportLifecycle(
                "v8 execution observation stopped: " +
                completedWindow.StartRouteName +
                " -> " +
                routeName +
                " activeTargets=" +
                FormatTargetSummary(targets.Values));
        }
        catch (Exception exception)
        {
            ReportDiagnostic("v8 execution observation stop failed: " + exception.GetType().Name);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// WebView2 objects must be used on their UI thread, so a call from another context is posted
    /// to the captured one and awaited there.
    /// </summary>
    public async Task<PixiProbeResultEventArgs?> EvaluateReadOnlyExpressionAsync(
        string expression,
        bool reportDiagnostics = true,
        bool useActiveTargetCache = false,
        string? drainRescanReason = null,
        string? targetLabel = null)
    {
        if (uiSynchronizationContext is not null && SynchronizationContext.Current != uiSynchronizationContext)
        {
            // The same parameters are forwarded unchanged; only the context that runs the core
            // differs.
            return await InvokeOnCapturedContextAsync(() => EvaluateReadOnlyExpressionCoreAsync(
                expression,
                reportDiagnostics,
                useActiveTargetCache,
                drainRescanReason,
                targetLabel)).ConfigureAwait(true);
        }

        return await EvaluateReadOnlyExpressionCoreAsync(
            expression,
            reportDiagnostics,
            useActiveTargetCache,
            drainRescanReason,
            targetLabel).ConfigureAwait(true);
    }

    /// <summary>
    /// Only child sessions are evaluated, never the root. The gate is held only while targets and
    /// tracker state are read, and the Runtime.evaluate calls run outside it.
    /// </summary>
    private async Task<PixiProbeResultEventArgs?> EvaluateReadOnlyExpressionCoreAsync(
        string expression,
        bool reportDiagnostics,
        bool useActiveTargetCache,
        string? drainRescanReason,
        string? targetLabel)
    {
        // Read before the gate is taken, so a concurrent attach or dispose can change it right
        // after this check.
        if (!attached)
        {
            return null;
        }

        var childTargets = new List<ProfileTarget>();
        DrainTargetSelection? drainSelection = null;

        await gate.WaitAsync().ConfigureAwait(true);
        try
        {
            // Snapshot of every target except the root, made under the gate so that attach and
            // detach cannot alter it during the scan.
            childTargets = targets.Values.Where(t => !string.IsNullOrEmpty(t.SessionId)).ToList();
            // A rescan reason clears the active target and forces this call to scan every child,
            // without queueing a request message.
            if (!string.IsNullOrWhiteSpace(drainRescanReason))
            {
                lock (drainTargetLock)
                {
                    drainTargetTracker.ResetForFullScan(drainRescanReason, clearActiveTarget: true, logRequest: false);
                }
            }

            // Without the cache no selection exists: every child (or every labelled child) is
            // scanned and the tracker is never updated with the results.
            if (useActiveTargetCache)
            {
                var candidates = childTargets
                    .Select(target => new DrainTargetCandidate(target.SessionId, target.Label))
                    .ToArray();
                lock (drainTargetLock)
                {
                    drainSelection = drainTargetTracker.SelectTargets(candidates);
                }
            }
        }
        finally
        {
            gate.Release();
        }

        if (childTargets.Count == 0)
        {
            // With no child sessions the result is null and the error names the cause; the event
            // is still raised and returned.
            var noTargetEvent = new PixiProbeResultEventArgs(expression, null, "no child session target", DateTimeOffset.Now, drainSelection?.StateMessages);
            PixiProbeResult?.Invoke(this, noTargetEvent);
            return noTargetEvent;
        }

        // Escapes the expression so that it can be placed inside the JSON string literal of the
        // parameters below.
        var encoded = JsonEncodedText.Encode(expression);
        // returnByValue returns the value inline, and awaitPromise waits for a returned promise to
        // settle before the response arrives.
        var parameters = "{\"expression\":\"" + encoded + "\",\"returnByValue\":true,\"awaitPromise\":true,\"userGesture\":false,\"includeCommandLineAPI\":false,\"silent\":true}";
        var perTarget = new List<string>();
        var targetResults = new List<DrainTargetResult>();
        // A target label bypasses the tracker and matches the full Label, which for children
        // includes the "#n " prefix, for example "#2 iframe:host/path".
        IReadOnlyList<ProfileTarget> scannedTargets = string.IsNullOrWhiteSpace(targetLabel)
            ? SelectDrainTargets(childTargets, drainSelection)
            : childTargets.Where(target => string.Equals(target.Label, targetLabel, StringComparison.Ordinal)).ToArray();

        foreach (var target in scannedTargets)
        {
            try
            {
                var protocolJson = await coreWebView.CallDevToolsProtocolMethodForSessionAsync(
                    target.SessionId,
                    "Runtime.evaluate",
                    parameters).ConfigureAwait(true);
                var resultValue = default(string);
                using (var document = JsonDocument.Parse(protocolJson))
                {
                    // Only string values are taken, read either from result.value or from
                    // result.result.value; a number or an object produces no value.
                    if (document.RootElement.TryGetProperty("result", out var resultEnvelope))
                    {
                        if (resultEnvelope.TryGetProperty("value", out var valueDirect) && valueDirect.ValueKind == JsonValueKind.String)
                        {
                            resultValue = valueDirect.GetString();
                        }
                        else if (resultEnvelope.TryGetProperty("result", out var innerResult) && innerResult.TryGetProperty("value", out var innerValue) && innerValue.ValueKind == JsonValueKind.String)
                        {
                            resultValue = innerValue.GetString();
                        }

                        // Exception details found under the result envelope replace any value with
                        // an object of the form {"exception": ...}, which
                        // HasNonEmptyBattleObservation then treats as empty.
                        if (resultEnvelope.TryGetProperty("exceptionDetails", out var exceptionDetails) && exceptionDetails.ValueKind == JsonValueKind.Object)
                        {
                            resultValue = "{\"exception\":" + exceptionDetails.GetRawText() + "}";
                        }
                    }

                    if (resultValue is null)
                    {
                        if (reportDiagnostics)
                        {
                            ReportDiagnostic("PixiProbe target=" + target.Label + " raw=" + (protocolJson ?? "(null)"));
                        }
                    }
                }

                if (reportDiagnostics)
                {
                    ReportDiagnostic("PixiProbe target=" + target.Label + " response=" + (resultValue ?? "(no value)"));
                }
                // The value is spliced in without quotes, so the summary is valid JSON only when
                // the expression returned JSON text.
                perTarget.Add("{\"target\":\"" + target.Label + "\",\"result\":" + (resultValue ?? "null") + "}");
                if (drainSelection is not null)
                {
                    // Each scanned target reports whether its answer held observations; the
                    // tracker uses this to choose or drop the active target.
                    targetResults.Add(new DrainTargetResult(
                        target.SessionId,
                        target.Label,
                        HasNonEmptyBattleObservation(resultValue)));
                }
            }
            catch (Exception exception)
            {
                // A failed call is recorded with its exception type and at most 80 characters of
                // the message, and for the tracker it counts as an empty answer.
                perTarget.Add("{\"target\":\"" + target.Label + "\",\"error\":\"" + exception.GetType().Name + "\",\"msg\":\"" + (exception.Message.Length > 80 ? exception.Message[..80] : exception.Message) + "\"}");
                if (drainSelection is not null)
                {
                    targetResults.Add(new DrainTargetResult(target.SessionId, target.Label, HasNonEmptyBattleObservation: false));
                }
            }
        }

        var stateMessages = new List<string>();
        if (drainSelection is not null)
        {
            // Selection messages come first, followed by those produced by applying the results,
            // and each one is also sent as a diagnostic.
            stateMessages.AddRange(drainSelection.StateMessages);
            IReadOnlyList<string> resultMessages;
            lock (drainTargetLock)
            {
                resultMessages = drainTargetTracker.ApplyResults(drainSelection, targetResults);
            }
            stateMessages.AddRange(resultMessages);
            foreach (var message in stateMessages)
            {
                ReportDiagnostic("PixiProbe drain target: " + message);
            }
        }

        // Per-target entries are joined into one JSON-style array; with no targets scanned it is
        // "[]".
        var summary = "[" + string.Join(",", perTarget) + "]";
        var eventArgs = new PixiProbeResultEventArgs(expression, summary, null, DateTimeOffset.Now, stateMessages);
        PixiProbeResult?.Invoke(this, eventArgs);
        return eventArgs;
    }

    /// <summary>
    /// No selection or a full-scan selection keeps every child. Otherwise only the chosen sessions
    /// are kept, so a skip selection with no ids scans nothing and yields an empty summary.
    /// </summary>
    private static IReadOnlyList<ProfileTarget> SelectDrainTargets(
        IReadOnlyList<ProfileTarget> childTargets,
        DrainTargetSelection? drainSelection)
    {
        if (drainSelection is null || drainSelection.FullScan)
        {
            return childTargets;
        }

        var selectedSessionIds = drainSelection.SessionIds.ToHashSet(StringComparer.Ordinal);
        return childTargets
            .Where(target => selectedSessionIds.Contains(target.SessionId))
            .ToList();
    }

    /// <summary>
    /// Mirrors SelectDrainTargets over candidate records, so the selection rule can be checked
    /// without ProfileTarget instances.
    /// </summary>
    internal static IReadOnlyList<DrainTargetCandidate> SelectDrainTargetsForTests(
        IReadOnlyList<DrainTargetCandidate> childTargets,
        DrainTargetSelection? drainSelection)
    {
        if (drainSelection is null || drainSelection.FullScan)
        {
            return childTargets;
        }

        var selectedSessionIds = drainSelection.SessionIds.ToHashSet(StringComparer.Ordinal);
        return childTargets
            .Where(target => selectedSessionIds.Contains(target.SessionId))
            .ToArray();
    }

    /// <summary>
    /// True only for a JSON object that holds at least one non-empty array under dn, ab, tw or bl.
    /// For example, {"dn":[],"ab":[1]} is true, while {"dn":[]}, a top-level array and unparsable
    /// text are all false.
    /// </summary>
    internal static bool HasNonEmptyBattleObservation(string? resultValue)
    {
        if (string.IsNullOrWhiteSpace(resultValue))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(resultValue);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            return HasNonEmptyArray(document.RootElement, "dn") ||
                HasNonEmptyArray(document.RootElement, "ab") ||
                HasNonEmptyArray(document.RootElement, "tw") ||
                HasNonEmptyArray(document.RootElement, "bl");
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static bool HasNonEmptyArray(JsonElement element, string propertyName)
    {
        return element.TryGetProperty(propertyName, out var property) &&
            property.ValueKind == JsonValueKind.Array &&
            property.GetArrayLength() > 0;
    }

    /// <summary>
    /// The operation and its completion source travel as the Post state, so the static lambda
    /// captures nothing. The caller awaits a task that is completed from the UI context.
    /// </summary>
    private Task<T> InvokeOnCapturedContextAsync<T>(Func<Task<T>> operation)
    {
        var context = uiSynchronizationContext;
        if (context is null)
        {
            return operation();
        }

        // RunContinuationsAsynchronously stops the awaiting caller from being resumed inline on
        // the UI context when the result is set.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        context.Post(
            static state =>
            {
                var (completion, operation) =
                    ((TaskCompletionSource<T>, Func<Task<T>>))state!;
                _ = CompletePostedOperationAsync(completion, operation);
            },
            new ValueTuple<TaskCompletionSource<T>, Func<Task<T>>>(completion, operation));
        return completion.Task;
    }

    /// <summary>
    /// Forwards the operation's result, or any exception it throws, to the completion source that
    /// the posting caller awaits.
    /// </summary>
    private static async Task CompletePostedOperationAsync<T>(
        TaskCompletionSource<T> completion,
        Func<Task<T>> operation)
    {
        try
        {
            completion.SetResult(await operation().ConfigureAwait(true));
        }
        catch (Exception exception)
        {
            completion.SetException(exception);
        }
    }

    /// <summary>
    /// The handlers are unsubscribed even when never attached. The gate is disposed at the end, so
    /// later calls that wait on it throw ObjectDisposedException, which a running poll loop catches
    /// and treats as a stop.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await gate.WaitAsync().ConfigureAwait(true);
        try
        {
            DetachTargetReceiver();

            if (!attached)
            {
                return;
            }

            activeWindow?.PollCancellation.Cancel();
            activeWindow = null;
            foreach (var target in targets.Values.ToArray())
            {
                // Per target, coverage is stopped before Runtime is disabled, the same order
                // CompleteActiveWindowAsync uses.
                target.Running = false;
                await TryStopCoverageAsync(target).ConfigureAwait(true);
                await TryDisableTargetInstrumentationAsync(target).ConfigureAwait(true);
            }

            targets.Clear();
            attached = false;
        }
        finally
        {
            gate.Release();
            gate.Dispose();
        }
    }

    /// <summary>
    /// An async void event handler: every exception is swallowed here so that none can escape to
    /// the UI context. An event without a session id is ignored.
    /// </summary>
    private async void OnTargetAttachedToTarget(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
    {
        try
        {
            using var document = JsonDocument.Parse(e.ParameterObjectAsJson);
            var sessionId = document.RootElement.TryGetProperty("sessionId", out var sessionElement)
                ? sessionElement.GetString()
                : null;
            var targetLabel = ReadTargetLabel(document.RootElement);
            if (string.IsNullOrEmpty(sessionId))
            {
                return;
            }

            await RegisterAttachedTargetAsync(sessionId, targetLabel).ConfigureAwait(true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Under the gate, registers the target. If a window is open, it also enables Runtime and
    /// starts coverage on the target at once, so a frame that appears mid-battle is covered from
    /// that point.
    /// </summary>
    private async Task RegisterAttachedTargetAsync(string sessionId, string targetLabel)
    {
        await gate.WaitAsync().ConfigureAwait(true);
        try
        {
            if (!attached)
            {
                return;
            }

            var target = await EnsureObservationTargetAsync(sessionId, targetLabel).ConfigureAwait(true);
            if (activeWindow is not null)
            {
                await TryEnableTargetInstrumentationAsync(target).ConfigureAwait(true);
                if (TryStartObservationTarget(target))
                {
                    await TryStartCoverageAsync(target).ConfigureAwait(true);
                }
            }

            lock (drainTargetLock)
            {
                // A new session could be the one holding observations, so the next drain selection
                // scans every child while keeping the current active target.
                drainTargetTracker.RequestFullScan("target-attached");
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// A navigation clears the active drain target and queues a request message, which the next
    /// SelectTargets returns among its state messages.
    /// </summary>
    private async void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        try
        {
            await gate.WaitAsync().ConfigureAwait(true);
            try
            {
                lock (drainTargetLock)
                {
                    drainTargetTracker.ResetForFullScan(
                        "navigation",
                        clearActiveTarget: true,
                        logRequest: true);
                }
            }
            finally
            {
                gate.Release();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Only a known session is removed; when the detached session was the active drain target, the
    /// tracker drops it and schedules a full scan.
    /// </summary>
    private async void OnTargetDetachedFromTarget(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
    {
        try
        {
            using var document = JsonDocument.Parse(e.ParameterObjectAsJson);
            var childSessionId = document.RootElement.TryGetProperty("sessionId", out var sessionElement)
                ? sessionElement.GetString()
                : null;
            if (string.IsNullOrEmpty(childSessionId))
            {
                return;
            }

            await gate.WaitAsync().ConfigureAwait(true);
            try
            {
                if (targets.Remove(childSessionId))
                {
                    lock (drainTargetLock)
                    {
                        drainTargetTracker.ForgetTarget(childSessionId, "target-detached");
                    }

                    ReportDiagnostic("v8 execution observation target detached: " + childSessionId);
                }
            }
            finally
            {
                gate.Release();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// An existing target keeps its index, and its label is replaced only by a non-blank, different
    /// one. A new child gets the next index, so the third child to attach becomes "#3 ...".
    /// </summary>
    private async Task<ProfileTarget> EnsureObservationTargetAsync(string sessionId, string targetLabel)
    {
        if (!targets.TryGetValue(sessionId, out var target))
        {
            var targetIndex = string.IsNullOrEmpty(sessionId)
                ? 0
                : Interlocked.Increment(ref nextTargetIndex);
            target = new ProfileTarget(sessionId, targetIndex, targetLabel);
            targets.Add(sessionId, target);
        }
        else if (!string.Equals(target.RawLabel, targetLabel, StringComparison.Ordinal) &&
            !string.IsNullOrWhiteSpace(targetLabel))
        {
            target.RawLabel = targetLabel;
        }

        return target;
    }

    /// <summary>
    /// Targets already enabled are skipped. TryRegisterBattleObservationBindingAsync itself absorbs
    /// InvalidOperationException and COMException, so only other exception types leave the target
    /// disabled.
    /// </summary>
    private async Task TryEnableTargetInstrumentationAsync(ProfileTarget target)
    {
        if (target.Enabled)
        {
            return;
        }

        try
        {
            await TryRegisterBattleObservationBindingAsync(target).ConfigureAwait(true);
            target.Enabled = true;
            ReportLifecycle("v8 runtime target enabled: " + target.Scope + " " + target.Label);
        }
        catch (Exception exception)
        {
            ReportLifecycle("v8 runtime target enable failed: " + target.Scope + " " + exception.GetType().Name);
        }
    }

    private async Task TryDisableTargetInstrumentationAsync(ProfileTarget target)
    {
        if (!target.Enabled)
        {
            return;
        }

        // The flag is cleared before the call, so a failed Runtime.disable still leaves the target
        // marked disabled and due to be enabled again next window.
        target.Enabled = false;
        await TryCallInstrumentationMethodAsync(target, "Runtime.disable").ConfigureAwait(true);
        ReportLifecycle("v8 instrumentation disabled: " + target.Scope + " " + target.Label);
    }

    /// <summary>
    /// The root target uses the session-less method. InvalidOperationException and COMException are
    /// ignored, and any other exception reaches the caller.
    /// </summary>
    private async Task TryCallInstrumentationMethodAsync(ProfileTarget target, string method)
    {
        try
        {
            if (string.IsNullOrEmpty(target.SessionId))
            {
                await coreWebView.CallDevToolsProtocolMethodAsync(method, EmptyParameters).ConfigureAwait(true);
                return;
            }

            await coreWebView.CallDevToolsProtocolMethodForSessionAsync(target.SessionId, method, EmptyParameters).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is InvalidOperationException or COMException)
        {
        }
    }

    /// <summary>
    /// Succeeds at most once per window for each target, because Running stays set until the window
    /// completes or the observer is disposed.
    /// </summary>
    private static bool TryStartObservationTarget(ProfileTarget target)
    {
        if (!target.Enabled || target.Running)
        {
            return false;
        }

        target.Running = true;
        return true;
    }

    /// <summary>
    /// Runtime is enabled before the binding is added; a failure in either is reported as a
    /// diagnostic rather than thrown.
    /// </summary>
    private async Task TryRegisterBattleObservationBindingAsync(ProfileTarget target)
    {
        try
        {
            await EnableRuntimeAsync(target).ConfigureAwait(true);
            await AddBattleObservationBindingAsync(target).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is InvalidOperationException or COMException)
        {
            ReportDiagnostic("battle observation binding register failed: " + target.Scope + " " + exception.GetType().Name);
        }
    }

    private Task<string> EnableRuntimeAsync(ProfileTarget target)
    {
        return string.IsNullOrEmpty(target.SessionId)
            ? coreWebView.CallDevToolsProtocolMethodAsync("Runtime.enable", EmptyParameters)
            : coreWebView.CallDevToolsProtocolMethodForSessionAsync(target.SessionId, "Runtime.enable", EmptyParameters);
    }

    private Task<string> AddBattleObservationBindingAsync(ProfileTarget target)
    {
        return string.IsNullOrEmpty(target.SessionId)
            ? coreWebView.CallDevToolsProtocolMethodAsync("Runtime.addBinding", BattleObservationBindingParameters)
            : coreWebView.CallDevToolsProtocolMethodForSessionAsync(target.SessionId, "Runtime.addBinding", BattleObservationBindingParameters);
    }

    /// <summary>
    /// Runs without the gate; only the tracker update takes drainTargetLock. Calls to other
    /// bindings and blank payloads are ignored.
    /// </summary>
    private void OnRuntimeBindingCalled(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
    {
        try
        {
            string? payload = null;
            string? sessionId = null;
            using (var document = JsonDocument.Parse(e.ParameterObjectAsJson))
            {
                if (!document.RootElement.TryGetProperty("name", out var name) ||
                    !string.Equals(name.GetString(), BattleObservationBindingName, StringComparison.Ordinal))
                {
                    return;
                }

                if (document.RootElement.TryGetProperty("sessionId", out var sessionElement) &&
                    sessionElement.ValueKind == JsonValueKind.String)
                {
                    sessionId = sessionElement.GetString();
                }

                if (document.RootElement.TryGetProperty("payload", out var payloadElement) &&
                    payloadElement.ValueKind == JsonValueKind.String)
                {
                    payload = payloadElement.GetString();
                }
            }

            if (string.IsNullOrWhiteSpace(payload))
            {
                return;
            }

            // A payload that does not parse as a JSON object is dropped, which keeps the array
            // built below valid JSON.
            try
            {
                using var payloadDocument = JsonDocument.Parse(payload);
                if (payloadDocument.RootElement.ValueKind != JsonValueKind.Object)
                {
                    return;
                }
            }
            catch (JsonException)
            {
                return;
            }

            IReadOnlyList<string> drainMessages = Array.Empty<string>();
            // Only a push that carries a session id and holds observations promotes that session
            // to active drain target, and it also cancels any pending full scan.
            if (!string.IsNullOrEmpty(sessionId) && HasNonEmptyBattleObservation(payload))
            {
                lock (drainTargetLock)
                {
                    drainMessages = drainTargetTracker.ObserveNonEmptyTarget(
                        sessionId,
                        label: null,
                        reason: "binding-push");
                }

                foreach (var message in drainMessages)
                {
                    ReportDiagnostic("PixiProbe drain target: " + message);
                }
            }

            // Presented in the same array shape as an evaluation summary, with "binding" as the
            // target label.
            var json = "[{\"target\":\"binding\",\"result\":" + payload + "}]";
            BattleObservationPushReceived?.Invoke(this, new PixiProbeResultEventArgs(
                "binding-push",
                json,
                null,
                DateTimeOffset.Now,
                drainMessages));
        }
        catch
        {
        }
    }

    /// <summary>
    /// The first InvalidOperationException skips the remaining unsubscriptions, but the fields are
    /// always cleared afterwards.
    /// </summary>
    private void DetachTargetReceiver()
    {
        try
        {
            if (targetAttachedReceiver is not null)
            {
                targetAttachedReceiver.DevToolsProtocolEventReceived -= OnTargetAttachedToTarget;
            }

            if (targetDetachedReceiver is not null)
            {
                targetDetachedReceiver.DevToolsProtocolEventReceived -= OnTargetDetachedFromTarget;
            }

            if (runtimeBindingCalledReceiver is not null)
            {
                runtimeBindingCalledReceiver.DevToolsProtocolEventReceived -= OnRuntimeBindingCalled;
            }

            if (tracingDataCollectedReceiver is not null)
            {
                tracingDataCollectedReceiver.DevToolsProtocolEventReceived -= OnTracingDataCollected;
            }

            if (tracingCompleteReceiver is not null)
            {
                tracingCompleteReceiver.DevToolsProtocolEventReceived -= OnTracingComplete;
            }

            coreWebView.NavigationStarting -= OnNavigationStarting;
        }
        catch (InvalidOperationException)
        {
        }

        targetAttachedReceiver = null;
        targetDetachedReceiver = null;
        runtimeBindingCalledReceiver = null;
        tracingDataCollectedReceiver = null;
        tracingCompleteReceiver = null;
    }

    /// <summary>
    /// Summarises one Profiler.takePreciseCoverage result against the counts of the previous poll
    /// (updated in place): the main-script functions that ran, one frame each, and their ranges.
    /// </summary>
    internal static CoveragePollSummary SummarizeCoveragePoll(
        string resultJson,
        IDictionary<string, int> functionCounts,
        IDictionary<string, int> rangeCounts)
    {
        // Two separate passes over the same JSON: the first updates functionCounts with one chosen
        // range per function, and the second updates rangeCounts with every range.
        var frameDetails = SummarizePreciseCoverageFrameDetails(resultJson, functionCounts);
        var functions = ReadPreciseCoverageFunctions(resultJson, rangeCounts);
        return new CoveragePollSummary(FormatTopCoverageFrames(frameDetails), frameDetails, functions);
    }

    /// <summary>
    /// Profiler is enabled before precise coverage starts. The previous counts are cleared, so the
    /// first poll of a window reports full counts as its deltas, and CoverageActive is set only
    /// when both calls succeed.
    /// </summary>
    private async Task TryStartCoverageAsync(ProfileTarget target)
    {
        try
        {
            await CallForTargetAsync(target, "Profiler.enable", EmptyParameters).ConfigureAwait(true);
            await CallForTargetAsync(target, "Profiler.startPreciseCoverage", PreciseCoverageParameters).ConfigureAwait(true);
            target.FunctionCounts.Clear();
            target.RangeCounts.Clear();
            target.CoverageActive = true;
        }
        catch (Exception exception) when (exception is InvalidOperationException or COMException or ArgumentException)
        {
            ReportDiagnostic("v8 coverage start failed: " + target.Scope + " " + exception.GetType().Name);
        }
    }

    private async Task TryStopCoverageAsync(ProfileTarget target)
    {
        if (!target.CoverageActive)
        {
            return;
        }

        // The flag is cleared before the calls, so a stop that fails is not attempted again.
        target.CoverageActive = false;
        try
        {
            await CallForTargetAsync(target, "Profiler.stopPreciseCoverage", EmptyParameters).ConfigureAwait(true);
            await CallForTargetAsync(target, "Profiler.disable", EmptyParameters).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is InvalidOperationException or COMException or ArgumentException)
        {
        }
    }

    /// <summary>
    /// Polls every running target until the window completes. It runs on the UI context, like the
    /// DevTools calls it makes, and waits on the gate so a poll never overlaps a window change.
    /// </summary>
    private async Task PollCoverageAsync(ActiveProfileWindow window)
    {
        // The delay is cancellable; cancellation throws OperationCanceledException, which ends the
        // loop quietly.
        try
        {
            while (!window.PollCancellation.IsCancellationRequested)
            {
                await Task.Delay(CoveragePollIntervalMilliseconds, window.PollCancellation.Token).ConfigureAwait(true);
                // Waiting with the window's token lets a completion that holds the gate end this
                // loop rather than leave it blocked.
                await gate.WaitAsync(window.PollCancellation.Token).ConfigureAwait(true);
                try
                {
                    // Guards against a window that completed while this loop waited, or a newer
                    // window that has replaced it.
                    if (!ReferenceEquals(activeWindow, window))
                    {
                        return;
                    }

                    foreach (var target in targets.Values.Where(target => target.Running && target.CoverageActive).ToArray())
                    {
                        // The timestamp comes from Stopwatch, so callers must pass
                        // Stopwatch.GetTimestamp values as observedTimestamp for the offsets to be
                        // on the same clock.
                        await TryTakeCoverageAsync(window, target, "timer", DateTimeOffset.Now, System.Diagnostics.Stopwatch.GetTimestamp()).ConfigureAwait(true);
                    }
                }
                finally
                {
                    gate.Release();
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// A timer poll that found nothing new raises no event; the stop poll always does.
    /// </summary>
    private async Task TryTakeCoverageAsync(
        ActiveProfileWindow window,
        ProfileTarget target,
        string reason,
        DateTimeOffset observedAt,
        long observedTimestamp)
    {
        // A failed call, or a response that fails to parse, reports a diagnostic and raises no
        // event for that target.
        CoveragePollSummary summary;
        try
        {
            var resultJson = await CallForTargetAsync(target, "Profiler.takePreciseCoverage", EmptyParameters).ConfigureAwait(true);
            summary = SummarizeCoveragePoll(resultJson, target.FunctionCounts, target.RangeCounts);
        }
        catch (Exception exception) when (exception is InvalidOperationException or COMException or ArgumentException or JsonException)
        {
            ReportDiagnostic("v8 coverage poll failed: " + target.Scope + " " + exception.GetType().Name);
            return;
        }

        // Only timer polls are suppressed when nothing changed, so every target that was stopped
        // still produces its "stop" event.
        if (summary.FrameDetails.Count == 0 && summary.Functions.Count == 0 && reason != "stop")
        {
            return;
        }

        // Elapsed time between two Stopwatch timestamps; a poll 250 ms after the window started
        // gives 250.
        var offsetMilliseconds = (long)System.Diagnostics.Stopwatch.GetElapsedTime(window.StartedTimestamp, observedTimestamp).TotalMilliseconds;
        ExecutionCoverageCaptured?.Invoke(this, new V8ExecutionCoverageCapturedEventArgs(
            window.ProfileId,
            target.Scope,
            target.Label,
            window.StartRouteName,
            window.StartKind,
            window.StartedAt,
            window.StartedTimestamp,
            observedAt,
            observedTimestamp,
            offsetMilliseconds,
            reason,
            summary.Frames,
            summary.FrameDetails,
            summary.Functions,
            CoverageDiagnosticMode,
            CoveragePollIntervalMilliseconds));
    }

    /// <summary>
    /// Sends the call for the root without a session and for a child through its session id.
    /// </summary>
    private Task<string> CallForTargetAsync(ProfileTarget target, string method, string parameters) =>
        string.IsNullOrEmpty(target.SessionId)
            ? coreWebView.CallDevToolsProtocolMethodAsync(method, parameters)
            : coreWebView.CallDevToolsProtocolMethodForSessionAsync(target.SessionId, method, parameters);

    /// <summary>
    /// Tracing is a browser-wide domain, so it runs on the root session only. A failure leaves the
    /// window with a trace that reports why it is unavailable.
    /// </summary>
    private async Task TryStartTracingAsync(ActiveProfileWindow window)
    {
        // Assigned before the call, so the window always carries a trace object once diagnostic
        // capture has tried to start it.
        window.Trace = new TraceCapture();
        try
        {
            await coreWebView.CallDevToolsProtocolMethodAsync("Tracing.start", TracingStartParameters).ConfigureAwait(true);
            // Published only after Tracing.start succeeds; the data and complete handlers read it
            // with Volatile.Read.
            Volatile.Write(ref collectingTrace, window.Trace);
        }
        catch (Exception exception) when (exception is InvalidOperationException or COMException or ArgumentException)
        {
            // Completing with false marks the start failure, which CompleteTracingAsync detects as
            // an already finished task.
            window.Trace.Completed.TrySetResult(false);
            ReportDiagnostic("v8 tracing start failed: " + exception.GetType().Name);
        }
    }

    private async Task CompleteTracingAsync(
        ActiveProfileWindow window,
        string stopRouteName,
        string stopKind,
        DateTimeOffset stoppedAt,
        long stoppedTimestamp)
    {
        var trace = window.Trace!;
        // Only a failed start completes the task before Tracing.end. For example, a successful
        // start leaves it pending, giving available true, while a failed start gives available
        // false and the reason "tracing-start-failed".
        var available = !trace.Completed.Task.IsCompleted;
        var unavailableReason = available ? string.Empty : "tracing-start-failed";
        if (available)
        {
            try
            {
                await coreWebView.CallDevToolsProtocolMethodAsync("Tracing.end", EmptyParameters).ConfigureAwait(true);
                // Waits at most 3 seconds for tracingComplete. A timeout keeps available true but
                // records the reason, and the events gathered so far are still reported.
                if (await Task.WhenAny(trace.Completed.Task, Task.Delay(TracingCompleteTimeout)).ConfigureAwait(true) != trace.Completed.Task)
                {
                    unavailableReason = "tracing-complete-timeout";
                }
            }
            catch (Exception exception) when (exception is InvalidOperationException or COMException or ArgumentException)
            {
                available = false;
                unavailableReason = "tracing-end-failed: " + exception.GetType().Name;
            }
        }

        // Cleared after the wait, so chunks that arrive later are ignored, and snapshotted under
        // the same lock the data handler uses.
        Volatile.Write(ref collectingTrace, null);
        V8ExecutionTraceEvent[] events;
        lock (trace)
        {
            events = trace.Events.ToArray();
        }

        ExecutionTraceCaptured?.Invoke(this, new V8ExecutionTraceCapturedEventArgs(
            window.ProfileId,
            window.StartRouteName,
            window.StartKind,
            window.StartedAt,
            window.StartedTimestamp,
            stopRouteName,
            stopKind,
            stoppedAt,
            stoppedTimestamp,
            available,
            unavailableReason,
            trace.DroppedEventCount,
            events));
    }

    /// <summary>
    /// Events append to the current trace under its lock until MaxTraceEvents is reached; each one
    /// past the cap only increments DroppedEventCount. A chunk that fails to parse is ignored.
    /// </summary>
    private void OnTracingDataCollected(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
    {
        try
        {
            var trace = Volatile.Read(ref collectingTrace);
            if (trace is null)
            {
                return;
            }

            using var document = JsonDocument.Parse(e.ParameterObjectAsJson);
            if (!document.RootElement.TryGetProperty("value", out var value) || value.ValueKind != JsonValueKind.Array)
            {
                return;
            }

            lock (trace)
            {
                foreach (var item in value.EnumerateArray())
                {
                    if (trace.Events.Count >= MaxTraceEvents)
                    {
                        trace.DroppedEventCount++;
                        continue;
                    }

                    trace.Events.Add(ReadTraceEvent(item));
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Completes only the trace currently being collected, with true; after CompleteTracingAsync
    /// has cleared it, the event is ignored.
    /// </summary>
    private void OnTracingComplete(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
    {
        Volatile.Read(ref collectingTrace)?.Completed.TrySetResult(true);
    }

    /// <summary>
    /// Argument values are kept as strings of at most 256 characters, with non-string values stored
    /// as raw JSON. A missing dur becomes null, a missing ts 0, and a missing pid or tid -1.
    /// </summary>
    private static V8ExecutionTraceEvent ReadTraceEvent(JsonElement item)
    {
        Dictionary<string, string>? args = null;
        if (item.TryGetProperty("args", out var argsElement) && argsElement.ValueKind == JsonValueKind.Object)
        {
            args = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var property in argsElement.EnumerateObject())
            {
                args[property.Name] = Limit(
                    property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : property.Value.GetRawText(),
                    256);
            }
        }

        return new V8ExecutionTraceEvent(
            ReadString(item, "name", string.Empty),
            ReadString(item, "cat", string.Empty),
            ReadString(item, "ph", string.Empty),
            ReadLong(item, "ts"),
            item.TryGetProperty("dur", out _) ? ReadLong(item, "dur") : null,
            ReadInt(item, "pid"),
            ReadInt(item, "tid"),
            args);
    }

    /// <summary>
    /// Gives 0 when the property is missing, is not a number, or does not fit in a long.
    /// </summary>
    private static long ReadLong(JsonElement parent, string propertyName) =>
        parent.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number)
            ? number
            : 0;

    /// <summary>
    /// Text-only form of the frame summary; it updates previousCounts just as the full summary
    /// does.
    /// </summary>
    private static IReadOnlyList<string> SummarizePreciseCoverage(
        string resultJson,
        IDictionary<string, int> previousCounts)
    {
        return FormatTopCoverageFrames(SummarizePreciseCoverageFrameDetails(resultJson, previousCounts));
    }

    /// <summary>
    /// Passes no script hashes, so every frame comes out with an empty ScriptSha256.
    /// </summary>
    private static IReadOnlyList<V8MainScriptCoverageFrame> SummarizePreciseCoverageFrameDetails(
        string resultJson,
        IDictionary<string, int> previousCounts)
    {
        return SummarizePreciseCoverageFrameDetailsCore(
            resultJson,
            previousCounts,
            new Dictionary<string, string>(StringComparer.Ordinal));
    }

    /// <summary>
    /// For each function of a script whose label counts as main, the count of its chosen range is
    /// compared with the count stored at the previous poll. For example, counts of 5, 8 and 8
    /// across three polls give deltas of 5, 3 and then no frame.
    /// </summary>
    private static IReadOnlyList<V8MainScriptCoverageFrame> SummarizePreciseCoverageFrameDetailsCore(
        string resultJson,
        IDictionary<string, int> previousCounts,
        IReadOnlyDictionary<string, string> scriptSha256ByScriptId)
    {
        using var document = JsonDocument.Parse(resultJson);
        if (!document.RootElement.TryGetProperty("result", out var result) || result.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        var deltas = new List<CoverageFunctionDelta>();
        foreach (var script in result.EnumerateArray())
        {
            var scriptId = ReadString(script, "scriptId", string.Empty);
            var scriptUrl = ReadString(script, "url", string.Empty);
            var scriptLabel = SafeScriptLabel(scriptUrl);
            // Scripts whose label lacks "main", or that have no functions array, are skipped.
            if (!IsMainScriptLabel(scriptLabel) ||
                !script.TryGetProperty("functions", out var functions) ||
                functions.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            var scriptSha256 = scriptSha256ByScriptId.TryGetValue(scriptId, out var resolvedSha256)
                ? resolvedSha256
                : string.Empty;
            foreach (var function in functions.EnumerateArray())
            {
                var coverageFunction = ReadFunctionCoverage(scriptLabel, scriptUrl, scriptId, scriptSha256, function);
                if (coverageFunction is null)
                {
                    continue;
                }

                // The key includes the offsets of the chosen range, so when a different range
                // becomes the busiest the key changes and its full count reads as the delta.
                var previousCount = previousCounts.TryGetValue(coverageFunction.Key, out var previous) ? previous : 0;
                // The current count is stored even when the delta is zero or negative; a count
                // that drops is never reported.
                previousCounts[coverageFunction.Key] = coverageFunction.Count;
                var delta = coverageFunction.Count - previousCount;
                if (delta > 0)
                {
                    deltas.Add(new CoverageFunctionDelta(coverageFunction, delta));
                }
            }
        }

        // Busiest first; equal deltas are ordered by their start offset.
        return deltas
            .OrderByDescending(item => item.Delta)
            .ThenBy(item => item.Function.StartOffset)
            .Select(item => new V8MainScriptCoverageFrame(
                item.Function.FunctionName,
                item.Function.ScriptLabel,
                item.Function.StartOffset,
                item.Function.EndOffset,
                item.Delta,
                item.Function.Count,
                item.Function.ScriptUrl,
                item.Function.ScriptId,
                item.Function.ScriptSha256))
            .ToArray();
    }

    /// <summary>
    /// Turns each function into a frame for its range with the largest positive delta, using the
    /// earlier start offset on ties, and drops functions that have no such range.
    /// </summary>
    private static IReadOnlyList<V8MainScriptCoverageFrame> SummarizePreciseCoverageFrameDetailsFromFunctions(
        IReadOnlyList<V8MainScriptCoverageFunction> functions)
    {
        return functions
            .Select(function =>
            {
                var changedRange = function.Ranges
                    .Where(range => range.Delta > 0)
                    .OrderByDescending(range => range.Delta)
                    .ThenBy(range => range.StartOffset)
                    .FirstOrDefault();
                return changedRange is null
                    ? null
                    : new V8MainScriptCoverageFrame(
                        function.FunctionName,
                        function.ScriptLabel,
                        changedRange.StartOffset,
                        changedRange.EndOffset,
                        changedRange.Delta,
                        changedRange.Count,
                        function.ScriptUrl,
                        function.ScriptId,
                        function.ScriptSha256);
            })
            .Where(frame => frame is not null)
            .Cast<V8MainScriptCoverageFrame>()
            .OrderByDescending(frame => frame.Delta)
            .ThenBy(frame => frame.StartOffset)
            .ToArray();
    }

    /// <summary>
    /// Passes no script hashes, so ScriptSha256 is empty on every function it returns.
    /// </summary>
    private static IReadOnlyList<V8MainScriptCoverageFunction> ReadPreciseCoverageFunctions(
        string resultJson,
        IDictionary<string, int> previousCounts)
    {
        return ReadPreciseCoverageFunctions(
            resultJson,
            previousCounts,
            new Dictionary<string, string>(StringComparer.Ordinal));
    }

    /// <summary>
    /// Same script filter as the frame summary, but every range of a function is tracked separately
    /// in previousCounts. The result is ordered by start offset and then by name.
    /// </summary>
    private static IReadOnlyList<V8MainScriptCoverageFunction> ReadPreciseCoverageFunctions(
        string resultJson,
        IDictionary<string, int> previousCounts,
        IReadOnlyDictionary<string, string> scriptSha256ByScriptId)
    {
        using var document = JsonDocument.Parse(resultJson);
        if (!document.RootElement.TryGetProperty("result", out var result) || result.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        var functions = new List<V8MainScriptCoverageFunction>();
        foreach (var script in result.EnumerateArray())
        {
            var scriptId = ReadString(script, "scriptId", string.Empty);
            var scriptUrl = ReadString(script, "url", string.Empty);
            var scriptLabel = SafeScriptLabel(scriptUrl);
            if (!IsMainScriptLabel(scriptLabel) ||
                !script.TryGetProperty("functions", out var functionProperty) ||
                functionProperty.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            var scriptSha256 = scriptSha256ByScriptId.TryGetValue(scriptId, out var resolvedSha256)
                ? resolvedSha256
                : string.Empty;
            foreach (var function in functionProperty.EnumerateArray())
            {
                var coverageFunction = ReadFunctionCoverageWithRanges(
                    scriptLabel,
                    scriptUrl,
                    scriptId,
                    scriptSha256,
                    function,
                    previousCounts);
                if (coverageFunction is not null)
                {
                    functions.Add(coverageFunction);
                }
            }
        }

        return functions
            .OrderBy(item => item.StartOffset)
            .ThenBy(item => item.FunctionName, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// At most 24 frames, busiest first and then by start offset.
    /// </summary>
    private static IReadOnlyList<string> FormatTopCoverageFrames(IReadOnlyList<V8MainScriptCoverageFrame> frames)
    {
        return frames
            .OrderByDescending(item => item.Delta)
            .ThenBy(item => item.StartOffset)
            .Take(MaxCoverageFrames)
            .Select(FormatCoverageFrame)
            .ToArray();
    }

    /// <summary>
    /// Picks the range with the highest cumulative count, with the earlier start winning ties. For
    /// example, ranges 0-100 with count 3 and 10-20 with count 7 give 10-20 with count 7. A
    /// function without a usable range gives null.
    /// </summary>
    private static CoverageFunction? ReadFunctionCoverage(
        string scriptLabel,
        string scriptUrl,
        string scriptId,
        string scriptSha256,
        JsonElement function)
    {
        if (!function.TryGetProperty("ranges", out var ranges) ||
            ranges.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var functionName = Limit(ReadString(function, "functionName", "(anonymous)"), 96);
        CoverageRange? selected = null;
        foreach (var range in ranges.EnumerateArray())
        {
            var startOffset = ReadInt(range, "startOffset");
            var endOffset = ReadInt(range, "endOffset");
            var count = ReadInt(range, "count");
            // ReadInt returns -1 for missing or non-integer fields, so this skips ranges it cannot
            // read.
            if (startOffset < 0 || endOffset < 0 || count < 0)
            {
                continue;
            }

            var candidate = new CoverageRange(startOffset, endOffset, count);
            selected = selected is null ||
                candidate.Count > selected.Count ||
                (candidate.Count == selected.Count && candidate.StartOffset < selected.StartOffset)
                ? candidate
                : selected;
        }

        return selected is null
            ? null
            : new CoverageFunction(
                scriptLabel,
                scriptUrl,
                scriptId,
                scriptSha256,
                functionName,
                selected.StartOffset,
                selected.EndOffset,
                selected.Count);
    }

    /// <summary>
    /// Keeps only the ranges whose count grew since the previous poll. For example, ranges 0-100
    /// with delta 2 and 10-20 with delta 1 give a function spanning 0-100, with the larger of their
    /// counts and both ranges in offset order.
    /// </summary>
    private static V8MainScriptCoverageFunction? ReadFunctionCoverageWithRanges(
        string scriptLabel,
        string scriptUrl,
        string scriptId,
        string scriptSha256,
        JsonElement function,
        IDictionary<string, int> previousCounts)
    {
        if (!function.TryGetProperty("ranges", out var ranges) ||
            ranges.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var functionName = Limit(ReadString(function, "functionName", "(anonymous)"), 96);
        var selected = new List<V8MainScriptCoverageRange>();
        foreach (var range in ranges.EnumerateArray())
        {
            var startOffset = ReadInt(range, "startOffset");
            var endOffset = ReadInt(range, "endOffset");
            var count = ReadInt(range, "count");
            if (startOffset < 0 || endOffset < 0 || count < 0)
            {
                continue;
            }

            // Unlike CoverageFunction.Key, this key has no script hash; it is made of the script
            // label, URL, id, function name and both offsets.
            var rangeKey = BuildCoverageRangeKey(scriptLabel, scriptUrl, scriptId, functionName, startOffset, endOffset);
            var previousCount = previousCounts.TryGetValue(rangeKey, out var previous) ? previous : 0;
            previousCounts[rangeKey] = count;
            var delta = count - previousCount;
            if (delta <= 0)
            {
                continue;
            }

            selected.Add(new V8MainScriptCoverageRange(startOffset, endOffset, count, delta));
        }

        if (selected.Count == 0)
        {
            return null;
        }

        return new V8MainScriptCoverageFunction(
            functionName,
            scriptLabel,
            scriptUrl,
            scriptId,
            selected.Min(range => range.StartOffset),
            selected.Max(range => range.EndOffset),
            selected.Max(range => range.Count),
            selected.OrderBy(range => range.StartOffset).ThenBy(range => range.EndOffset).ToArray(),
            scriptSha256);
    }

    /// <summary>
    /// Joins the parts with newlines, so a different value in any part yields a separate entry in
    /// the count table.
    /// </summary>
    private static string BuildCoverageRangeKey(
        string scriptLabel,
        string scriptUrl,
        string scriptId,
        string functionName,
        int startOffset,
        int endOffset)
    {
        return scriptLabel +
            "\n" +
            scriptUrl +
            "\n" +
            scriptId +
            "\n" +
            functionName +
            "\n" +
            startOffset.ToString(CultureInfo.InvariantCulture) +
            "\n" +
            endOffset.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A case-insensitive substring test, so any label containing "main", such as "main.js" or
    /// "MAIN.min.js", passes.
    /// </summary>
    private static bool IsMainScriptLabel(string scriptLabel)
    {
        return scriptLabel.Contains("main", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lists at most 12 targets as scope:label in ordinal order, or "(none)" when there are none.
    /// </summary>
    private static string FormatTargetSummary(IEnumerable<ProfileTarget> targets)
    {
        var visible = targets
            .Select(item => item.Scope + ":" + item.Label)
            .Order(StringComparer.Ordinal)
            .Take(12)
            .ToArray();
        return visible.Length == 0 ? "(none)" : string.Join(" | ", visible);
    }

    /// <summary>
    /// Adds one to each offset, so a frame covering offsets 0 to 42 with delta 5 and count 9 reads
    /// "name@label:offset=1-43 delta=5 count=9".
    /// </summary>
    private static string FormatCoverageFrame(V8MainScriptCoverageFrame coverageFrame)
    {
        return
            coverageFrame.FunctionName + "@" +
            coverageFrame.ScriptLabel + ":offset=" +
            (coverageFrame.StartOffset + 1).ToString(CultureInfo.InvariantCulture) + "-" +
            (coverageFrame.EndOffset + 1).ToString(CultureInfo.InvariantCulture) +
            " delta=" + coverageFrame.Delta.ToString(CultureInfo.InvariantCulture) +
            " count=" + coverageFrame.Count.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Builds "type:host/path", capped at 128 characters. It gives "child" when targetInfo is
    /// absent and the bare type when the URL is blank.
    /// </summary>
    private static string ReadTargetLabel(JsonElement root)
    {
        if (!root.TryGetProperty("targetInfo", out var targetInfo) || targetInfo.ValueKind != JsonValueKind.Object)
        {
            return "child";
        }

        var type = ReadString(targetInfo, "type", "target");
        var url = SafeTargetUrlLabel(ReadString(targetInfo, "url", string.Empty));
        return string.IsNullOrWhiteSpace(url)
            ? Limit(type, 128)
            : Limit(type + ":" + url, 128);
    }

    /// <summary>
    /// An absolute URL keeps only its host and path, so scheme, port, query and fragment are
    /// dropped. Other text is cut at the first ? or #. Both results are capped at 112 characters.
    /// </summary>
    private static string SafeTargetUrlLabel(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return string.Empty;
        }

        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return Limit(uri.Host + uri.AbsolutePath, 112);
        }

        var queryStart = url.IndexOfAny(['?', '#']);
        return Limit(queryStart >= 0 ? url[..queryStart] : url, 112);
    }

    /// <summary>
    /// Gives the fallback when the parent is not an object, or when the property is missing or JSON
    /// null.
    /// </summary>
    private static string ReadString(JsonElement parent, string propertyName, string fallback)
    {
        if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(propertyName, out var property))
        {
            return fallback;
        }

        return property.GetString() ?? fallback;
    }

    /// <summary>
    /// Gives -1 for a missing property or for a value that is not an Int32, and callers treat
    /// negative results as unusable.
    /// </summary>
    private static int ReadInt(JsonElement parent, string propertyName)
    {
        if (parent.ValueKind != JsonValueKind.Object ||
            !parent.TryGetProperty(propertyName, out var property) ||
            !property.TryGetInt32(out var value))
        {
            return -1;
        }

        return value;
    }

    /// <summary>
    /// For an absolute URL it takes the unescaped last path segment, for example "main.js" from
    /// ".../js/main.js?v=2", and falls back to the host when the path is empty. Other text keeps
    /// whatever follows the last slash or backslash.
    /// </summary>
    private static string SafeScriptLabel(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return "(anonymous)";
        }

        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            var trimmedPath = uri.AbsolutePath.TrimEnd('/');
            var slashIndex = trimmedPath.LastIndexOf('/');
            var fileName = slashIndex < 0 ? trimmedPath : trimmedPath[(slashIndex + 1)..];
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                return Limit(Uri.UnescapeDataString(fileName), 96);
            }

            return Limit(uri.Host, 96);
        }

        var separatorIndex = Math.Max(url.LastIndexOf('/'), url.LastIndexOf('\\'));
        var lastSegment = separatorIndex < 0 ? url : url[(separatorIndex + 1)..];
        return Limit(lastSegment, 96);
    }

    /// <summary>
    /// The budget is decremented on every call, so once 120 messages have been raised, later calls
    /// return without raising anything.
    /// </summary>
    private void ReportDiagnostic(string message)
    {
        if (Interlocked.Decrement(ref diagnosticBudget) < 0)
        {
            return;
        }

        DiagnosticMessage?.Invoke(this, new ObservedNetworkDiagnosticEventArgs(message, DateTimeOffset.Now));
    }

    /// <summary>
    /// Written to the Serilog static logger at Information level; it is not limited by the
    /// diagnostic budget.
    /// </summary>
    private static void ReportLifecycle(string message)
    {
        Log.Information("V8計装: {Message}", message);
    }

    /// <summary>
    /// Runs only outside a battle window. Each target is enabled and then disabled again, and the
    /// log reports how many enabled successfully out of the total.
    /// </summary>
    public async Task RunInstrumentationSelfTestAsync()
    {
        await gate.WaitAsync().ConfigureAwait(true);
        try
        {
            if (!attached)
            {
                ReportLifecycle("self-test skipped: not attached");
                return;
            }

            if (activeWindow is not null)
            {
                ReportLifecycle("self-test skipped: battle window active");
                return;
            }

            var enabledCount = 0;
            var total = 0;
            foreach (var target in targets.Values.ToArray())
            {
                total++;
                await TryEnableTargetInstrumentationAsync(target).ConfigureAwait(true);
                if (target.Enabled)
                {
                    enabledCount++;
                }

                await TryDisableTargetInstrumentationAsync(target).ConfigureAwait(true);
            }

            ReportLifecycle(
                "self-test: enable/disable round trip " +
                enabledCount.ToString(CultureInfo.InvariantCulture) +
                "/" +
                total.ToString(CultureInfo.InvariantCulture) +
                " targets");
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Blank input gives "(empty)". Longer input is cut and marked with "...", so the result can
    /// reach maxLength plus 3: a 100-character value with a limit of 96 gives 99 characters.
    /// </summary>
    private static string Limit(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "(empty)";
        }

        return value.Length <= maxLength ? value : value[..maxLength] + "...";
    }

    /// <summary>
    /// One battle window: its id, how and when it started on both clocks, the token that stops its
    /// poll loop, and the trace, which exists only when diagnostic capture tried to start one.
    /// </summary>
    private sealed record ActiveProfileWindow(
        int ProfileId,
        string StartRouteName,
        string StartKind,
        DateTimeOffset StartedAt,
        long StartedTimestamp,
        CancellationTokenSource PollCancellation)
    {
        public TraceCapture? Trace { get; set; }
    }

    /// <summary>
    /// The events of one trace as Tracing.dataCollected delivers them; events past the cap are only
    /// counted.
    /// </summary>
    private sealed class TraceCapture
    {
        /// <summary>
        /// Filled and read only under a lock on the owning TraceCapture.
        /// </summary>
        public List<V8ExecutionTraceEvent> Events { get; } = [];

        public int DroppedEventCount { get; set; }

        /// <summary>
        /// Set to true by Tracing.tracingComplete and to false by a failed start. Continuations run
        /// asynchronously, so the event handler does not resume CompleteTracingAsync inline.
        /// </summary>
        public TaskCompletionSource<bool> Completed { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// What one coverage poll of a target gives: the text frames, the frames and the function
    /// ranges executed since the previous poll.
    /// </summary>
    internal sealed record CoveragePollSummary(
        IReadOnlyList<string> Frames,
        IReadOnlyList<V8MainScriptCoverageFrame> FrameDetails,
        IReadOnlyList<V8MainScriptCoverageFunction> Functions);

    internal sealed record DrainTargetCandidate(string SessionId, string Label);

    internal sealed record DrainTargetResult(string SessionId, string Label, bool HasNonEmptyBattleObservation);

    /// <summary>
    /// A full scan lists every candidate. A non-full selection holds either the active session
    /// alone or no ids, the latter being a back-off skip in which nothing is evaluated.
    /// </summary>
    internal sealed record DrainTargetSelection(
        IReadOnlyList<string> SessionIds,
        bool FullScan,
        IReadOnlyList<string> StateMessages);

    /// <summary>
    /// Chooses which child sessions a drain evaluation should query. Once a session returns
    /// observations only that session is polled, with a full scan forced after navigation, attach,
    /// detach, heartbeat, too many empty answers or a missing active session.
    /// </summary>
    internal sealed class DrainTargetTracker
    {
        private readonly int emptyResponseRescanThreshold;
        private readonly int heartbeatFullScanInterval;
        private readonly List<string> pendingStateMessages = [];
        private string? activeSessionId;
        private int activeEmptyResponseCount;
        private int activePollsSinceFullScan;
        /// <summary>
        /// Starts set, so the first selection is always a full scan.
        /// </summary>
        private string? pendingFullScanReason = "initial";
        /// <summary>
        /// Back-off while no target is active: the streak caps at 5, and the skip count is two to
        /// the power of the streak minus one.
        /// </summary>
        private int noActiveTargetScanStreak;
        private int noActiveTargetSkipRemaining;

        public DrainTargetTracker(int emptyResponseRescanThreshold, int heartbeatFullScanInterval)
        {
            this.emptyResponseRescanThreshold = emptyResponseRescanThreshold;
            this.heartbeatFullScanInterval = heartbeatFullScanInterval;
        }

        public string? ActiveSessionId => activeSessionId;

        /// <summary>
        /// Order of checks: no candidates, a vanished active session, a pending reason, back-off
        /// while no session is active, the heartbeat, and finally the active session alone.
        /// </summary>
        public DrainTargetSelection SelectTargets(IReadOnlyList<DrainTargetCandidate> candidates)
        {
            var stateMessages = DrainPendingStateMessages();
            // With no candidates the active state is reset and an empty full scan is returned,
            // leaving any pending reason for the next call.
            if (candidates.Count == 0)
            {
                activeSessionId = null;
                activeEmptyResponseCount = 0;
                activePollsSinceFullScan = 0;
                return new DrainTargetSelection([], FullScan: true, stateMessages);
            }

            if (activeSessionId is not null &&
                !candidates.Any(candidate => string.Equals(candidate.SessionId, activeSessionId, StringComparison.Ordinal)))
            {
                activeSessionId = null;
                activeEmptyResponseCount = 0;
                pendingFullScanReason = "active-target-missing";
            }

            var rescanReason = pendingFullScanReason;
            if (string.IsNullOrEmpty(rescanReason) && activeSessionId is null)
            {
                // Skipped calls return no ids. For example, successive calls with no active target
                // run as scan, skip 1, scan, skip 3, scan, skip 7, and so on up to 31 skips
                // between scans.
                if (noActiveTargetSkipRemaining > 0)
                {
                    noActiveTargetSkipRemaining--;
                    return new DrainTargetSelection([], FullScan: false, stateMessages);
                }

                noActiveTargetScanStreak = Math.Min(noActiveTargetScanStreak + 1, 5);
                noActiveTargetSkipRemaining = (1 << noActiveTargetScanStreak) - 1;
                rescanReason = "no-active-target";
            }

            // Reached only while a session is active; after 120 active-only selections, the next
            // selection scans everything again.
            if (string.IsNullOrEmpty(rescanReason) && activePollsSinceFullScan >= heartbeatFullScanInterval)
            {
                rescanReason = "heartbeat";
            }

            if (!string.IsNullOrEmpty(rescanReason))
            {
                // Starting a full scan consumes the pending reason and restarts the heartbeat
                // count.
                pendingFullScanReason = null;
                activePollsSinceFullScan = 0;
                stateMessages.Add(
                    "rescan reason=" + rescanReason +
                    " targets=" + candidates.Count.ToString(CultureInfo.InvariantCulture));
                return new DrainTargetSelection(
                    candidates.Select(candidate => candidate.SessionId).ToArray(),
                    FullScan: true,
                    stateMessages);
            }

            var active = candidates.FirstOrDefault(candidate =>
                string.Equals(candidate.SessionId, activeSessionId, StringComparison.Ordinal));
            // Falls back to a full scan, as the earlier missing-session check does, whenever the
            // active session is not among the candidates.
            if (active is null)
            {
                activeSessionId = null;
                activeEmptyResponseCount = 0;
                pendingFullScanReason = "active-target-missing";
                stateMessages.Add(
                    "rescan reason=active-target-missing" +
                    " targets=" + candidates.Count.ToString(CultureInfo.InvariantCulture));
                return new DrainTargetSelection(
                    candidates.Select(candidate => candidate.SessionId).ToArray(),
                    FullScan: true,
                    stateMessages);
            }

            // Counts active-only selections towards the heartbeat.
            activePollsSinceFullScan++;
            return new DrainTargetSelection([active.SessionId], FullScan: false, stateMessages);
        }

        /// <summary>
        /// The first non-empty result, in scan order, becomes or stays the active session.
        /// Otherwise an empty answer from the active session counts towards the threshold, and at
        /// 60 consecutive empty answers it is dropped and a full scan is scheduled.
        /// </summary>
        public IReadOnlyList<string> ApplyResults(
            DrainTargetSelection selection,
            IReadOnlyList<DrainTargetResult> results)
        {
            var messages = new List<string>();
            var completeInitialStateResult = results.FirstOrDefault(result => result.HasNonEmptyBattleObservation);
            if (completeInitialStateResult is not null)
            {
                messages.AddRange(ObserveNonEmptyTarget(
                    completeInitialStateResult.SessionId,
                    completeInitialStateResult.Label,
                    selection.FullScan ? "full-scan" : "active-drain"));
                // Full scans restart the heartbeat count whether or not any target answered.
                if (selection.FullScan)
                {
                    activePollsSinceFullScan = 0;
                }

                return messages;
            }

            var activeResult = activeSessionId is null
                ? null
                : results.FirstOrDefault(result => string.Equals(result.SessionId, activeSessionId, StringComparison.Ordinal));
            if (activeResult is not null)
            {
                activeEmptyResponseCount++;
                if (activeEmptyResponseCount >= emptyResponseRescanThreshold)
                {
                    messages.Add(
                        "rescan-requested reason=active-empty" +
                        " target=" + activeResult.Label +
                        " empty=" + activeEmptyResponseCount.ToString(CultureInfo.InvariantCulture));
                    activeSessionId = null;
                    activeEmptyResponseCount = 0;
                    activePollsSinceFullScan = 0;
                    pendingFullScanReason = "active-empty";
                }
            }

            if (selection.FullScan)
            {
                activePollsSinceFullScan = 0;
            }
            return messages;
        }

        /// <summary>
        /// Resets the empty count, any pending full scan and the back-off. It returns a message
        /// only when the active session actually changes, and an empty session id changes nothing.
        /// </summary>
        public IReadOnlyList<string> ObserveNonEmptyTarget(string sessionId, string? label, string reason)
        {
            if (string.IsNullOrEmpty(sessionId))
            {
                return [];
            }

            activeEmptyResponseCount = 0;
            pendingFullScanReason = null;
            noActiveTargetScanStreak = 0;
            noActiveTargetSkipRemaining = 0;
            if (string.Equals(activeSessionId, sessionId, StringComparison.Ordinal))
            {
                return [];
            }

            activePollsSinceFullScan = 0;
            activeSessionId = sessionId;
            return ["active-target target=" + (string.IsNullOrWhiteSpace(label) ? "(session)" : label) + " reason=" + reason];
        }

        /// <summary>
        /// Keeps the current active session while scheduling a logged full scan.
        /// </summary>
        public void RequestFullScan(string reason)
        {
            ResetForFullScan(reason, clearActiveTarget: false, logRequest: true);
        }

        /// <summary>
        /// A blank reason is recorded as "requested", and the back-off streak is reset so that the
        /// scan happens on the next selection.
        /// </summary>
        public void ResetForFullScan(string reason, bool clearActiveTarget, bool logRequest)
        {
            if (clearActiveTarget)
            {
                activeSessionId = null;
                activeEmptyResponseCount = 0;
            }

            activePollsSinceFullScan = 0;
            noActiveTargetScanStreak = 0;
            noActiveTargetSkipRemaining = 0;
            pendingFullScanReason = string.IsNullOrWhiteSpace(reason) ? "requested" : reason;
            if (logRequest)
            {
                pendingStateMessages.Add("rescan-requested reason=" + pendingFullScanReason);
            }
        }

        /// <summary>
        /// Drops the session only when it is the active one, and always schedules a logged full
        /// scan.
        /// </summary>
        public void ForgetTarget(string sessionId, string reason)
        {
            if (string.Equals(activeSessionId, sessionId, StringComparison.Ordinal))
            {
                activeSessionId = null;
                activeEmptyResponseCount = 0;
            }

            ResetForFullScan(reason, clearActiveTarget: false, logRequest: true);
        }

        /// <summary>
        /// Queued request messages are returned once, at the start of the next SelectTargets call.
        /// </summary>
        private List<string> DrainPendingStateMessages()
        {
            if (pendingStateMessages.Count == 0)
            {
                return [];
            }

            var drained = pendingStateMessages.ToList();
            pendingStateMessages.Clear();
            return drained;
        }
    }

    /// <summary>
    /// Per-session state, read and changed under the gate by every caller except the drain
    /// selection helpers, which work on a snapshot.
    /// </summary>
    private sealed class ProfileTarget
    {
        public ProfileTarget(string sessionId, int targetIndex, string rawLabel)
        {
            SessionId = sessionId;
            TargetIndex = targetIndex;
            RawLabel = rawLabel;
        }

        public string SessionId { get; }

        public int TargetIndex { get; }

        /// <summary>
        /// Replaced by EnsureObservationTargetAsync when a later attach reports a different,
        /// non-blank label.
        /// </summary>
        public string RawLabel { get; set; }

        /// <summary>
        /// Set once Runtime is enabled and the binding registration did not throw past
        /// TryRegisterBattleObservationBindingAsync.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// True while the target takes part in the open window; the poll loop only polls targets
        /// that are both running and covered.
        /// </summary>
        public bool Running { get; set; }

        /// <summary>
        /// True from a successful start of precise coverage until TryStopCoverageAsync; it decides
        /// which targets get the final "stop" poll.
        /// </summary>
        public bool CoverageActive { get; set; }

        /// <summary>
        /// Cumulative counts of the last coverage poll, by function and by range, so each poll
        /// reports only what ran since the previous one.
        /// </summary>
        public Dictionary<string, int> FunctionCounts { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Keyed by BuildCoverageRangeKey and updated by ReadFunctionCoverageWithRanges.
        /// </summary>
        public Dictionary<string, int> RangeCounts { get; } = new(StringComparer.Ordinal);

        public string Scope => string.IsNullOrEmpty(SessionId) ? RootTargetLabel : "child";

        /// <summary>
        /// The root shows its raw label, "root" as registered. Children are prefixed with their
        /// index, for example "#2 iframe:host/path".
        /// </summary>
        public string Label => string.IsNullOrEmpty(SessionId)
            ? RawLabel
            : "#" + TargetIndex.ToString(CultureInfo.InvariantCulture) + " " + RawLabel;
    }

    private sealed record CoverageRange(int StartOffset, int EndOffset, int Count);

    private sealed record CoverageFunction(
        string ScriptLabel,
        string ScriptUrl,
        string ScriptId,
        string ScriptSha256,
        string FunctionName,
        int StartOffset,
        int EndOffset,
        int Count)
    {
        /// <summary>
        /// Includes the script hash and the offsets of the chosen range, so the same function
        /// counts as a new entry whenever its chosen range changes.
        /// </summary>
        public string Key => ScriptLabel + "\n" + ScriptUrl + "\n" + ScriptId + "\n" + ScriptSha256 + "\n" + FunctionName + "\n" +
            StartOffset.ToString(CultureInfo.InvariantCulture) + "\n" + EndOffset.ToString(CultureInfo.InvariantCulture);
    }

    private sealed record CoverageFunctionDelta(CoverageFunction Function, int Delta);
}
