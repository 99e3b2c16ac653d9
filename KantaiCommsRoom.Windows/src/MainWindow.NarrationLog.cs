/*
 * Drives the main window's narration and fleet-timeline log panes, the receive-log window, the LLM
 * server start/stop and startup greeting, LLM-written battle and sortie reports, the mobile cast
 * toggle and the fleet condition-recovery countdowns. Log lines enter through AppendNarrationLine
 * or AppendSortieLogToFleetTimeline and land in size-capped ObservableCollections. A shared
 * battleGroupSeq counter gives each group a sort key, and ConfigureLogGrouping must run so the
 * views group and order entries by those keys. LLM work runs off the UI thread, and its results
 * are marshalled back through the Dispatcher before any collection is touched.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using KantaiCommsRoom.Core.Kancolle;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.Diagnostics;
using KantaiCommsRoom.Core.Narration;
using KantaiCommsRoom.Windows.Browser;
using KantaiCommsRoom.Windows.Common;
using KantaiCommsRoom.Windows.RemoteAccess;
using KantaiCommsRoom.Windows.Services;
using Serilog;

namespace KantaiCommsRoom.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Ends battle speech first and drops its queued lines, so nothing keeps speaking while both
    /// services shut down. battleTtsDirector may be null, and then only the two stops run.
    /// </summary>
    private async Task StopLlmServerAsync(string statusText)
    {
        battleTtsDirector?.EndBattle(dropQueuedLines: true);
        // Both stops run at the same time. WhenAll waits for both, and a fault from either one
        // surfaces to the caller.
        await Task.WhenAll(llmController.StopAsync(statusText), battleVoiceService.StopAsync());
    }

    /// <summary>
    /// The battle voice start is fire-and-forget with no cancellation. The returned flag reports
    /// only whether the LLM started, and voice-service failures are not observed here.
    /// </summary>
    private async Task<bool> StartLlmServerAsync()
    {
        var llmStarted = await llmController.StartAsync();
        if (llmStarted && settings.EnableBattleVoice)
        {
            _ = battleVoiceService.EnsureStartedAsync(CancellationToken.None);
        }

        return llmStarted;
    }

    /// <summary>
    /// The postingLlmStartupGreeting flag makes a second call return at once while one greeting is
    /// in progress. The finally block clears the flag even if the loop throws.
    /// </summary>
    private async Task PostLlmStartupGreetingAsync()
    {
        if (llmController.Current is null || postingLlmStartupGreeting)
        {
            return;
        }

        postingLlmStartupGreeting = true;
        string? line = null;
        var succeeded = false;
        var startedAt = System.Diagnostics.Stopwatch.GetTimestamp();
        try
        {
            // The first generation after starting the server may run while the model is still
            // warming up, so keep retrying via the gateway until one attempt succeeds or the
            // overall budget is spent.
            while (System.Diagnostics.Stopwatch.GetElapsedTime(startedAt) < LlmGreetingReadinessBudget)
            {
                // If the server disappears partway through, the attempt is skipped but the loop
                // keeps waiting until the budget runs out.
                if (llmController.Current is not null)
                {
                    try
                    {
                        // The gateway may refuse this request because of DuplicateKey or the
                        // MaxQueuedOrRunning limit. A refusal comes back as a non-succeeded
                        // status, which is logged and then retried on the next pass.
                        var generated = await llmController.GenerationGateway.CompleteAsync(new LlmGatewayRequest(
                            "startup-greeting",
                            LlmGreetingPrompt)
                        {
                            SystemPrompt = LlmGreetingSystemPrompt,
                            MaxTokens = 80,
                            RequestTimeout = TimeSpan.FromSeconds(45),
                            DuplicateKey = "startup-greeting",
                            MaxQueuedOrRunning = 2
                        }).ConfigureAwait(false);

                        // succeeded becomes true even when sanitizing yields null. This lets the
                        // message below tell an empty reply apart from no reply at all.
                        if (generated.Succeeded)
                        {
                            line = SanitizeGreetingLine(generated.Value);
                            succeeded = true;
                            break;
                        }
                        Log.Debug("LLM 起動挨拶の生成をゲートウェイが抑制 status={Status}", generated.Status);
                    }
                    catch (Exception exception)
                    {
                        Log.Debug(exception, "LLM 起動挨拶の生成に失敗(再試行予定)");
                    }
                }

                // Stops before a sleep that would overrun the budget. If the budget were 60 s and
                // the interval 5 s, an elapsed time of 56 s gives 61 ≥ 60, so the loop ends
                // without another attempt.
                if (System.Diagnostics.Stopwatch.GetElapsedTime(startedAt)
                    + LlmGreetingRetryInterval
                    >= LlmGreetingReadinessBudget)
                {
                    break;
                }

                try
                {
                    await Task.Delay(LlmGreetingRetryInterval).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
        finally
        {
            postingLlmStartupGreeting = false;
        }

        // A usable line is logged under the 通信 badge. Either failure text is logged under LLM
        // instead.
        var hasLine = !string.IsNullOrWhiteSpace(line);
        var text = hasLine
            ? line!
            : succeeded
                ? "LLM が空の応答を返しました。モデルの状態を確認してください。"
                : "LLM の応答を確認できませんでした(モデル読込に時間がかかっているか、生成に失敗しています)。設定の LLM テストで疎通を確認してください。";
        Log.Information(
            "LLM 起動挨拶: ok={Ok} 経過={ElapsedSec:F1}s text={Text}",
            hasLine,
            System.Diagnostics.Stopwatch.GetElapsedTime(startedAt).TotalSeconds,
            text);

        // ConfigureAwait(false) may have moved execution off the UI thread, so the narration
        // collection is only changed through the Dispatcher.
        await Dispatcher.InvokeAsync(() =>
            AppendNarrationLine(DateTimeOffset.Now, hasLine ? "通信" : "LLM", text));

        // Only a real generated line is spoken, never one of the fallback messages.
        if (hasLine && settings.EnableBattleVoice)
        {
            await SpeakBattleVoiceTestAsync(line!).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Keeps the first non-blank line of the reply and trims quote marks, brackets, asterisks,
    /// hyphens and ASCII or full-width spaces from both ends. For example, "- **「了解」**\n補足" becomes
    /// "了解". Returns null if nothing remains.
    /// </summary>
    private static string? SanitizeGreetingLine(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Turning '\r' into '\n' splits CRLF into two separators. RemoveEmptyEntries then drops
        // the empty piece between them.
        var singleLine = raw.Replace('\r', '\n')
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault();
        if (string.IsNullOrWhiteSpace(singleLine))
        {
            return null;
        }

        var candidate = singleLine.Trim('「', '」', '『', '』', '"', '“', '”', '\'', '*', '-', ' ', '　').Trim();
        return string.IsNullOrWhiteSpace(candidate) ? null : candidate;
    }

    private async Task ResetLlmAfterRequestFailureAsync(Exception exception, string context)
    {
        await llmController.ResetAfterRequestFailureAsync(exception, context);
    }

    private async Task<LlmTestResult> RunLlmConnectionTestAsync()
    {
        return await llmController.RunConnectionTestAsync();
    }

    /// <summary>
    /// The 60 s token bounds only the voice-service start; SpeakTextAsync is not given it. Any
    /// exception is logged and swallowed, so a speech problem never fails the caller.
    /// </summary>
    private async Task SpeakBattleVoiceTestAsync(string text)
    {
        try
        {
            using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            if (!await battleVoiceService.EnsureStartedAsync(cancellation.Token)
                || battleTtsDirector is null)
            {
                return;
            }

            await battleTtsDirector.SpeakTextAsync(text, tone: "中破");
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "戦闘ボイステスト発話に失敗(無視)");
        }
    }

    private void SetLlamaStartingState()
    {
        LlamaButton.ToolTip = "LLM起動中";
        AutomationProperties.SetName(LlamaButton, "LLM起動中");
        LlmHeaderStatusText.Text = "LLM 起動中";
    }

    /// <summary>
    /// The active wording depends on ownsServerProcess: stop for a server this process owns,
    /// disconnect for an external one. The inactive branch leaves LlmHeaderStatusText as it was.
    /// </summary>
    private void SetLlamaButtonState(bool active, bool ownsServerProcess = false)
    {
        if (active)
        {
            var tooltip = ownsServerProcess ? "LLM停止" : "LLM切断（外部サーバーは停止しません）";
            LlamaButton.ToolTip = tooltip;
            AutomationProperties.SetName(LlamaButton, tooltip);
            LlamaButton.Background = BrushFactory.FrozenRgb(27, 79, 58);
            LlamaButton.BorderBrush = (Brush)FindResource("SuccessBrush");
            LlamaButton.Foreground = BrushFactory.FrozenRgb(217, 255, 230);
            LlmHeaderStatusText.Text = ownsServerProcess ? "LLM 起動" : "LLM 接続";
            return;
        }

        LlamaButton.ToolTip = "LLM開始";
        AutomationProperties.SetName(LlamaButton, "LLM開始");
        LlamaButton.Background = BrushFactory.FrozenRgb(35, 42, 52);
        LlamaButton.BorderBrush = BrushFactory.FrozenRgb(61, 74, 90);
        LlamaButton.Foreground = (Brush)FindResource("TextBrush");
    }

    private void OnShowReceiveLogClick(object sender, RoutedEventArgs e)
    {
        ShowReceiveLogWindow();
    }

    /// <summary>
    /// Each pane starts with exactly one placeholder entry. RemovePlaceholder clears it when the
    /// first real entry arrives, but only while it is the sole item.
    /// </summary>
    private void SeedBottomPanelPlaceholders()
    {
        NarrationItems.Clear();
        TimelineItems.Clear();
        NarrationItems.Add(LogEntryViewModel.Placeholder("待機", NarrationPlaceholder));
        TimelineItems.Add(LogEntryViewModel.Placeholder("待機", TimelinePlaceholder));
    }

    /// <summary>
    /// Labels count from startIndex, so prefix "第" with a count of 2 gives "第1" and "第2". When
    /// labelIconKey is set, LabelText holds only the number while Label keeps the prefix.
    /// </summary>
    private static void SeedRows(
        ObservableCollection<DockRowViewModel> rows,
        string labelPrefix,
        int count,
        int startIndex = 1,
        string labelIconKey = "")
    {
        rows.Clear();
        for (var index = 0; index < count; index++)
        {
            var rowNumber = startIndex + index;
            var label = labelPrefix == "第" ? $"第{rowNumber}" : $"{labelPrefix}{rowNumber}";
            rows.Add(new DockRowViewModel
            {
                Label = label,
                LabelText = string.IsNullOrWhiteSpace(labelIconKey) ? label : $"{rowNumber}",
                LabelIconKey = labelIconKey,
                Value = "未受信",
                Countdown = "--"
            });
        }
    }

    /// <summary>
    /// The window is created lazily and kept for reuse. receiveLogEntries is stored newest-first,
    /// so it is replayed in reverse and AddEntry sees entries in arrival order.
    /// </summary>
    private void ShowReceiveLogWindow()
    {
        if (receiveLogWindow is null)
        {
            receiveLogWindow = new ReceiveLogWindow();
            foreach (var entry in receiveLogEntries.AsEnumerable().Reverse())
            {
                receiveLogWindow.AddEntry(entry);
            }
        }

        if (!receiveLogWindow.IsVisible)
        {
            receiveLogWindow.Show();
        }

        receiveLogWindow.Activate();
    }

    /// <summary>
    /// Newest entries go to index 0, and anything past 600 is cut from the tail, dropping the
    /// oldest first. An open window is also given the entry directly.
    /// </summary>
    private void AppendReceiveLog(ReceiveLogEntry entry)
    {
        receiveLogEntries.Insert(0, entry);
        while (receiveLogEntries.Count > 600)
        {
            receiveLogEntries.RemoveAt(receiveLogEntries.Count - 1);
        }

        receiveLogWindow?.AddEntry(entry);
    }

    private void AppendReceiveDiagnostic(string text)
    {
        var (header, body) = BattleTimelineLogFormatting.SplitNotificationText(text);
        AppendReceiveLog(new ReceiveLogEntry(DateTimeOffset.Now, header, "診断", string.Empty, body));
    }

    private void AppendFleetCommunication(string text, DateTimeOffset? observedAt = null)
    {
        var (header, body) = BattleTimelineLogFormatting.SplitNotificationText(text);
        AppendNarrationLine(observedAt ?? DateTimeOffset.Now, header, body);
    }

    private void AddSortieLog(SortieLogSnapshot log)
    {
        // ClassifyChannel returns flags, so one log can be sent to both panes, to one, or to
        // neither.
        var channel = BattleTimelineLogFormatting.ClassifyChannel(log.Badge, log.Text);

        if (channel.HasFlag(LogChannel.FleetTimeline))
        {
            AppendSortieLogToFleetTimeline(log);
        }

        if (channel.HasFlag(LogChannel.Narration))
        {
            AddHarborEventToNarration(log);
        }
    }

    private void AddHarborEventToNarration(SortieLogSnapshot log)
    {
        AppendNarrationLine(log.ObservedAt, log.Badge, log.Text);
    }

    /// <summary>
    /// Each narration line gets its own group with a fresh sequence and an empty header and time.
    /// Its sort key (sequence, 0, 0) places it after groups reserved earlier.
    /// </summary>
    private void AppendNarrationLine(DateTimeOffset observedAt, string badge, string text)
    {
        RemovePlaceholder(NarrationItems);
        var sequence = ReserveLogGroupSequence();
        var groupKey = string.Create(CultureInfo.InvariantCulture, $"narration-{sequence}");
        var readableCategory = NormalizeNarrationCategory(badge, text);
        var entry = LogEntryViewModel.Create(observedAt, readableCategory, text)
            .WithGroup(groupKey, string.Empty, string.Empty, BattleTimelineLogFormatting.BuildSortKey(sequence, 0, 0));
        entry.Channels = LogChannel.Narration;
        AppendLogEntry(NarrationItems, entry, MaxNarrationEntries);
    }

    /// <summary>
    /// Allocates the next message group sequence, which orders groups in both
    /// <see cref="NarrationItems"/> and <see cref="TimelineItems"/>.
    /// The sequence is first raised to <paramref name="minimumPreviousSequence"/> when that is higher.
    /// </summary>
    private int ReserveLogGroupSequence(int minimumPreviousSequence = 0)
    {
        // With battleGroupSeq at 10, a minimum of 14 returns 15, while a minimum of 5 returns 11.
        battleGroupSeq = Math.Max(battleGroupSeq, minimumPreviousSequence);
        return ++battleGroupSeq;
    }

    /// <summary>
    /// Expedition badges merge into 遠征. A 工廠 entry takes a finer category from its text prefix, and
    /// 工廠 text with no matching prefix keeps the 工廠 badge.
    /// </summary>
    private static string NormalizeNarrationCategory(string badge, string text)
    {
        if (badge == "遠征出発" || badge == "遠征帰投")
        {
            return "遠征";
        }

        if (string.Equals(badge, "工廠", StringComparison.Ordinal))
        {
            if (text.StartsWith("建造", StringComparison.Ordinal)) return "建造";
            if (text.StartsWith("開発", StringComparison.Ordinal)) return "開発";
            if (text.StartsWith("改修", StringComparison.Ordinal)) return "改修";
            if (text.StartsWith("装備を廃棄", StringComparison.Ordinal)) return "廃棄";
            if (text.StartsWith("艦を解体", StringComparison.Ordinal)) return "解体";
        }

        return badge;
    }

    /// <summary>
    /// Each sortie log forms its own group with a single phase. The phase key
    /// "{groupKey}#00-{phaseHeader}" drives the second grouping level of the timeline view.
    /// </summary>
    private void AppendSortieLogToFleetTimeline(SortieLogSnapshot log)
    {
        RemovePlaceholder(TimelineItems);
        // Incrementing directly here is the same as ReserveLogGroupSequence with no minimum.
        var sequence = ++battleGroupSeq;
        var groupKey = string.Create(CultureInfo.InvariantCulture, $"fleet-{sequence}");
        var badge = string.IsNullOrWhiteSpace(log.Badge) ? "航行" : log.Badge;
        var phaseHeader = ResolveFleetTimelinePhaseHeader(badge);
        var headerTitle = BuildFleetTimelineLogHeader(log, phaseHeader);
        var headerTimeText = log.ObservedAt.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        // Enemy candidate rows are built only for 航行 logs; every other badge gets an empty row
        // list.
        var shipRows = string.Equals(badge, "航行", StringComparison.Ordinal)
            ? CreateEnemyCandidateShipRows(log)
            : Array.Empty<IReadOnlyList<EnemyPreviewShipViewModel>>();
        var entry = LogEntryViewModel.Create(log.ObservedAt, badge, log.Text)
            .WithGroup(groupKey, headerTitle, headerTimeText, BattleTimelineLogFormatting.BuildSortKey(sequence, 0, 0))
            .WithPhase(string.Create(CultureInfo.InvariantCulture, $"{groupKey}#00-{phaseHeader}"), phaseHeader, badge)
            .WithSortieNode(log.NodeNo ?? 0)
            .WithEnemyPreviewShipRows(shipRows);
        entry.Channels = LogChannel.FleetTimeline;
        AppendLogEntry(TimelineItems, entry, MaxTimelineEntries);

        ScheduleDelayedFleetImageRefreshes();
    }

    /// <summary>
    /// For 航行, the header is the first line of the text up to the first '/', trimmed. For example,
    /// "1-1 A / 敵発見\n…" becomes "1-1 A". A blank result falls back to 航行.
    /// </summary>
    private static string BuildFleetTimelineLogHeader(SortieLogSnapshot log, string phaseHeader)
    {
        if (string.Equals(phaseHeader, "航行", StringComparison.Ordinal))
        {
            var firstLine = log.Text.Split('\n', 2, StringSplitOptions.None)[0];
            var title = firstLine.Split('/', 2, StringSplitOptions.TrimEntries)[0];
            return string.IsNullOrWhiteSpace(title) ? "航行" : title;
        }

        return phaseHeader;
    }

    /// <summary>
    /// Every badge maps to itself, except the two expedition badges, which merge into 遠征.
    /// </summary>
    private static string ResolveFleetTimelinePhaseHeader(string badge)
    {
        return badge switch
        {
            "航行" => "航行",
            "陣形" => "陣形",
            "資源" => "資源",
            "渦潮" => "渦潮",
            "海域" => "海域",
            "工廠" => "工廠",
            "遠征出発" or "遠征帰投" => "遠征",
            _ => badge,
        };
    }

    /// <summary>
    /// Narration groups by GroupKey alone. The timeline nests PhaseKey groups inside each GroupKey
    /// group.
    /// </summary>
    private void ConfigureLogGrouping()
    {
        AddGroupDescriptions(NarrationItems, nameof(LogEntryViewModel.GroupKey));
        AddGroupDescriptions(TimelineItems, nameof(LogEntryViewModel.GroupKey), nameof(LogEntryViewModel.PhaseKey));
    }

    private static void AddGroupDescriptions(ObservableCollection<LogEntryViewModel> items, params string[] propertyNames)
    {
        // GetDefaultView returns the shared view that bound controls display, so these settings
        // reach the UI. Clearing first makes repeated calls replace the grouping rather than stack
        // it.
        var view = CollectionViewSource.GetDefaultView(items);
        view.GroupDescriptions.Clear();
        foreach (var propertyName in propertyNames)
        {
            view.GroupDescriptions.Add(new PropertyGroupDescription(propertyName));
        }

        if (view is ListCollectionView listView)
        {
            // The custom comparer orders entries by their sort keys. This lets report entries
            // appended late still sit inside the groups they belong to.
            listView.CustomSort = LogEntrySortKeyComparer.Instance;
        }
    }

    /// <summary>
    /// Trimming removes the entries added earliest, not the ones with the lowest sort key. A late
    /// report with a low key can outlive older entries.
    /// </summary>
    private static void AppendLogEntry(ObservableCollection<LogEntryViewModel> items, LogEntryViewModel entry, int max)
    {
        items.Add(entry);
        while (items.Count > max)
        {
            items.RemoveAt(0);
        }
    }

    private static void RemovePlaceholder(ObservableCollection<LogEntryViewModel> items)
    {
        if (items.Count == 1 && items[0].IsPlaceholder)
        {
            items.Clear();
        }
    }

    private void UpdateReceiveStats()
    {
        _ = networkObserver?.ObservedImageEligibleCount;
    }

    private ImageCacheStatistics? RefreshImageCacheStatus()
    {
        // Without a cache the count is reset to 0 and null is returned. ReportImageCacheStatus
        // treats null the same as zero images.
        if (receivedImageCache is null)
        {
            cachedImageCount = 0;
            UpdateReceiveStats();
            return null;
        }

        var stats = receivedImageCache.GetStatistics();
        cachedImageCount = stats.ValidImages;
        UpdateReceiveStats();
        return stats;
    }

    private void ReportImageCacheStatus()
    {
        var stats = RefreshImageCacheStatus();
        if ((stats?.ValidImages ?? 0) > 0)
        {
            AppendReceiveDiagnostic($"WebView2 受信済み画像キャッシュ読み込み: {stats!.ValidImages} 件");
            return;
        }

        AppendReceiveDiagnostic("WebView2 の受信済み艦娘画像キャッシュが空です。表示はサーバー再取得なしで、既に受信済みの Cache_Data だけを参照します。");
    }

    private void SetStatus(string text)
    {
        // Calls from other threads are queued to the UI thread and return before the text changes.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => SetStatus(text));
            return;
        }

        StatusBarText.Text = text;
    }

    /// <summary>
    /// The busy flag and the disabled button block re-entry while the toggle is saved and applied.
    /// The setting flips before saving. On any failure the in-memory settings go back to the
    /// previous value and the error is posted to the narration log.
    /// </summary>
    private async void OnMobileCastClick(object sender, RoutedEventArgs e)
    {
        if (mobileCastToggleInProgress)
        {
            return;
        }

        mobileCastToggleInProgress = true;
        MobileCastButton.IsEnabled = false;
        var previous = settings;
        settings = settings with { EnableMobileRemoteAccess = !settings.EnableMobileRemoteAccess };

        try
        {
            await settingsStore.SaveAsync(settings);
            await ApplyMobileCastSettingAsync(rethrowOnFailure: true);
        }
        catch (Exception ex)
        {
            settings = previous;
            Log.Warning(ex, "臨時出張所の切り替えに失敗");
            AppendFleetCommunication($"[臨時出張所] 切り替えに失敗しました: {ex.Message}");
        }
        finally
        {
            mobileCastToggleInProgress = false;
            MobileCastButton.IsEnabled = true;
            // Runs in finally, so the button always shows the controller's current status, whether
            // the toggle worked or not.
            RefreshMobileCastButtonState();
        }
    }

    private void RefreshMobileCastButtonState()
    {
        SetMobileCastButtonState(mobileCastController.GetStatus());
    }

    /// <summary>
    /// Covers three states. Running is shown in green. Enabled but not yet running is shown in
    /// amber, with the controller's status message as the tooltip. Disabled is shown in neutral
    /// colours.
    /// </summary>
    private void SetMobileCastButtonState(MobileCastStatus status)
    {
        if (status.Running)
        {
            MobileCastButton.ToolTip = "臨時出張所を停止";
            AutomationProperties.SetName(MobileCastButton, "臨時出張所を停止");
            MobileCastButton.Background = BrushFactory.FrozenRgb(27, 79, 58);
            MobileCastButton.BorderBrush = (Brush)FindResource("SuccessBrush");
            MobileCastButton.Foreground = BrushFactory.FrozenRgb(217, 255, 230);
            return;
        }

        if (settings.EnableMobileRemoteAccess)
        {
            MobileCastButton.ToolTip = status.Message;
            AutomationProperties.SetName(MobileCastButton, "臨時出張所の起動待ち");
            MobileCastButton.Background = BrushFactory.FrozenRgb(74, 59, 28);
            MobileCastButton.BorderBrush = BrushFactory.FrozenRgb(165, 124, 34);
            MobileCastButton.Foreground = BrushFactory.FrozenRgb(255, 237, 181);
            return;
        }

        MobileCastButton.ToolTip = "臨時出張所を開始";
        AutomationProperties.SetName(MobileCastButton, "臨時出張所を開始");
        MobileCastButton.Background = BrushFactory.FrozenRgb(35, 42, 52);
        MobileCastButton.BorderBrush = BrushFactory.FrozenRgb(61, 74, 90);
        MobileCastButton.Foreground = (Brush)FindResource("TextBrush");
    }

    /// <summary>
    /// Generation is skipped when there is no LLM, when narration or battle reports are off, or
    /// when the prompt is blank. A refused or empty reply is dropped silently. The report joins the
    /// battle's own group with sort key (battleSeq, 98, 0), so it sorts among that battle's entries
    /// rather than at the end of the list.
    /// </summary>
    private async Task AddBattleReportNarrationAsync(
        VoyageRecord voyage,
        VoyageBattleRecord battle,
        string resultRank,
        string mvpShipName,
        int battleSeq,
        string battleKey,
        string battleHeader,
        string battleTimeText)
    {
        if (llmController.Current is null || !settings.EnableNarration || !settings.GenerateBattleReport)
        {
            return;
        }

        try
        {
            var prompt = battleReportPromptBuilder.Build(voyage, battle, resultRank, mvpShipName);
            if (string.IsNullOrWhiteSpace(prompt))
            {
                return;
            }

            var generated = await llmController.GenerationGateway.CompleteAsync(new LlmGatewayRequest(
                "battle-report",
                prompt)
            {
                RequestTimeout = TimeSpan.FromSeconds(20),
                DuplicateKey = "battle-report:" + battle.BattleId,
                MaxQueuedOrRunning = 3
            }).ConfigureAwait(false);

            if (!generated.Succeeded || string.IsNullOrWhiteSpace(generated.Value))
            {
                return;
            }

            var text = generated.Value;
            // Background priority lets UI work that is already queued run before the report is
            // added.
            await Dispatcher.InvokeAsync(() =>
            {
                RemovePlaceholder(NarrationItems);
                AppendLogEntry(
                    NarrationItems,
                    LogEntryViewModel.Create(DateTimeOffset.Now, "戦果報告", text).WithGroup(
                        battleKey,
                        battleHeader,
                        battleTimeText,
                        BattleTimelineLogFormatting.BuildSortKey(battleSeq, 98, 0)),
                    MaxNarrationEntries);
            }, DispatcherPriority.Background);
        }
        catch (OperationCanceledException cancellation)
        {
            // Both a timeout and any other failure reset the LLM controller. Only the context
            // message differs between them.
            await ResetLlmAfterRequestFailureAsync(cancellation, "戦闘詳報ナレーション生成がタイムアウト");
        }
        catch (Exception ex)
        {
            await ResetLlmAfterRequestFailureAsync(ex, "戦闘詳報ナレーション生成に失敗");
        }
    }

    /// <summary>
    /// Records <paramref name="voyageId"/> as reported and reports whether it was not already there.
    /// Eviction is FIFO over a bounded window.
    /// </summary>
    private bool TryMarkSortieReportGenerated(string voyageId)
    {
        if (!generatedSortieReportVoyageIds.Add(voyageId))
        {
            return false;
        }

        // The queue records insertion order for eviction. Once it is longer than
        // GeneratedSortieReportIdCap, the oldest id leaves both the queue and the set, so that
        // voyage could be reported again.
        generatedSortieReportVoyageOrder.Enqueue(voyageId);
        while (generatedSortieReportVoyageOrder.Count > GeneratedSortieReportIdCap)
        {
            generatedSortieReportVoyageIds.Remove(generatedSortieReportVoyageOrder.Dequeue());
        }

        return true;
    }

    /// <summary>
    /// The voyage is marked before generation starts. A report that then fails or is refused is not
    /// attempted again while its id stays in the window.
    /// </summary>
    private async Task AddSortieReportNarrationAsync(VoyageRecord voyage)
    {
        if (llmController.Current is null || !settings.EnableNarration || !settings.GenerateSortieReport)
        {
            return;
        }

        var prompt = sortieReportPromptBuilder.Build(voyage);
        if (string.IsNullOrWhiteSpace(prompt) || !TryMarkSortieReportGenerated(voyage.VoyageId))
        {
            return;
        }

        // The sequence is reserved above currentBattleSeq before the await. The report group
        // therefore sorts after that sortie's battle groups, and entries added during generation
        // get higher numbers.
        var sortSeq = ReserveLogGroupSequence(currentBattleSeq);
        try
        {
            var generated = await llmController.GenerationGateway.CompleteAsync(new LlmGatewayRequest(
                "sortie-report",
                prompt)
            {
                SystemPrompt =
                    "あなたは艦隊司令部に所属する通信担当です。\n" +
                    "以下の出撃詳報を、提督への帰投報告としてまとめてください。\n" +
                    "戦闘だけに絞り、時系列を保ち、一戦ごとの被害報告、最終戦の決着、" +
                    "出撃中に邂逅した艦娘、末尾の出撃結果を含めてください。\n" +
                    "300から500文字。",
                RequestTimeout = TimeSpan.FromSeconds(45),
                DuplicateKey = "sortie-report:" + voyage.VoyageId,
                MaxQueuedOrRunning = 3
            }).ConfigureAwait(false);
            if (!generated.Succeeded || string.IsNullOrWhiteSpace(generated.Value))
            {
                return;
            }

            var text = generated.Value;
            var groupKey = "sortie-report-" + voyage.VoyageId;
            // A voyage with no end time is stamped with the current local time.
            var groupTimeText = (voyage.EndedAt ?? DateTimeOffset.Now).ToLocalTime()
                .ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            await Dispatcher.InvokeAsync(() =>
            {
                RemovePlaceholder(NarrationItems);
                AppendLogEntry(
                    NarrationItems,
                    LogEntryViewModel.Create(DateTimeOffset.Now, "出撃詳報", text).WithGroup(
                        groupKey,
                        "出撃詳報",
                        groupTimeText,
                        BattleTimelineLogFormatting.BuildSortKey(sortSeq, 99, 0)),
                    MaxNarrationEntries);
            }, DispatcherPriority.Background);
        }
        catch (OperationCanceledException cancellation)
        {
            await ResetLlmAfterRequestFailureAsync(cancellation, "出撃詳報ナレーション生成がタイムアウト");
        }
        catch (Exception exception)
        {
            await ResetLlmAfterRequestFailureAsync(exception, "出撃詳報ナレーション生成に失敗");
        }
    }

    /// <summary>
    /// Surfaces the estimated condition recovery on the fleet tab headers and clears targets that
    /// have passed, notifying the recovery for each of them.
    /// Returns true when fleet 1's target has passed.
    /// </summary>
    private bool UpdateConditionEtaCountdowns()
    {
        // Fleet ids are 1-based and index FleetTabItems at fleetId - 1. The tab count is passed so
        // the rules can bound the ids they return.
        if (!harborNotificationRules.HasConditionRecoveryTargets)
        {
            return false;
        }

        var firstFleetRecovered = false;
        foreach (var recoveryTarget in harborNotificationRules.GetConditionRecoveryTargets(FleetTabItems.Count))
        {
            var fleetId = recoveryTarget.FleetId;
            var target = recoveryTarget.Target;
            var fleet = FleetTabItems[fleetId - 1];
            if (CountdownFormat.IsCountdownComplete(target))
            {
                fleet.ConditionEtaText = "回復済み";
                fleet.ConditionEtaToolTip =
                    $"cond {settings.ConditionRecoveryThreshold} 到達予定時刻を経過(母港で確定)";
                // The target is cleared before notifying, so the next tick does not handle it
                // again. The |= keeps the flag true once fleet 1 has recovered during this pass.
                harborNotificationRules.ClearConditionRecoveryTarget(fleetId);
                harborNotificationRules.NotifyConditionRecovered(fleetId, target);
                firstFleetRecovered |= fleetId == 1;
            }
            else
            {
                fleet.ConditionEtaText = CountdownFormat.FormatConditionEtaCountdown(target);
                fleet.ConditionEtaToolTip =
                    $"cond {settings.ConditionRecoveryThreshold} まで {target.ToLocalTime():HH:mm} 予定";
            }

            // Readiness is refreshed for every fleet with a target, whether it has recovered or is
            // still counting down.
            ApplyFleetReadiness(fleet, fleetId, latestHarborSnapshot.GetFleet(fleetId));
        }

        return firstFleetRecovered;
    }
}
