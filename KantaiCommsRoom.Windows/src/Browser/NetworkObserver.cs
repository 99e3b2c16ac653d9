/*
 * Watches WebView2 network traffic through two channels and passes masked results upward as
 * events. Chrome DevTools Protocol events do two things: they capture kcsapi request bodies, which
 * are sanitized, redacted and queued per route, and they track image request ids until loading
 * ends; auto-attach extends this to child sessions. WebResourceResponseReceived reads kcsapi
 * response bodies and pairs each with the oldest queued request of the same route; it also feeds
 * the map resource cache, the image cache notifications and game client version detection.
 * AttachAsync must run before anything is observed. Shared dictionaries sit behind three locks
 * because handlers run on the UI thread and, after ConfigureAwait(false), on pool threads.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using KantaiCommsRoom.Core.Browser;
using KantaiCommsRoom.Core.Security.Redaction;
using KantaiCommsRoom.Core.Security.Sanitizer;
using Microsoft.Web.WebView2.Core;
using System.Text.Json;

namespace KantaiCommsRoom.Windows.Browser;

/// <summary>
/// WebView2のCDPとWebResourceResponseReceived双方からkcsapi通信を観測する。
/// 観測した生データはこの層で機微情報をマスキングしてから上位層へ流す。
/// </summary>
public sealed class NetworkObserver : IAsyncDisposable
{
    /// <summary>
    /// A URL refreshed again less than this long after its last refresh is skipped. Example:
    /// refreshes at 0 s and 2 s collapse into one, while 3 s passes because the check is strictly
    /// less than.
    /// </summary>
    private static readonly TimeSpan ImageRefreshDedupWindow = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Cap on imageRequestUrls; when reached, the whole map is cleared rather than trimmed, so
    /// pending image ids seen before that point are dropped.
    /// </summary>
    private const int MaxTrackedImageRequests = 4096;
    /// <summary>
    /// maxPostDataSize is the CDP limit for post data sent inline in Network.requestWillBeSent;
    /// bodies above 8192 bytes arrive without postData and must be fetched with
    /// Network.getRequestPostData.
    /// </summary>
    private const string NetworkEnableParameters = """{"maxPostDataSize":8192}""";
    /// <summary>
    /// flatten=true lets child targets be addressed by sessionId on the same connection;
    /// waitForDebuggerOnStart=false keeps new targets from pausing while they wait for a debugger.
    /// </summary>
    private const string TargetAutoAttachParameters = """{"autoAttach":true,"waitForDebuggerOnStart":false,"flatten":true}""";

    private readonly CoreWebView2 coreWebView;
    private readonly ReceivedImageCache? imageCache;
    private readonly MapResourceCache? mapResourceCache;
    private readonly ResponseClassifier classifier = new();
    private readonly RequestBodySanitizer requestBodySanitizer = new();
    private readonly Redactor redactor = new();
    private readonly GameClientVersionUpdateTracker gameClientVersionTracker = new();
    private CoreWebView2DevToolsProtocolEventReceiver? requestWillBeSentReceiver;
    private CoreWebView2DevToolsProtocolEventReceiver? responseReceivedReceiver;
    private CoreWebView2DevToolsProtocolEventReceiver? loadingFinishedReceiver;
    private CoreWebView2DevToolsProtocolEventReceiver? loadingFailedReceiver;
    private CoreWebView2DevToolsProtocolEventReceiver? targetAttachedReceiver;
    private CoreWebView2DevToolsProtocolEventReceiver? targetDetachedReceiver;
    /// <summary>
    /// Guards imageRequestUrls, which responseReceived fills and loadingFinished or loadingFailed
    /// empty.
    /// </summary>
    private readonly object imageRequestLock = new();
    /// <summary>
    /// Guards both observedRequestsByRoute and postDataEnabledSessions, though the two are
    /// otherwise unrelated.
    /// </summary>
    private readonly object requestBodyLock = new();
    private readonly PendingImageCacheNotifications pendingImageCacheNotifications = new();
    /// <summary>
    /// Maps a CDP request to its image URL between responseReceived and loadingFinished; the key
    /// includes the session because request ids are only unique within one session (root uses the
    /// empty string).
    /// </summary>
    private readonly Dictionary<(string SessionId, string RequestId), string> imageRequestUrls = new();
    private readonly object recentImageRefreshLock = new();
    /// <summary>
    /// Last refresh time per raw image URL, used only by QueueBrowserCacheImageRefresh for the
    /// dedup window.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> recentImageRefreshes = new(StringComparer.Ordinal);
    /// <summary>
    /// FIFO of sanitized request evidence per route name, filled by the CDP request path and
    /// consumed by the WebView2 response path.
    /// </summary>
    private readonly Dictionary<string, Queue<ObservedRequestEvidence>> observedRequestsByRoute = new(StringComparer.Ordinal);
    /// <summary>
    /// Counts status-200 responses whose URL the image cache accepts; written with Interlocked and
    /// read with Volatile, so callers on any thread see the current count.
    /// </summary>
    private int observedImageEligibleCount;
    /// <summary>
    /// Decremented on each call; only the first 32 post data diagnostics, and below the first 80
    /// CDP event diagnostics, are logged for the lifetime of the instance.
    /// </summary>
    private int postDataDiagnosticBudget = 32;
    private int cdpEventDiagnosticBudget = 80;
    // 子セッション側でNetwork.requestWillBeSentを受信するにはTarget.setAutoAttach(flatten=true)後に
    // 子セッションごとのNetwork.enable(sessionId)が必要。同一セッションへの二重送信を避けるため記録する。
    private readonly HashSet<string> postDataEnabledSessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Set only at the end of AttachAsync, even when both CDP setup blocks failed, because the
    /// WebView2 event path still works on its own.
    /// </summary>
    private bool attached;
    /// <summary>
    /// Suppresses repeated warnings while loading events keep failing; a successful loadingFinished
    /// or loadingFailed clears it.
    /// </summary>
    private bool loadingEventFailureLogged;

    /// <summary>
    /// Volatile read pairs with the Interlocked increment in OnWebResourceResponseReceived.
    /// </summary>
    public int ObservedImageEligibleCount => Volatile.Read(ref observedImageEligibleCount);

    public NetworkObserver(
        CoreWebView2 coreWebView,
        ReceivedImageCache? imageCache = null,
        MapResourceCache? mapResourceCache = null)
    {
        this.coreWebView = coreWebView;
        this.imageCache = imageCache;
        this.mapResourceCache = mapResourceCache;

        // Subscribes at construction rather than in AttachAsync, so pending image notifications
        // can resolve as soon as the cache refreshes; DisposeAsync removes the handler.
        if (imageCache is not null)
        {
            imageCache.IndexRefreshed += OnImageCacheIndexRefreshed;
        }
    }

    /// <summary>
    /// Each event is raised synchronously on the thread the raising handler runs on, which after a
    /// ConfigureAwait(false) await may be a pool thread instead of the UI thread.
    /// </summary>
    public event EventHandler<ObservedWebResponseEventArgs>? ObservedResponse;
    public event EventHandler<ObservedGameClientVersionEventArgs>? GameClientVersionObserved;
    public event EventHandler<ObservedNetworkRouteEventArgs>? ObservedRoute;
    public event EventHandler<ObservedResponseBodyFetchFailedEventArgs>? ResponseBodyFetchFailed;
    public event EventHandler<ObservedNetworkDiagnosticEventArgs>? DiagnosticMessage;
    public event EventHandler<ObservedImageCachedEventArgs>? ImageCached;

    public async Task AttachAsync()
    {
        // A second call returns at once; only a call that reached the end of the method sets the
        // flag.
        if (attached)
        {
            return;
        }

        // Subscribed first and outside both try blocks, so responses are still observed if every
        // CDP call below fails.
        coreWebView.WebResourceResponseReceived += OnWebResourceResponseReceived;

        try
        {
            requestWillBeSentReceiver = coreWebView.GetDevToolsProtocolEventReceiver(
                "Network.requestWillBeSent");
            requestWillBeSentReceiver.DevToolsProtocolEventReceived += OnRequestWillBeSent;
            responseReceivedReceiver = coreWebView.GetDevToolsProtocolEventReceiver(
                "Network.responseReceived");
            responseReceivedReceiver.DevToolsProtocolEventReceived += OnResponseReceived;
            loadingFinishedReceiver = coreWebView.GetDevToolsProtocolEventReceiver(
                "Network.loadingFinished");
            loadingFinishedReceiver.DevToolsProtocolEventReceived += OnLoadingFinished;
            loadingFailedReceiver = coreWebView.GetDevToolsProtocolEventReceiver(
                "Network.loadingFailed");
            loadingFailedReceiver.DevToolsProtocolEventReceived += OnLoadingFailed;
            // Handlers are attached before Network.enable so no event sent right after enabling is
            // missed.
            await coreWebView.CallDevToolsProtocolMethodAsync("Network.enable", NetworkEnableParameters);
            DiagnosticMessage?.Invoke(this, new ObservedNetworkDiagnosticEventArgs(
                "CDP Network.enable OK",
                DateTimeOffset.Now));
        }
        catch (Exception ex)
        {
            // Unsubscribes whatever was wired before the failure and nulls the fields;
            // DisposeAsync later uses a non-null responseReceivedReceiver to decide whether
            // Network.disable is needed.
            if (requestWillBeSentReceiver is not null)
            {
                requestWillBeSentReceiver.DevToolsProtocolEventReceived -= OnRequestWillBeSent;
                requestWillBeSentReceiver = null;
            }

            if (responseReceivedReceiver is not null)
            {
                responseReceivedReceiver.DevToolsProtocolEventReceived -= OnResponseReceived;
                responseReceivedReceiver = null;
            }

            if (loadingFinishedReceiver is not null)
            {
                loadingFinishedReceiver.DevToolsProtocolEventReceived -= OnLoadingFinished;
                loadingFinishedReceiver = null;
            }

            if (loadingFailedReceiver is not null)
            {
                loadingFailedReceiver.DevToolsProtocolEventReceived -= OnLoadingFailed;
                loadingFailedReceiver = null;
            }

            // Only the exception type name is reported; the two CDP blocks are independent, so
            // auto-attach is still tried after this failure.
            DiagnosticMessage?.Invoke(this, new ObservedNetworkDiagnosticEventArgs(
                $"CDP Network.enable failed: {ex.GetType().Name}",
                DateTimeOffset.Now));
        }

        try
        {
            // Child sessions announced here get their own Network.enable in
            // OnTargetAttachedToTarget; without this, request events of child targets are never
            // seen.
            targetAttachedReceiver = coreWebView.GetDevToolsProtocolEventReceiver(
                "Target.attachedToTarget");
            targetAttachedReceiver.DevToolsProtocolEventReceived += OnTargetAttachedToTarget;
            targetDetachedReceiver = coreWebView.GetDevToolsProtocolEventReceiver(
                "Target.detachedFromTarget");
            targetDetachedReceiver.DevToolsProtocolEventReceived += OnTargetDetachedFromTarget;
            await coreWebView.CallDevToolsProtocolMethodAsync(
                "Target.setAutoAttach",
                TargetAutoAttachParameters);
            DiagnosticMessage?.Invoke(this, new ObservedNetworkDiagnosticEventArgs(
                "CDP Target.setAutoAttach OK",
                DateTimeOffset.Now));
        }
        catch (Exception ex)
        {
            // Same rollback as above, for the target receivers only.
            if (targetAttachedReceiver is not null)
            {
                targetAttachedReceiver.DevToolsProtocolEventReceived -= OnTargetAttachedToTarget;
                targetAttachedReceiver = null;
            }

            if (targetDetachedReceiver is not null)
            {
                targetDetachedReceiver.DevToolsProtocolEventReceived -= OnTargetDetachedFromTarget;
                targetDetachedReceiver = null;
            }

            DiagnosticMessage?.Invoke(this, new ObservedNetworkDiagnosticEventArgs(
                $"CDP Target.setAutoAttach failed: {ex.GetType().Name}",
                DateTimeOffset.Now));
        }

        DiagnosticMessage?.Invoke(this, new ObservedNetworkDiagnosticEventArgs(
            "WebView2 WebResourceResponseReceived enabled",
            DateTimeOffset.Now));
        attached = true;
    }

    public async ValueTask DisposeAsync()
    {
        if (imageCache is not null)
        {
            imageCache.IndexRefreshed -= OnImageCacheIndexRefreshed;
        }

        try
        {
            // Receiver fields are left set after unsubscribing; a later AttachAsync is blocked
            // anyway until attached is cleared at the end.
            if (requestWillBeSentReceiver is not null)
            {
                requestWillBeSentReceiver.DevToolsProtocolEventReceived -= OnRequestWillBeSent;
            }

            if (responseReceivedReceiver is not null)
            {
                responseReceivedReceiver.DevToolsProtocolEventReceived -= OnResponseReceived;
            }

            if (loadingFinishedReceiver is not null)
            {
                loadingFinishedReceiver.DevToolsProtocolEventReceived -= OnLoadingFinished;
            }

            if (loadingFailedReceiver is not null)
            {
                loadingFailedReceiver.DevToolsProtocolEventReceived -= OnLoadingFailed;
            }

            if (targetAttachedReceiver is not null)
            {
                targetAttachedReceiver.DevToolsProtocolEventReceived -= OnTargetAttachedToTarget;
            }

            if (targetDetachedReceiver is not null)
            {
                targetDetachedReceiver.DevToolsProtocolEventReceived -= OnTargetDetachedFromTarget;
            }

            coreWebView.WebResourceResponseReceived -= OnWebResourceResponseReceived;
        }
        catch (InvalidOperationException)
        {
            // WebView2環境が破棄済みの場合は購読解除を無視する
        }

        // responseReceivedReceiver is non-null only when the Network.enable block in AttachAsync
        // completed, so disable is sent only for a root session that was enabled.
        if (attached && responseReceivedReceiver is not null)
        {
            try
            {
                await coreWebView.CallDevToolsProtocolMethodAsync("Network.disable", "{}");
            }
            catch (InvalidOperationException)
            {
                // 破棄済みの場合は無視する
            }
            catch (COMException)
            {
                // WebView2側が既に利用できない場合は無視する
            }
        }

        // Clearing the flag lets AttachAsync run again, which re-creates all receivers.
        attached = false;
    }

    /// <summary>
    /// 新規子ターゲットのアタッチを検知し、当該セッションでNetwork.enableを送る。
    /// </summary>
    private async void OnTargetAttachedToTarget(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
    {
        try
        {
            // The sessionId in the event parameters names the new child session, unlike
            // e.SessionId used in the Network handlers.
            using var json = JsonDocument.Parse(e.ParameterObjectAsJson);
            var sessionId = json.RootElement.TryGetProperty("sessionId", out var s)
                ? s.GetString()
                : null;
            if (string.IsNullOrEmpty(sessionId))
            {
                return;
            }

            // ConfigureAwait(true) resumes on the captured context, keeping WebView2 calls after
            // the await on it.
            await EnsureChildSessionNetworkAsync(sessionId).ConfigureAwait(true);
        }
        catch
        {
            // 子ターゲット制御応答の取得・解析失敗は主観測に影響しないよう握り潰す
        }
    }

    private void OnTargetDetachedFromTarget(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
    {
        try
        {
            // A missing sessionId yields null, which TryRemovePostDataEnabledSession ignores.
            using var json = JsonDocument.Parse(e.ParameterObjectAsJson);
            var sessionId = json.RootElement.TryGetProperty("sessionId", out var s)
                ? s.GetString()
                : null;
            // 子セッションが離脱した時、対応する有効化済み記録を破棄する
            lock (requestBodyLock)
            {
                // Removing the record means a session that attaches again under the same id
                // receives Network.enable again.
                TryRemovePostDataEnabledSession(postDataEnabledSessions, sessionId);
            }
        }
        catch
        {
            // 過去記録の掃除失敗も主観測には影響しない
        }
    }

    private async void OnRequestWillBeSent(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
    {
        try
        {
            // CDP events from the root target carry no session id; the empty string marks the root
            // in every session-keyed lookup.
            var sessionId = e.SessionId ?? string.Empty;
            using var json = JsonDocument.Parse(e.ParameterObjectAsJson);
            var root = json.RootElement;
            if (!root.TryGetProperty("request", out var requestElement))
            {
                return;
            }

            var rawUrl = requestElement.TryGetProperty("url", out var u) ? u.GetString() : null;
            // Non-kcsapi requests stop here, before classification and before any diagnostic
            // budget is spent.
            if (!IsKcsapiUrl(rawUrl))
            {
                return;
            }

            var requestId = root.TryGetProperty("requestId", out var ri) ? ri.GetString() : null;
            var inlinePostData = requestElement.TryGetProperty("postData", out var pd)
                ? pd.GetString()
                : null;
            var classification = classifier.Classify(rawUrl);
            ReportCdpEventDiagnostic("requestWillBeSent", classification.RouteName, sessionId);
            // Only routes whose response body will be read need request evidence, since evidence
            // is consumed solely by the WebView2 body path.
            if (!classification.ShouldFetchBody)
            {
                return;
            }

            // Also covers child sessions whose attach event came before this handler was wired;
            // for the root (empty id) it is a no-op.
            await EnsureChildSessionNetworkAsync(sessionId).ConfigureAwait(true);
            // Source label for the diagnostic: inline when postData came with the event, fetched
            // or fetch-failed after a getRequestPostData attempt, none when nothing was inline and
            // no requestId was available.
            var source = string.IsNullOrEmpty(inlinePostData) ? "none" : "inline";
            var requestBodyForParse = inlinePostData;
            // A fetch is only tried when the body was not inline, typically because it exceeded
            // maxPostDataSize.
            if (string.IsNullOrEmpty(requestBodyForParse) && !string.IsNullOrEmpty(requestId))
            {
                requestBodyForParse = await TryFetchRequestPostDataAsync(sessionId, requestId)
                    .ConfigureAwait(true);
                source = string.IsNullOrEmpty(requestBodyForParse) ? "fetch-failed" : "fetched";
            }

            ReportPostDataDiagnostic(classification.RouteName, sessionId, source);

            // With no body there is nothing to sanitize, so no evidence is queued and the matching
            // response later gets null request data.
            if (string.IsNullOrEmpty(requestBodyForParse))
            {
                return;
            }

            var observedAt = DateTimeOffset.Now;
            // Evidence is queued whether or not sanitizing succeeds; the record's Request slot
            // accepts null, and the redacted raw body is kept alongside it.
            requestBodySanitizer.TrySanitize(
                classification,
                requestBodyForParse,
                observedAt,
                out var sanitizedRequest);
            var evidence = new ObservedRequestEvidence(
                sanitizedRequest,
                Truncate(redactor.Redact(requestBodyForParse)));
            lock (requestBodyLock)
            {
                if (!observedRequestsByRoute.TryGetValue(classification.RouteName, out var queue))
                {
                    queue = new Queue<ObservedRequestEvidence>();
                    observedRequestsByRoute[classification.RouteName] = queue;
                }

                queue.Enqueue(evidence);
                // Keeps the newest 16 entries per route; when a 17th is enqueued the oldest one is
                // discarded, so a response can only pair with one of the last 16 requests.
                while (queue.Count > 16)
                {
                    queue.Dequeue();
                }
            }
        }
        catch
        {
            // 主観測層の例外で観測全体が停止しないよう握り潰す
        }
    }

    private async Task<string?> TryFetchRequestPostDataAsync(string sessionId, string requestId)
    {
        try
        {
            // The anonymous object serializes to an object whose single property is requestId, as
            // the CDP method expects.
            var parameters = System.Text.Json.JsonSerializer.Serialize(new { requestId });
            // The root session (empty id) uses the plain call; child sessions must be addressed
            // through the session-specific call.
            var json = string.IsNullOrEmpty(sessionId)
                ? await coreWebView.CallDevToolsProtocolMethodAsync("Network.getRequestPostData", parameters).ConfigureAwait(true)
                : await coreWebView.CallDevToolsProtocolMethodForSessionAsync(sessionId, "Network.getRequestPostData", parameters).ConfigureAwait(true);
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            // Any failure, including a missing postData property or a parse error, ends as null
            // and is reported upstream as fetch-failed.
            return doc.RootElement.TryGetProperty("postData", out var value) ? value.GetString() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 当該セッションでNetwork.enableを1回だけ送る。null/空、または送出済みなら何もしない。
    /// </summary>
    private async Task EnsureChildSessionNetworkAsync(string sessionId)
    {
        if (string.IsNullOrEmpty(sessionId))
        {
            return;
        }

        bool added;
        lock (requestBodyLock)
        {
            // The id is recorded under the lock before the send, so concurrent callers for one
            // session send Network.enable once; a failed send leaves the id recorded, so it is not
            // retried until the session detaches.
            added = postDataEnabledSessions.Add(sessionId);
        }

        if (!added)
        {
            return;
        }

        try
        {
            await coreWebView.CallDevToolsProtocolMethodForSessionAsync(
                sessionId,
                "Network.enable",
                NetworkEnableParameters).ConfigureAwait(true);
        }
        catch
        {
            // 子ターゲットが既に外れている等の失敗は観測外のため無視する
        }
    }

    /// <summary>
    /// detach時などに過去記録を破棄する。対象外（null/空）の指定や未記録セッションなら副作用なし。
    /// </summary>
    private static bool TryRemovePostDataEnabledSession(ISet<string> sessions, string? sessionId)
        => !string.IsNullOrEmpty(sessionId) && sessions.Remove(sessionId);

    private void ReportPostDataDiagnostic(string routeName, string? sessionId, string source)
    {
        // Decrement first, then test: with a budget of 32 the first 32 calls see 31 down to 0 and
        // log, and the 33rd sees -1 and returns.
        if (Interlocked.Decrement(ref postDataDiagnosticBudget) < 0)
        {
            return;
        }

        // An empty or null session id means the event came from the root target.
        var scope = string.IsNullOrEmpty(sessionId) ? "root" : "child";
        Serilog.Log.Information("CDP postData {Source} ({Scope}) {Route}",
            source,
            scope,
            routeName);
    }

    private void ReportCdpEventDiagnostic(string eventName, string routeName, string? sessionId)
    {
        // Same budget scheme as ReportPostDataDiagnostic, allowing 80 log lines.
        if (Interlocked.Decrement(ref cdpEventDiagnosticBudget) < 0)
        {
            return;
        }

        var scope = string.IsNullOrEmpty(sessionId) ? "root" : "child";
        Serilog.Log.Information("CDP event {Event} ({Scope}) {Route}", eventName,
            scope,
            routeName);
    }

    private void OnResponseReceived(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
    {
        try
        {
            using var json = JsonDocument.Parse(e.ParameterObjectAsJson);
            var root = json.RootElement;
            var requestId = root.TryGetProperty("requestId", out var rid)
                ? rid.GetString()
                : null;
            // GetProperty throws when response or url is missing; the outer catch swallows that
            // and the event is skipped.
            var response = root.GetProperty("response");
            var rawUrl = response.GetProperty("url").GetString();
            // A missing or non-integer status becomes null, which fails every status == 200 test
            // below.
            int? status = response.TryGetProperty("status", out var sc) && sc.TryGetInt32(out var parsedStatus)
                ? parsedStatus
                : null;
            var observedAt = DateTimeOffset.Now;
            if (status == 200)
            {
                RaiseGameClientVersionObserved(rawUrl, "CDP", observedAt);
            }
            var sessionId = e.SessionId ?? string.Empty;
            // Image URLs are remembered here and acted on only in OnLoadingFinished, once the body
            // has fully arrived in the browser.
            if (status == 200 && !string.IsNullOrWhiteSpace(requestId) && imageCache?.CanCache(rawUrl) == true)
            {
                lock (imageRequestLock)
                {
                    // Clearing everything at 4096 entries bounds memory even if loadingFinished
                    // and loadingFailed never come for some requests.
                    if (imageRequestUrls.Count >= MaxTrackedImageRequests)
                        imageRequestUrls.Clear();

                    imageRequestUrls[(sessionId, requestId)] = rawUrl!;
                }
            }

            // The image bookkeeping above runs for every URL; only route reporting is limited to
            // kcsapi.
            if (!IsKcsapiUrl(rawUrl))
            {
                return;
            }

            var classification = classifier.Classify(rawUrl);
            ReportCdpEventDiagnostic("responseReceived", classification.RouteName, e.SessionId ?? string.Empty);
            // The CDP path reports the route only; the response body is read on the WebView2 path.
            ObservedRoute?.Invoke(this, new ObservedNetworkRouteEventArgs(
                "CDP",
                status,
                classification.RouteName,
                classification.Kind,
                classification.ShouldFetchBody,
                observedAt));
        }
        catch
        {
            // 主観測層の例外で観測全体が停止しないよう握り潰す
        }
    }

    private void OnLoadingFinished(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
    {
        try
        {
            using var json = JsonDocument.Parse(e.ParameterObjectAsJson);
            var requestId = json.RootElement.TryGetProperty("requestId", out var id)
                ? id.GetString()
                : null;
            if (string.IsNullOrWhiteSpace(requestId))
            {
                return;
            }

            var sessionId = e.SessionId ?? string.Empty;
            string? rawUrl;
            lock (imageRequestLock)
            {
                // Ids never recorded in OnResponseReceived (non-images, non-200) return here
                // without any refresh.
                if (!imageRequestUrls.TryGetValue((sessionId, requestId), out rawUrl))
                {
                    return;
                }

                imageRequestUrls.Remove((sessionId, requestId));
            }

            QueueBrowserCacheImageRefresh(rawUrl);
            // A successful event ends the current failure streak, so the next failure is logged
            // again.
            loadingEventFailureLogged = false;
        }
        catch (Exception exception)
        {
            LogLoadingEventFailure(exception, "loadingFinished");
        }
    }

    private void LogLoadingEventFailure(Exception exception, string eventName)
    {
        // 連続失敗は初回1度だけ記録する
        if (loadingEventFailureLogged)
        {
            return;
        }

        loadingEventFailureLogged = true;
        Serilog.Log.Warning(exception, "{Event} イベントの処理に失敗(連続失敗中は初回のみ記録)", eventName);
    }

    private void OnLoadingFailed(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
    {
        try
        {
            using var json = JsonDocument.Parse(e.ParameterObjectAsJson);
            var requestId = json.RootElement.TryGetProperty("requestId", out var id)
                ? id.GetString()
                : null;
            if (string.IsNullOrWhiteSpace(requestId))
            {
                return;
            }

            var sessionId = e.SessionId ?? string.Empty;
            lock (imageRequestLock)
            {
                // A failed load drops the tracked image id without queuing a refresh, as there is
                // nothing new in the cache.
                imageRequestUrls.Remove((sessionId, requestId));
            }

            loadingEventFailureLogged = false;
        }
        catch (Exception exception)
        {
            LogLoadingEventFailure(exception, "loadingFailed");
        }
    }

    private async void OnWebResourceResponseReceived(object? sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
    {
        // Assigned by TryClassify through its out parameter and read only when that call returns
        // true.
        MapResourceDescriptor mapResource = default!;
        var rawUrl = e.Request.Uri;
        var receivedAt = DateTimeOffset.Now;
        // WebView2 objects answer only on the UI thread, and the map cache await below can
        // resume on the pool, so the status is read once here.
        var statusCode = e.Response.StatusCode;

        if (statusCode == 200)
        {
            RaiseGameClientVersionObserved(rawUrl, "WebView2", receivedAt);
        }

        // The map cache runs before the kcsapi body read, and its await resumes with
        // ConfigureAwait(false), so the rest of this handler may run on a pool thread.
        if (statusCode == 200 && mapResourceCache?.TryClassify(rawUrl, out mapResource) == true)
        {
            await TryCacheMapResourceAsync(rawUrl, e.Response, mapResource).ConfigureAwait(false);
        }

        if (statusCode == 200 && imageCache?.CanCache(rawUrl) == true)
        {
            // Counts every eligible response, even those the dedup window later skips.
            Interlocked.Increment(ref observedImageEligibleCount);
            QueueBrowserCacheImageRefresh(rawUrl);
        }

        if (!IsKcsapiUrl(rawUrl))
        {
            return;
        }

        var safeUrl = SanitizeUrl(rawUrl);
        if (string.IsNullOrWhiteSpace(safeUrl))
        {
            return;
        }

        var classification = classifier.Classify(rawUrl);
        // A monotonic timestamp taken before the body read, passed along with the wall-clock
        // receivedAt.
        var observedTimestamp = TimeProvider.System.GetTimestamp();
        // Raised for every kcsapi route, including those whose body is not read.
        ObservedRoute?.Invoke(this, new ObservedNetworkRouteEventArgs(
            "WebView2",
            statusCode,
            classification.RouteName,
            classification.Kind,
            classification.ShouldFetchBody,
            receivedAt));
        if (!classification.ShouldFetchBody)
        {
            return;
        }

        try
        {
            using var responseStream = await e.Response.GetContentAsync().ConfigureAwait(false);
            if (responseStream is null)
            {
                ResponseBodyFetchFailed?.Invoke(this, new ObservedResponseBodyFetchFailedEventArgs(
                    classification.RouteName,
                    classification.Kind,
                    "WebResourceResponseReceived content stream was null",
                    DateTimeOffset.Now));
                return;
            }

            // UTF-8 is assumed unless a byte order mark says otherwise.
            using var reader = new StreamReader(
                responseStream,
                Encoding.UTF8,
                detectEncodingFromByteOrderMarks: true);
            var body = await reader.ReadToEndAsync().ConfigureAwait(false);
            // Pairs this body with the oldest queued request of the same route; with nothing
            // queued, the request is null and the redacted body is empty.
            var requestEvidence = TryTakeObservedRequest(classification.RouteName);
            ObservedResponse?.Invoke(this, new ObservedWebResponseEventArgs(
                safeUrl,
                classification.RouteName,
                body,
                receivedAt,
                requestEvidence?.Request,
                requestEvidence?.RedactedRequestBody ?? string.Empty,
                observedTimestamp));
        }
        catch (Exception ex)
        {
            // Only the exception type name is forwarded, not its message.
            ResponseBodyFetchFailed?.Invoke(this, new ObservedResponseBodyFetchFailedEventArgs(
                classification.RouteName,
                classification.Kind,
                $"WebResourceResponseReceived failed: {ex.GetType().Name}",
                DateTimeOffset.Now));
        }
    }

    private async Task TryCacheMapResourceAsync(
        string rawUrl,
        CoreWebView2WebResourceResponseView response,
        MapResourceDescriptor descriptor)
    {
        // Local copy so the null check and the Task.Run lambda use the same instance.
        var cache = mapResourceCache;
        if (cache is null)
        {
            return;
        }

        try
        {
            using var responseStream = await response.GetContentAsync().ConfigureAwait(false);
            if (responseStream is null)
            {
                return;
            }

            // Null means the body was larger than the descriptor's limit, or the limit was not
            // positive; such responses are silently not cached.
            var body = await ReadBoundedBodyAsync(responseStream, descriptor.MaximumBytes).ConfigureAwait(false);
            if (body is null)
            {
                return;
            }

            // Runs the cache write on the thread pool so the response handler does not do that
            // work itself.
            await Task.Run(() => cache.TryCache(rawUrl, body)).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            DiagnosticMessage?.Invoke(this, new ObservedNetworkDiagnosticEventArgs(
                $"map resource response stream was not cached: {exception.GetType().Name}",
                DateTimeOffset.Now));
        }
    }

    private static async Task<byte[]?> ReadBoundedBodyAsync(Stream source, int maximumBytes)
    {
        // A limit of zero or less rejects the body without reading anything.
        if (maximumBytes <= 0)
        {
            return null;
        }

        // Initial capacity and buffer are capped at 64 KiB and 80 KiB. Example: a 200,000-byte
        // limit gives a 65,536-byte start capacity and an 81,920-byte buffer.
        using var output = new MemoryStream(Math.Min(maximumBytes, 64 * 1024));
        var buffer = new byte[Math.Min(maximumBytes, 80 * 1024)];

        while (true)
        {
            var remaining = maximumBytes - checked((int)output.Length);
            // Asks for one byte more than is still allowed, so a body that exceeds the limit is
            // detected rather than silently cut. Example with limit 100: first read requests 100;
            // after 100 bytes remaining is 0 and the next read requests 1, where any byte returns
            // null and a zero read ends with the 100 bytes.
            var requested = Math.Min(buffer.Length, Math.Max(1, remaining + 1));
            var read = await source.ReadAsync(buffer.AsMemory(0, requested)).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            // The body is over the limit; partial data is discarded rather than returned.
            if (read > remaining)
            {
                return null;
            }

            output.Write(buffer, 0, read);
        }
        
        return output.ToArray();
    }

    private void OnImageCacheIndexRefreshed(object? sender, EventArgs e)
    {
        if (imageCache is null)
        {
            return;
        }

        try
        {
            // The predicate is true once the cache holds a URI for the URL, so only URLs that
            // became available in this refresh are drained and announced.
            var resolvedCachedUrls = pendingImageCacheNotifications.DrainResolved(
                    rawUrl => imageCache.GetCachedImageUri(rawUrl) is not null);

            foreach (var rawUrl in resolvedCachedUrls)
            {
                RaiseImageCached(rawUrl);
            }
        }
        catch (Exception ex)
        {
            DiagnosticMessage?.Invoke(this, new ObservedNetworkDiagnosticEventArgs(
                $"browser image cache refresh failed: {ex.GetType().Name}",
                DateTimeOffset.Now));
        }
    }

    private void QueueBrowserCacheImageRefresh(string rawUrl)
    {
        if (imageCache is null)
        {
            return;
        }

        // The lock covers only the dedup map; the cache lookup and queueing happen after it is
        // released.
        lock (recentImageRefreshLock)
        {
            var now = DateTimeOffset.Now;
            // The same URL can arrive from both loadingFinished and WebResourceResponseReceived,
            // and the window collapses these into one refresh.
            if (recentImageRefreshes.TryGetValue(rawUrl, out var lastRefreshAt)
                && now - lastRefreshAt < ImageRefreshDedupWindow)
            {
                return;
            }

            // Cleared when it holds more than 256 entries, before the new one is added, so the map
            // never exceeds 257 entries; a clear also forgets the dedup state of all URLs.
            if (recentImageRefreshes.Count > 256)
            {
                recentImageRefreshes.Clear();
            }

            recentImageRefreshes[rawUrl] = now;
        }

        // An image already in the cache is announced at once; otherwise it waits in the pending
        // set until OnImageCacheIndexRefreshed finds it.
        if (imageCache.GetCachedImageUri(rawUrl) is not null)
        {
            RaiseImageCached(rawUrl);
            return;
        }

        pendingImageCacheNotifications.Queue(rawUrl);
    }

    private void RaiseImageCached(string rawUrl)
    {
        // Subscribers receive the cache's normalized path, never the raw URL; a URL with no such
        // path raises nothing.
        var safePath = imageCache?.TryGetSafeNormalizedPath(rawUrl);
        if (string.IsNullOrWhiteSpace(safePath))
        {
            return;
        }

        ImageCached?.Invoke(this, new ObservedImageCachedEventArgs(safePath, DateTimeOffset.Now));
    }

    private void RaiseGameClientVersionObserved(string rawUrl, string source, DateTimeOffset observedAt)
    {
        // The tracker decides whether this URL yields a version to report; the event fires only
        // when it does. Both response paths call this for status-200 responses.
        if (!gameClientVersionTracker.TryObserveMainScriptUrl(rawUrl, out var version))
        {
            return;
        }

        GameClientVersionObserved?.Invoke(this, new ObservedGameClientVersionEventArgs(
            version,
            source,
            observedAt));
    }

    private ObservedRequestEvidence? TryTakeObservedRequest(string routeName)
    {
        lock (requestBodyLock)
        {
            // Takes the oldest evidence for the route, so pairing assumes responses of one route
            // arrive in request order.
            if (!observedRequestsByRoute.TryGetValue(routeName, out var queue)
                || !queue.TryDequeue(out var evidence))
            {
                return null;
            }

            // Empty queues are removed so the dictionary holds only routes with waiting evidence.
            if (queue.Count == 0)
            {
                observedRequestsByRoute.Remove(routeName);
            }

            return evidence;
        }
    }

    private static string Truncate(string value, int maxLength = 1_000_000)
        => value.Length <= maxLength ? value : value[..maxLength] + Environment.NewLine + "<truncated>";

    private static string Limit(string value, int maxLength)
        => string.IsNullOrEmpty(value) || value.Length <= maxLength ? value : value[..maxLength] + "...";

    private string SanitizeUrl(string rawUrl)
    {
        if (string.IsNullOrWhiteSpace(rawUrl)
            || !Uri.TryCreate(rawUrl, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https"))
        {
            return string.Empty;
        }

        return redactor.Redact(uri.Scheme + "://" + uri.Host + uri.AbsolutePath);
    }

    private static bool IsKcsapiUrl(string? rawUrl)
        => !string.IsNullOrWhiteSpace(rawUrl)
           && Uri.TryCreate(rawUrl, UriKind.Absolute, out var uri)
           && uri.AbsolutePath.Contains("/kcsapi/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Request may be null; RedactedRequestBody is the redacted and truncated raw body, and the
    /// response path uses an empty string when no evidence was found.
    /// </summary>
    private sealed record ObservedRequestEvidence(SanitizedGameRequest? Request, string RedactedRequestBody);
}
