/*
 * StartAsync and StopAsync share one semaphore. StartAsync does not wait for it and returns the
 * current state at once, while StopAsync waits its turn. Starting either probes the configured
 * external URL or launches llama-server on a free loopback port and polls it until it answers. It
 * then publishes a LocalOpenAiChatClient in the volatile current field, which the gateway reads.
 * KillOwnedServerProcess clears that field and ends the owned process without the semaphore, so
 * failure and shutdown paths can call it directly. ResetAfterRequestFailureAsync ends the session
 * only when its server no longer answers.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using KantaiCommsRoom.Core.Narration.Clients;
using KantaiCommsRoom.Windows.RemoteAccess;
using Serilog;

namespace KantaiCommsRoom.Windows.Services;

/// <summary>
/// Owns the local LLM session: starts llama-server from the runtime folder with the configured GGUF
/// model, or connects to the configured OpenAI-compatible server, and stops or disconnects it. Every
/// generation goes through <see cref="GenerationGateway"/>, which reads <see cref="Current"/> when a
/// request gets its turn. UI callbacks are posted through postUi and skipped once the window closes.
/// </summary>
internal sealed class LlmSessionController : IAsyncDisposable
{
    /// <summary>
    /// The total wait for a launched server, which is polled every 500 ms.
    /// </summary>
    private static readonly TimeSpan ServerReadyTimeout = TimeSpan.FromMinutes(3);
    /// <summary>
    /// Limits each probe request, because the shared HttpClient itself has no timeout.
    /// </summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(5);

    private const string ConnectionTestPrompt = "LLM の接続テストです。提督に一言、通信良好と返答してください。";
    private const string ConnectionTestSystemPrompt = "艦隊司令部の通信担当として、日本語1文だけで答えてください。";

    private readonly Func<AppSettings> getSettings;
    private readonly Action<string> appendFleetCommunication;
    private readonly Action setStartingState;
    private readonly Action<bool> setButtonEnabled;
    private readonly Action<bool, bool> setButtonState;
    private readonly Action<string> setHeaderStatus;
    private readonly Func<bool> isClosing;
    private readonly Func<Action, Task> postUi;
    private readonly Func<Task> postStartupGreeting;
    /// <summary>
    /// Shared by the probes and every chat client this controller creates. DisposeAsync disposes it
    /// only after stopping the session.
    /// </summary>
    private readonly HttpClient httpClient = new() { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// A count of one makes start and stop mutually exclusive.
    /// </summary>
    private readonly SemaphoreSlim lifecycleGate = new(1, 1);
    /// <summary>
    /// Volatile so the gateway, on another thread, sees a newly set or cleared client without
    /// taking the lock.
    /// </summary>
    private volatile LocalOpenAiChatClient? current;
    /// <summary>
    /// Non-null only while this controller has launched llama-server itself; an external server
    /// leaves it null. StartAsync uses this to tell the UI whether it owns the server.
    /// </summary>
    private Process? ownedServerProcess;

    public LlmSessionController(
        Func<AppSettings> getSettings,
        Action<string> appendFleetCommunication,
        Action setStartingState,
        Action<bool> setButtonEnabled,
        Action<bool, bool> setButtonState,
        Action<string> setHeaderStatus,
        Func<bool> isClosing,
        Func<Action, Task> postUi,
        Func<Task> postStartupGreeting)
    {
        this.getSettings = getSettings;
        this.appendFleetCommunication = appendFleetCommunication;
        this.setStartingState = setStartingState;
        this.setButtonEnabled = setButtonEnabled;
        this.setButtonState = setButtonState;
        this.setHeaderStatus = setHeaderStatus;
        this.isClosing = isClosing;
        this.postUi = postUi;
        this.postStartupGreeting = postStartupGreeting;
        // The gateway gets a delegate rather than a client, so each request sees whatever client
        // is current when it is dispatched.
        GenerationGateway = new LlmGenerationGateway(() => current);
    }

    public LlmGenerationGateway GenerationGateway { get; }

    /// <summary>
    /// The client of the running session, or null while the LLM is off.
    /// </summary>
    public ILlmClient? Current => current;

    public bool IsActive => current is not null;

    /// <summary>
    /// Starts or connects the LLM and then posts the start-up greeting. A call while another start or
    /// stop is running returns the current state at once.
    /// </summary>
    public async Task<bool> StartAsync()
    {
        // A zero timeout only tries the semaphore, so a second click during a start or stop does
        // not queue up behind it.
        if (!await lifecycleGate.WaitAsync(0).ConfigureAwait(false))
        {
            return IsActive;
        }

        try
        {
            if (IsActive)
            {
                return true;
            }

            // The UI shows the starting state and disables the button before the slow start
            // begins.
            await PostAsync(() =>
            {
                setStartingState();
                setButtonEnabled(false);
            }).ConfigureAwait(false);

            var result = await StartServerAsync(getSettings()).ConfigureAwait(false);
            // If the window closed while the server was loading, the new server is killed and no
            // client is published.
            if (result.Started && isClosing())
            {
                KillOwnedServerProcess();
                return false;
            }

            if (!result.Started)
            {
                Log.Warning("LLM 起動に失敗: {Message}", result.Message);
                // A launched process that exited, failed its probes or timed out is still
                // recorded, so it is killed here.
                KillOwnedServerProcess();
                await PostAsync(() =>
                {
                    appendFleetCommunication(result.Message);
                    setButtonState(false, false);
                    setHeaderStatus("LLM 起動失敗");
                }).ConfigureAwait(false);
                return false;
            }

            // Set only after success; from here on the gateway dispatches requests to this client.
            current = new LocalOpenAiChatClient(httpClient, result.BaseAddress);
            // Read now, because the posted lambda runs later on the UI thread.
            var ownsServerProcess = ownedServerProcess is not null;
            Log.Information("LLM 開始: {BaseAddress} owned={Owned}", result.BaseAddress, ownsServerProcess);
            await PostAsync(() =>
            {
                appendFleetCommunication(result.Message);
                setButtonState(true, ownsServerProcess);
            }).ConfigureAwait(false);
            // Not awaited, so StartAsync returns and frees the semaphore without waiting for the
            // greeting. Failures are only logged.
            _ = Task.Run(PostGreetingAsync);
            return true;
        }
        finally
        {
            // Runs on every path inside the try, including the early return for an already active
            // session, so the button is always re-enabled.
            await PostAsync(() => setButtonEnabled(true)).ConfigureAwait(false);
            lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Ends the session: an owned server process is killed, an external server is only disconnected.
    /// </summary>
    public async Task StopAsync(string statusText)
    {
        // Unlike StartAsync this waits, so a stop issued during a start runs after the start
        // finishes.
        await lifecycleGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Read before KillOwnedServerProcess clears current.
            var wasActive = IsActive;
            // For an external server this only clears current, because no process is recorded.
            KillOwnedServerProcess();
            await PostAsync(() =>
            {
                setButtonState(false, false);
                setHeaderStatus(statusText);
            }).ConfigureAwait(false);
            if (wasActive)
            {
                Log.Information("LLM 停止: {Status}", statusText);
            }
        }
        finally
        {
            lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Synchronous kill for shutdown paths that cannot await.
    /// </summary>
    public void KillOwnedServerProcess()
    {
        // Cleared first, so the gateway stops handing requests to the client before the server
        // goes away.
        current = null;
        // The exchange hands the process to exactly one caller, so concurrent shutdown and stop
        // calls kill and dispose it only once.
        var process = Interlocked.Exchange(ref ownedServerProcess, null);
        if (process is null)
        {
            return;
        }

        try
        {
            if (!process.HasExited)
            {
                // Also ends any child processes the server started.
                process.Kill(entireProcessTree: true);
            }
        }
        catch (Exception exception)
        {
            Log.Debug(exception, "llama-server の停止に失敗");
        }
        finally
        {
            // Disposed even when Kill threw.
            process.Dispose();
        }
    }

    /// <summary>
    /// Called after a generation failed or timed out. The session is kept while its server still
    /// answers; a dead or silent server ends the session so the button shows it stopped.
    /// </summary>
    public async Task ResetAfterRequestFailureAsync(Exception exception, string context)
    {
        Log.Warning(exception, "{Context}", context);
        // A local copy, since current may be cleared on another thread while the probe runs.
        var client = current;
        // No session means nothing to reset; a server that still answers keeps its session.
        if (client is null || await IsServerAliveAsync(client.BaseAddress).ConfigureAwait(false))
        {
            return;
        }

        await StopAsync("LLM 停止(応答なし)").ConfigureAwait(false);
        await PostAsync(() => appendFleetCommunication($"{context}。LLM が応答しないため停止しました。"))
            .ConfigureAwait(false);
    }

    public async Task<LlmTestResult> RunConnectionTestAsync()
    {
        if (current is null)
        {
            return new LlmTestResult(false, "LLM が起動していません。タイトルバーの LLM ボタンで開始してください。");
        }

        try
        {
            // High priority dispatches the test before any waiting normal request.
            var generated = await GenerationGateway.CompleteWithMetricsAsync(new LlmGatewayRequest(
                "connection-test",
                ConnectionTestPrompt)
            {
                SystemPrompt = ConnectionTestSystemPrompt,
                MaxTokens = 64,
                RequestTimeout = TimeSpan.FromSeconds(60),
                DuplicateKey = "connection-test",
                Priority = LlmGatewayPriority.High
            }).ConfigureAwait(false);
            // Only a Completed status carries a value; for any other status its name goes into the
            // message.
            if (!generated.Succeeded || generated.Value is null)
            {
                return new LlmTestResult(false, $"LLM テストを実行できませんでした ({generated.Status})。");
            }

            var reply = generated.Value;
            if (string.IsNullOrWhiteSpace(reply.Text))
            {
                return new LlmTestResult(false, "LLM が空の応答を返しました。モデルの状態を確認してください。");
            }

            // Example: an elapsed time of 2.36 s with 12 completion tokens and no prompt count
            // gives "2.4 秒 / 入力 0 トークン・出力 12 トークン".
            var metrics = reply.Elapsed is { } elapsed ? $"{elapsed.TotalSeconds:F1} 秒" : "時間不明";
            if (reply.CompletionTokens is { } completionTokens)
            {
                metrics += $" / 入力 {reply.PromptTokens ?? 0} トークン・出力 {completionTokens} トークン";
            }

            return new LlmTestResult(true, $"LLM 応答 OK ({metrics}): {reply.Text}", reply.Text);
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "LLM 接続テストに失敗");
            return new LlmTestResult(false, "LLM に接続できませんでした: " + exception.Message);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Stops the session before disposing the HttpClient that its chat client uses.
        await StopAsync("LLM 停止").ConfigureAwait(false);
        httpClient.Dispose();
    }

    private async Task<LlamaStartResult> StartServerAsync(AppSettings settings)
    {
        // A non-blank server URL takes precedence over the local model, and no process is
        // launched.
        if (!string.IsNullOrWhiteSpace(settings.LlmServerUrl))
        {
            var externalAddress = new Uri(settings.LlmServerUrl);
            return await IsServerAliveAsync(externalAddress).ConfigureAwait(false)
                ? new LlamaStartResult(true, externalAddress, $"外部 LLM サーバーに接続しました: {externalAddress}")
                : new LlamaStartResult(false, externalAddress, $"外部 LLM サーバーに接続できません: {externalAddress}");
        }

        var modelPath = settings.LlamaModelPath;
        if (string.IsNullOrWhiteSpace(modelPath) || !File.Exists(modelPath))
        {
            return new LlamaStartResult(false, new Uri("http://127.0.0.1/"),
                "LLM モデルファイルが見つかりません。設定で GGUF モデルを指定するか LLM セットアップを実行してください。");
        }

        var executableName = OperatingSystem.IsWindows() ? "llama-server.exe" : "llama-server";
        // The first llama-server found anywhere beneath the runtime folder is used.
        var executablePath = Directory.Exists(AppRuntimePaths.LlamaRuntimeDirectory)
            ? Directory.EnumerateFiles(AppRuntimePaths.LlamaRuntimeDirectory, executableName, SearchOption.AllDirectories).FirstOrDefault()
            : null;
        if (executablePath is null)
        {
            return new LlamaStartResult(false, new Uri("http://127.0.0.1/"),
                "llama-server が見つかりません。設定の LLM セットアップを実行してください。");
        }

        // The port was free when it was checked; llama-server binds it only when it starts.
        var port = MobileCastController.FindFreeLoopbackPort();
        var baseAddress = new Uri($"http://127.0.0.1:{port}/");
        var startInfo = new ProcessStartInfo(executablePath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(executablePath)!
        };
        // ArgumentList passes each item as its own argument, so a model path containing spaces
        // stays whole. -ngl 99 offloads up to 99 layers to the GPU and -c 8192 sets the context
        // size.
        foreach (var argument in new[]
                 {
                     "-m", modelPath, "--host", "127.0.0.1", "--port", port.ToString(System.Globalization.CultureInfo.InvariantCulture),
                     "-ngl", "99", "-c", "8192"
                 })
        {
            startInfo.ArgumentList.Add(argument);
        }

        // The draft model the setup installed with this model, if any, drafts for it.
        var draftRecordPath = LlamaSetupService.DraftRecordPath(modelPath);
        // An empty record, or one naming a file that no longer exists, adds no draft flag.
        var draftModelPath = File.Exists(draftRecordPath) ? await File.ReadAllTextAsync(draftRecordPath).ConfigureAwait(false) : string.Empty;
        if (File.Exists(draftModelPath))
        {
            startInfo.ArgumentList.Add("--model-draft");
            startInfo.ArgumentList.Add(draftModelPath);
        }

        var process = new Process { StartInfo = startInfo };
        try
        {
            process.Start();
        }
        catch (Exception exception)
        {
            process.Dispose();
            return new LlamaStartResult(false, baseAddress, "llama-server を起動できませんでした: " + exception.Message);
        }

        // Recorded before polling, so after a timeout or exit StartAsync can still kill and
        // dispose it.
        ownedServerProcess = process;
        var startedAt = Stopwatch.GetTimestamp();
        // Closing the window ends the wait early, and the timeout result is returned.
        while (Stopwatch.GetElapsedTime(startedAt) < ServerReadyTimeout && !isClosing())
        {
            // A server that quits while loading is reported with its exit code instead of being
            // polled until the timeout.
            if (process.HasExited)
            {
                return new LlamaStartResult(false, baseAddress, $"llama-server が終了しました (終了コード {process.ExitCode})。");
            }

            if (await IsServerAliveAsync(baseAddress).ConfigureAwait(false))
            {
                return new LlamaStartResult(true, baseAddress, $"LLM を起動しました: {Path.GetFileName(modelPath)}");
            }

            await Task.Delay(TimeSpan.FromMilliseconds(500)).ConfigureAwait(false);
        }

        return new LlamaStartResult(false, baseAddress, "llama-server の起動待ちがタイムアウトしました。");
    }

    /// <summary>
    /// llama-server answers /health with 200 once the model is loaded (503 while loading); other
    /// OpenAI-compatible servers are probed with /v1/models.
    /// </summary>
    private async Task<bool> IsServerAliveAsync(Uri baseAddress)
    {
        // Example: llama-server still loading answers /health with 503, giving false without a
        // second probe. A server without /health that returns 404 there is tried again on
        // v1/models. Any network error or probe timeout gives false.
        foreach (var path in new[] { "health", "v1/models" })
        {
            try
            {
                using var timeout = new CancellationTokenSource(ProbeTimeout);
                using var response = await httpClient.GetAsync(new Uri(baseAddress, path), timeout.Token).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    return true;
                }

                if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
                {
                    return false;
                }
            }
            catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException)
            {
                return false;
            }
        }

        return false;
    }

    private async Task PostGreetingAsync()
    {
        try
        {
            await postStartupGreeting().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            Log.Debug(exception, "LLM 起動挨拶に失敗");
        }
    }

    /// <summary>
    /// Once the window is closing, UI work is dropped and a completed task is returned.
    /// </summary>
    private Task PostAsync(Action action) => isClosing() ? Task.CompletedTask : postUi(action);
}
