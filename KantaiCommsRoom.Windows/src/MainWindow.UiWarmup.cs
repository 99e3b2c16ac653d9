/*
 * Keeps the base-screen image cache and its report in step with the UI. ReportImageCacheStatus
 * publishes the cache report to the loading host and the fleet formation window, and warns once
 * when inventory readiness is blocked. RecoverMasterShipMetadataIfChangedAsync reloads the cache
 * when stored master metadata no longer matches it. RefreshFleetImagesAfterDelayAsync retries
 * missing fleet images on a fixed schedule until none remain or it is superseded. The rest are
 * helpers for names, targeting-slot comparison and the missing-inventory JSON.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Toolkit.Uwp.Notifications;
using KantaiCommsRoom.Core.Battle;
using KantaiCommsRoom.Core.Battle.Events;
using KantaiCommsRoom.Core.Battle.PhysicalEstimation;
using KantaiCommsRoom.Core.Battle.SessionObservation;
using KantaiCommsRoom.Core.Battle.Records;
using KantaiCommsRoom.Core.Battle.Shelling;
using KantaiCommsRoom.Core.Browser;
using KantaiCommsRoom.Core.Communications;
using KantaiCommsRoom.Core.Community;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.MetadataCoverage;
using KantaiCommsRoom.Core.ModernizationLimitBreak;
using KantaiCommsRoom.Core.Narration.Character;
using KantaiCommsRoom.Core.Narration.Conversation;
using KantaiCommsRoom.Core.Narration.Logging;
using KantaiCommsRoom.Core.Narration.Prompts;
using KantaiCommsRoom.Core.Narration.Runtime;
using KantaiCommsRoom.Core.Quests;
using KantaiCommsRoom.Windows.Services;
using KantaiCommsRoom.Windows.Browser;
using KantaiCommsRoom.Windows.Models;
using System.Text.Json;
using System.Threading.Channels;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Web.WebView2.Core;
using Velopack;
using Velopack.Sources;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using NavigationView = Wpf.Ui.Controls.NavigationView;
using UseCaseStatus = KantaiCommsRoom.Core.Narration.UseCaseStatus;
using UserControl = System.Windows.Controls.UserControl;
using KantaiCommsRoom.Windows.ViewModels;
using KantaiCommsRoom.Core.NarrationLab.Services;
using KantaiCommsRoom.Core.Narration.Audio;
using KantaiCommsRoom.Core.Narration.Conversation.Extraction;
using KantaiCommsRoom.Core.Narration.Conversation.Extraction.Llm;
using KantaiCommsRoom.Core.Narration.Conversation.Extraction.Heuristic;
using KantaiCommsRoom.Core.Narration.Conversation.Tasks;
using KantaiCommsRoom.Core.Narration.Conversation.Tasks.BattleVoice;
using KantaiCommsRoom.Core.Narration.Conversation.Recording;
using KantaiCommsRoom.Core.Narration.Conversation.Playback;
using KantaiCommsRoom.Core.Narration.Conversation.Telemetry;
using KantaiCommsRoom.Core.Narration.Prompts.BattleVoice;
using KantaiCommsRoom.Core.Narration.Showcase;
using KantaiCommsRoom.Core.Narration.Showcase.Screenshots;
using KantaiCommsRoom.Windows.Narration.Audio;
using KantaiCommsRoom.Windows.Narration.Conversation;
using KantaiCommsRoom.Windows.Narration.LLM;
using KantaiCommsRoom.Core.Narration.LLM;
using ChatMessage = KantaiCommsRoom.Core.Narration.Conversation.Prompts.ChatMessage;
using ILLMBackend = KantaiCommsRoom.Core.Narration.LLM.ILLMBackend;
using KantaiCommsRoom.Core.QuestTracking;
using SpeechProfile = KantaiCommsRoom.Core.Narration.RuntimeNarration.ClientSpeechProfile;
using SpeechAudioEntry = KantaiCommsRoom.Core.Narration.RuntimeNarration.ClientSpeechAudioEntry;
using SpeechEvent = KantaiCommsRoom.Core.Narration.RuntimeNarration.ClientSpeechEvent;
using SpeechEventType = KantaiCommsRoom.Core.Narration.RuntimeNarration.ClientSpeechEventType;
using TargetingToastContext = KantaiCommsRoom.Core.Narration.RuntimeNarration.ClientTargetingToastContext;

namespace KantaiCommsRoom.Windows;

public partial class MainWindow
{
    /// <summary>
    /// No-op until the cache exists.
    /// </summary>
    private void ReportImageCacheStatus()
    {
        if (receivedImageCache is null)
        {
            return;
        }

        // The report is stored in imageCacheReport before the warning check, which reads that
        // field rather than a parameter.
        imageCacheReport = receivedImageCache.BuildReport();
        LoadingHost.SetImageCacheReport(imageCacheReport);
        // Warns at most once: imageCacheInventoryWarned is set the first time a blocked gate is
        // seen and is never cleared here.
        WarnInventoryReadinessIfBlocked();
        FleetFormationWindow.SetImageCache(receivedImageCache);
        SetStatus($"ベース画質読み込みキャッシュ: {imageCacheReport.TotalSizeLabel}");
    }

    /// <summary>
    /// ログイン待ち開始の節目で、Storage 側の艦船/装備 metadata を Client 表示 cache へ再同期する。
    /// 起動直後に命名待ち等で取りこぼした metadata は Storage に保存済みのため、
    /// ここで差分検知した時だけ Client より Storage が新しい metadata を補って再描画する。
    /// </summary>
    private async Task RecoverMasterShipMetadataIfChangedAsync(string reason)
    {
        if (storage is null
            || receivedImageCache is null
            || imageCacheMasterMetadataAutoReloadInProgress)
        {
            return;
        }

        // Compares the cache signature with the latest stored harbor snapshot and the current deck
        // builder snapshot, and returns without reloading on a match. ConfigureAwait(true) keeps
        // the continuation on the UI thread for the reload and logging that follow.
        if (receivedImageCache.SameMasterShipMetadataSignature(
                await storage.LoadLatestHarborSnapshotAsync().ConfigureAwait(true),
                latestDeckBuilderSnapshot))
        {
            return;
        }

        // Set only after the comparison and cleared in finally, so a failed reload does not block
        // later attempts.
        imageCacheMasterMetadataAutoReloadInProgress = true;
        try
        {
            // The reload finishes before readiness is rechecked, so the check sees the refreshed
            // cache.
            await ReloadBaseScreenImageCacheAsync().ConfigureAwait(true);
            await CheckInventoryReadinessAfterUiChangeAsync().ConfigureAwait(true);
            LogLine($"艦船マスタ差分を検知し、Clientの艦船/装備metadataキャッシュを最新化しました ({reason})");
            debugLogWriter?.Write(
                $"image-cache-master-recovered reason={reason}",
                nowMs: null,
                path: debugLogWriter.AppLogPath,
                extra: new
                {
                    cacheDir = settings.ImageCacheDir,
                });
        }
        catch (Exception ex)
        {
            // A failure is only written to the debug log; the caller is not told.
            debugLogWriter?.Write(
                $"image-cache-master-recover-failed reason={reason} ex={ex.GetType().Name} msg={ex.Message}",
                nowMs: null,
                path: debugLogWriter.AppLogPath,
                extra: new
                {
                    cacheDir = settings.ImageCacheDir,
                });
        }
        finally
        {
            imageCacheMasterMetadataAutoReloadInProgress = false;
        }
    }

    /// <summary>
    /// Each step waits, captures missing image paths on the dispatcher, resolves them on the thread
    /// pool and applies the results back on the dispatcher.
    /// </summary>
    private async Task RefreshFleetImagesAfterDelayAsync(CancellationToken cancellationToken, int generation)
    {
        try
        {
            foreach (var delay in DelayedFleetImageRefreshIntervals)
            {
                await Task.Delay(delay, cancellationToken);
                var missingPaths = await Dispatcher.InvokeAsync(
                    () => CaptureMissingFleetImagePaths(),
                    DispatcherPriority.Background);
                // Stops when nothing is missing, the window is closing, cancellation was
                // requested, or the generation changed because a newer refresh has started.
                if (missingPaths.Length == 0
                    || isClosing
                    || cancellationToken.IsCancellationRequested
                    || generation != delayedFleetImageRefreshGeneration)
                {
                    return;
                }

                // Resolving runs off the UI thread with the same token, so cancellation can stop
                // it in the middle of a step.
                var resolved = await Task.Run(
                    () => ResolveMissingFleetImages(missingPaths, cancellationToken),
                    cancellationToken);
                var remainingCount = await Dispatcher.InvokeAsync(
                    () => ApplyResolvedFleetImages(missingPaths, resolved),
                    DispatcherPriority.Background);
                // Stops early once every captured path is filled; otherwise the next interval
                // retries what remains.
                if (remainingCount == 0)
                    return;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Cancellation ends the retries quietly; any other error is logged and also ends them.
            Serilog.Log.Warning(ex, "遅延画像キャッシュ反映に失敗");
            debugLogWriter?.Write("image-cache delayed-fill-failed " + ex.GetType().Name);
        }
    }
}

public partial class MainWindow
{
    /// <summary>
    /// Fires only for a report whose inventory gate is Blocked, and only once. It writes counts and
    /// the missing list to the debug log and the app log, then narration and the status line.
    /// </summary>
    private void WarnInventoryReadinessIfBlocked()
    {
        var report = imageCacheReport;
        if (report is null
            || imageCacheInventoryWarned
            || report.Inventory.GateStatus != CacheInventoryGateStatus.Blocked)
        {
            return;
        }
        // Set before any output, so later reports skip the warning even if this one fails part
        // way.
        imageCacheInventoryWarned = true;
        debugLogWriter?.Write(
            $"image-cache-inventory-blocked missing={report.Inventory.MissingCount} ttl={report.Inventory.TotalTtlSeconds}",
            path: debugLogWriter.AppLogPath);
        // The indented JSON goes into the app log line; the debug entry gets the raw Missing list.
        var missingJson = SerializeInventoryMissing(report);
        debugLogWriter?.Write("image-cache-inventory-missing", extra: new
        {
            gateStatus = report.Inventory.GateStatus.ToString(),
            requiredShipCount = report.Inventory.RequiredShipCount,
            presentShipCount = report.Inventory.PresentShipCount,
            missingCount = report.Inventory.MissingCount,
            totalTtlSeconds = report.Inventory.TotalTtlSeconds,
            resolvedWithoutMetaCount = report.Inventory.ResolvedWithoutMetaCount,
            thumbnailRequiredCount = report.Inventory.ThumbnailRequiredCount,
            shipFullDeformRequiredCount = report.Inventory.ShipFullDeformRequiredCount,
            itemIconRequiredCount = report.Inventory.ItemIconRequiredCount,
            missing = report.Inventory.Missing,
        });
        LogLine(
            $"画像キャッシュ未充足: 必要艦 {report.Inventory.MissingCount} 種、TTL {report.Inventory.TotalTtlSeconds}秒\n{missingJson}");
        Narration(
            "キャッシュ",
            $"ゲーム画面の画像キャッシュが十分に作られていません（未充足 {report.Inventory.MissingCount} 種）。主な原因は、船団の初期化選択中、またはカメラ AI のズーム演出中にログインしたことです。次の手順でキャッシュを再構築してください: (1) ログアウト　(2) 艦隊設定　(3) 船団初期化で母港から開始　(4) 母港で 2 秒待機　(5) ログイン。それでも直らない場合は高画質 15 分の事前ブーストを試してください。");
        SetStatus("画像キャッシュ未充足: ログアウト→初期化→ログインで再ログインを促しています");
    }

    /// <summary>
    /// Equal only when both lists have the same length and the same names in the same order,
    /// compared ordinally; A,B and B,A differ.
    /// </summary>
    private static bool SameTargetingIdentityCoverage(
        TargetingSlotPlacementResult current,
        TargetingSlotPlacementResult published)
    {
        if (current.CoveredTargetingSlotNames.Count != published.CoveredTargetingSlotNames.Count)
            return false;

        for (var i = 0; i < current.CoveredTargetingSlotNames.Count; i++)
        {
            if (!string.Equals(
                    current.CoveredTargetingSlotNames[i],
                    published.CoveredTargetingSlotNames[i],
                    StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Picks the first non-blank of the Japanese and English names, then the id as text, then
    /// unknownName; (null, "X", 42, "?") gives "X" and (" ", null, null, "?") gives "?".
    /// </summary>
    private static string JapaneseName(string? japaneseName, string? englishName, int? fallbackId, string unknownName)
        => !string.IsNullOrWhiteSpace(japaneseName)
            ? japaneseName
            : !string.IsNullOrWhiteSpace(englishName)
                ? englishName
                : fallbackId.HasValue
                    ? fallbackId.Value.ToString()
                    : unknownName;

    private static string SerializeInventoryMissing(ImageCacheReport report)
    {
        // An empty list gives the literal [] without building serializer options.
        if (report.Inventory.Missing.Count == 0)
            return "[]";
        // Null properties, such as a missing representativeUri, are left out of the output.
        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        };
        // Rarity and the three targeting slots are written with ToString, so the log holds their
        // text form.
        return JsonSerializer.Serialize(
            report.Inventory.Missing.Select(m => new
            {
                shipId = m.ShipId,
                rarity = m.ShipRarity.ToString(),
                firepower = m.BattleFirepower,
                front = m.Targeting.FrontSlot.ToString(),
                midi = m.Targeting.MidiSlot.ToString(),
                bottom = m.Targeting.BottomSlot.ToString(),
                cacheKey = m.CacheKey,
                representativeUri = m.RepresentativeUri,
            }),
            options);
    }
}
