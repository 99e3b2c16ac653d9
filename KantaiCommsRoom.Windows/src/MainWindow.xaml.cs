/*
 * Partial main-window class that holds the window's state: battle presentation, the tool windows
 * it opens, refresh cancellation, diagnostics probes and cached harbor and roster snapshots. The
 * code below opens the external air-power simulator from the latest harbor and roster snapshots,
 * and refreshes repair countdowns for the first fleet tab. It also posts one battle-end summary
 * per battle key. That summary's timeline is released on a background task whose cancellation
 * source sits in timelineCancellationSources until the release ends. The source is then removed on
 * the dispatcher and disposed, and buffered quest-progress events are flushed.
 */
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Threading;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using KantaiCommsRoom.Core.Akashi;
using KantaiCommsRoom.Core.Battle.Events;
using KantaiCommsRoom.Core.Battle.Presentation;
using KantaiCommsRoom.Core.Battle.Timeline;
using KantaiCommsRoom.Windows.BattleVoice;
using KantaiCommsRoom.Core.Browser;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.Kancolle.Parsers;
using KantaiCommsRoom.Core.Pipeline;
using KantaiCommsRoom.Core.Storage;
using KantaiCommsRoom.Windows.Browser;
using KantaiCommsRoom.Windows.Overlays;
using KantaiCommsRoom.Windows.RemoteAccess;
using KantaiCommsRoom.Windows.Services;
using Microsoft.Web.WebView2.Core;
using Serilog;
using Wpf.Ui.Controls;

namespace KantaiCommsRoom.Windows;

public partial class MainWindow : FluentWindow
{
    /// <summary>
    /// Import URLs up to this many characters are opened directly; longer ones fall back to copying
    /// the import JSON to the clipboard in OpenAirPowerSimulator.
    /// </summary>
    private const int ExternalImportUrlLengthLimit = 24000;
    private const bool BattleTimelinePinDrivenShellingEnabled = true;
    /// <summary>
    /// Starts as the Empty rule set rather than null, so the field always holds a rule set.
    /// </summary>
    private BattlePresentationRuleSet battlePresentationRuleSet = BattlePresentationRuleSet.Empty;
    private string? battleMissDisplayTextureKey;
    private BattleVisualTextureFrame? battleMissDisplayTextureFrame;
    private BattleTimelineLiveReleaseSession? activeTimelineReleaseSession;
    private BattlePresentationOrderMap? battlePresentationOrderMap;

    private int currentBattleSeq;
    private bool currentBattleIsDay;
    private bool sortieGimmickAnnounced;
    private int? reservedSortieStartGroupSeq;
    private ShipListWindow? shipListWindow;
    private EquipmentListWindow? equipmentListWindow;
    private ExpeditionViewerWindow? expeditionViewerWindow;
    private ResourceChartWindow? resourceChartWindow;
    private VoyageJournalWindow? voyageJournalWindow;
    private WorkshopRecordsWindow? workshopRecordsWindow;
    private AirBaseWindow? airBaseWindow;
    private MapGaugeWindow? mapGaugeWindow;
    private AkashiWindow? akashiWindow;
    private FleetDetailWindow? fleetDetailWindow;
    private readonly ExpeditionSidePanelController expeditionSidePanelController;
    private CancellationTokenSource? delayedFleetImageRefreshCancellationSource;
    private CancellationTokenSource? imageCacheUiRefreshCancellationSource;
    private int? lastRosterSignature;
    private int delayedFleetImageRefreshGeneration;
    private int imageCacheUiRefreshGeneration;
    private const int FleetDisplayRowCapacity = 7;
    private CancellationTokenSource? harborDashboardRefreshCancellationSource;
    private int harborDashboardRefreshGeneration;
    private SecretaryArtView? secretaryArt;
    private ResourceHeaderView? resourceHeader;
    private HarborTimersView? harborTimers;
    private int rocketBarrageIconType;
    private bool postingLlmStartupGreeting;
    /// <summary>
    /// System prompt that asks the model to answer with only the greeting body as one Japanese
    /// sentence, with no preamble, explanation, bullets, quotes, symbols or emoji.
    /// </summary>
    private const string LlmGreetingSystemPrompt =
        "あなたは艦隊司令部の女性通信士官です。返答は挨拶の本文だけを日本語1文で出力し、前置き・説明・箇条書き・引用符・記号・絵文字は一切付けないこと。";
    /// <summary>
    /// User prompt for the connectivity check after the LLM starts: it asks for a one-sentence
    /// greeting to the admiral and includes an example reply.
    /// </summary>
    private const string LlmGreetingPrompt =
        "LLM 起動の疎通確認です。着任中の提督への短い挨拶を1文だけ返してください。例: 提督、通信を回復しました。艦隊、通常任務に復帰します。";
    private ReceiveLogWindow? receiveLogWindow;
    private bool mobileCastToggleInProgress;
    private const int GeneratedSortieReportIdCap = 512;
    private NotificationCoordinator? notifications;
    private Browser.NetworkObserver? networkObserver;
    private Browser.V8ExecutionProfileObserver? v8ExecutionProfileObserver;
    private CancellationTokenSource? gameFrameRateProbeCancellation;
    private Task? gameFrameRateProbeTask;
    private Task? queuedV8CompletionTask;
    private CancellationTokenSource? pixiProbeCancellation;
    private Services.ApiLogWriter? apiLogWriter;
    private int observedRouteCount;
    private int fetchableApiRouteCount;
    private int fetchedApiBodyCount;
    private int failedApiBodyCount;
    private int cdpRouteCount;
    private int webView2RouteCount;
    private int observedImageCacheEvents;
    private int imageCachedUiFlushScheduled;
    private Task? observedResponsePumpTask;
    /// <summary>
    /// Timing thresholds in milliseconds: a slow UI apply, the hang-probe tick interval, and the
    /// delay beyond which a hang probe is reported.
    /// </summary>
    private const double UiApplySlowThresholdMs = 150.0;
    private const double UiHangProbeIntervalMs = 500.0;
    private const double UiHangProbeReportThresholdMs = 400.0;
    private DispatcherTimer? uiHangProbeTimer;
    private long uiHangProbeLastTickAt;
    private int uiHangProbeLastGen0;
    private int uiHangProbeLastGen2;

    /// <summary>
    /// Script evaluated in the game page: if createjs tweens exist, it reports the tween count and,
    /// for up to 60 tweens, the target's type, visibility, position and alpha plus its parent's
    /// details, all as JSON; any exception comes back as {err}.
    /// </summary>
    private const string PixiProbeExpression =
        "(function(){try{var tc=0;var tw=[];if('createjs' in window&&createjs.Tween){var tweens=createjs.Tween._tweens||[];tc=tweens.length;for(var i=0;i<tweens.length&&i<60;i++){var t=tweens[i];if(!t)continue;var tgt=t._target;if(!tgt)continue;var p=tgt.parent;var pp=p&&p.parent?p.parent:null;tw.push({tt:tgt.constructor?tgt.constructor.name:'?',tv:!!tgt.visible,tx:tgt.x,ty:tgt.y,ta:tgt.alpha,pt:p&&p.constructor?p.constructor.name:'?',pv:p?!!p.visible:null,pp:pp&&pp.constructor?pp.constructor.name:'?',pc:p&&p.children?p.children.length:0});}}return JSON.stringify({tc:tc,tw:tw});}catch(e2){return JSON.stringify({err:e2.message});}})()";

    private readonly QuestProgressCoordinator questProgressCoordinator;
    private int questProgressPeriodCheckElapsedSeconds;
    private readonly MobileCastController mobileCastController;
    private readonly RemoteWebViewPointerReceiver remoteWebViewPointerReceiver;

    private int gameVolumeApplyInProgress;
    private int gameVolumeApplyPending;
    private bool isMuted;
    private bool gameVolumeApplyLogged;

    private GameFitController? gameFitController;
    private GameBackdropView? gameBackdrop;

    private SortieMapView? sortieMap;
    private BrowserCacheMapImageProvider? sortieMapImageProvider;
    private bool isInWindowMoveLoop;
    private bool isWindowResizeLoop;
    private bool gameDragSnapshotActive;
    /// <summary>
    /// Win32 window messages for sizing, moving, and entering or leaving the modal size/move loop;
    /// they go with isInWindowMoveLoop and isWindowResizeLoop.
    /// </summary>
    private const int WmSizing = 0x0214;
    private const int WmMoving = 0x0216;
    private const int WmEnterSizeMove = 0x0231;
    private const int WmExitSizeMove = 0x0232;
    private bool gameFitFailureLogged;
    private bool captureMode;
    private readonly VoyageJournalBuilder voyageJournalBuilder;
    private const int AbyssalShipIdThreshold = 1500;
    private const string NarrationPlaceholder = "ナレーション待機";
    private const string TimelinePlaceholder = "艦隊通信を待機";
    private bool practiceBattleInProgress;
    private int pendingBattleFleetId;

    private MasterNameCatalogStore? masterNameCatalogStore;
    private bool firstNavigationSucceeded;
    private int startupReloadCount;
    private BattleTimelineFlowLogWriter? battleTimelineFlowLogWriter;
    private BattleLogBundleWriter? battleLogBundleWriter;
    private DebugLogWriter? debugLogWriter;
    private GameOverlayHost? overlays;
    private ReceivedImageCache? receivedImageCache;
    private MapResourceCache? mapResourceCache;
    private BrowserCacheSpriteAtlasImageProvider? spriteAtlasImageProvider;
    private ShipBannerImageProvider? shipBannerImageProvider;
    private SqliteStorage? storage;
    private AnonymousStatisticsClient? anonymousStatisticsClient;
    private AnonymousStatisticsCoordinator? anonymousStatistics;
    private readonly LlmSessionController llmController;
    private readonly HarborNotificationRules harborNotificationRules;
    private BattleTtsDirector? battleTtsDirector;
    private int cachedImageCount;
    private bool isClosing;
    private bool restartIntoUpdateRequested;
    private bool sortieInProgress;
    private bool sortieFleetCombinedDebugEnabled;
    private SallyMisdeployEvaluationLogState lastSallyMisdeployEvaluationLogState;
    /// <summary>
    /// Update checks run after this many seconds, counted in updateCheckElapsedSeconds.
    /// </summary>
    private const int UpdateCheckIntervalSeconds = 10;
    private int updateCheckElapsedSeconds;
    private HarborSnapshot? latestHarborSnapshot;
    private RosterSnapshot? latestRosterSnapshot;
    private AkashiMasterDocument? akashiMasterDocument;
    private GameImageResolver? gameImages;
    private QuestListView? questList;
    /// <summary>
    /// Upper bounds on the timeline and narration entry counts.
    /// </summary>
    private const int MaxTimelineEntries = 800;
    private const int MaxNarrationEntries = 400;
    private int battleGroupSeq;
    private VoyageRecord? latestActiveVoyage;
    /// <summary>
    /// Script that makes a throwaway canvas, reads the unmasked WebGL renderer and vendor when the
    /// debug extension exists (otherwise the plain values), then loses the context to free it; it
    /// returns {gl:'none'} without WebGL and {error} on an exception.
    /// </summary>
    private const string WebGlRendererProbeExpression =
        "(function(){\r\n  try {\r\n    var c = document.createElement('canvas');\r\n    var gl = c.getContext('webgl') || c.getContext('experimental-webgl');\r\n    if (!gl) { return JSON.stringify({gl:'none'}); }\r\n    var ext = gl.getExtension('WEBGL_debug_renderer_info');\r\n    var renderer = ext ? gl.getParameter(ext.UNMASKED_RENDERER_WEBGL) : gl.getParameter(gl.RENDERER);\r\n    var vendor = ext ? gl.getParameter(ext.UNMASKED_VENDOR_WEBGL) : gl.getParameter(gl.VENDOR);\r\n    var lose = gl.getExtension('WEBGL_lose_context');\r\n    if (lose) { lose.loseContext(); }\r\n    return JSON.stringify({renderer:String(renderer), vendor:String(vendor)});\r\n  } catch(e){ return JSON.stringify({error:String(e)}); }\r\n})()";

    private void OnOpenAirPowerSimulatorClick(object sender, RoutedEventArgs e)
    {
        // The clicked menu item's DataContext is the fleet tab; a sender that is not a MenuItem
        // passes null.
        var fleetIds = ResolveAirPowerSimulatorFleetIds((sender as System.Windows.Controls.MenuItem)?.DataContext);
        // Nothing to simulate, so the click is ignored without a message.
        if (fleetIds.Count == 0)
        {
            return;
        }

        OpenAirPowerSimulator(fleetIds);
    }

    /// <summary>
    /// Maps the tab's fleet targets to fleet ids, keeps only 1 through 4, removes duplicates and
    /// sorts them; for example, targets 3, 1, 3 and 5 give [1, 3].
    /// </summary>
    internal static IReadOnlyList<int> ResolveAirPowerSimulatorFleetIds(object? tabDataContext)
    {
        return ResolveFleetDetailTargets(tabDataContext)
            .Select(fleet => fleet.FleetId)
            .Where(fleetId => fleetId >= 1 && fleetId <= 4)
            .Distinct()
            .Order()
            .ToArray();
    }

    private void OpenAirPowerSimulator(IReadOnlyList<int> fleetIds)
    {
        // The import needs both fleets and equipment, so it stops with a message until a harbor
        // and a roster snapshot have arrived.
        if (latestHarborSnapshot is null || latestRosterSnapshot is null)
        {
            AppendFleetCommunication("[制空権シミュレータ] 艦隊・装備情報をまだ受信していません。母港を開いてから再度お試しください。", null);
            return;
        }

        // An empty air-base list counts as not yet received; the message tells the user to open
        // the sea-area selection screen.
        if (latestHarborSnapshot.AirBases.Count == 0)
        {
            AppendFleetCommunication("[制空権シミュレータ] 基地航空隊情報をまだ受信していません。海域選択画面を開いてから再度お試しください。", null);
            return;
        }

        try
        {
            // Builds both a URL form and a JSON form of the import, including the player's
            // combined-fleet type from the pipeline.
            var import = AirPowerSimulatorImportBuilder.Build(
                latestHarborSnapshot,
                latestRosterSnapshot,
                fleetIds,
                pipeline.ResolvePlayerCombinedFleetType());
            if (import.Url.Length <= ExternalImportUrlLengthLimit)
            {
                ExternalSearchLauncher.OpenExternalUrl(import.Url, "艦隊パネル", "制空権シミュレータ");
                return;
            }

            // Fallback for an oversized URL: copy the JSON, open the simulator's landing page, and
            // tell the user to paste it into the load screen.
            Clipboard.SetText(import.Json);
            ExternalSearchLauncher.OpenExternalUrl("https://noro6.github.io/kc-web/", "艦隊パネル", "制空権シミュレータ");
            AppendFleetCommunication("[制空権シミュレータ] URLが長いため、インポートJSONをクリップボードへコピーしました。読み込み画面へ貼り付けてください。", null);
        }
        catch (Exception ex)
        {
            // Any failure, including in the build, the clipboard or the launcher, is logged and
            // reported in the fleet communication log instead of propagating.
            Log.Warning(ex, "制空権シミュレータ用データの作成に失敗");
            AppendFleetCommunication("[制空権シミュレータ] データを作成できませんでした。母港を開いて最新状態を受信してください。", null);
        }
    }

    /// <summary>
    /// Delegates to akashiRepairTracker; the result maps roster id to the time repair started for
    /// that fleet.
    /// </summary>
    private IReadOnlyDictionary<int, DateTimeOffset> UpdateAkashiRepairTargets(int fleetId, FleetSnapshot? fleetSnapshot, DateTimeOffset observedAt)
    {
        return akashiRepairTracker.UpdateTargets(fleetId, fleetSnapshot, observedAt);
    }

    /// <summary>
    /// Only fleet 1 is tracked, and FleetTabItems[0] is taken as fleet 1's tab.
    /// </summary>
    private void UpdateAkashiRepairCountdowns()
    {
        if (latestHarborSnapshot is null || FleetTabItems.Count == 0)
        {
            return;
        }

        var firstFleet = latestHarborSnapshot.GetFleet(1);
        var repairStartedAt = UpdateAkashiRepairTargets(1, firstFleet, latestHarborSnapshot.ObservedAt);
        foreach (var ship in FleetTabItems[0].Ships)
        {
            // Empty slots (RosterId 0 or below) and ships without a tracked start time get empty
            // text, which clears any earlier countdown.
            ship.AkashiRepairText = ship.RosterId > 0 && repairStartedAt.TryGetValue(ship.RosterId, out var startedAt)
                ? CountdownFormat.FormatAkashiRepairCountdown(startedAt)
                : string.Empty;
        }
    }

    /// <summary>
    /// Picks the drain label for the live segment. A Day segment followed by NightBattle gives
    /// day-to-night, a following Battle gives next-battle, and anything else gives
    /// segment-boundary. The day check is an ordinal comparison with the enum's ToString text.
    /// </summary>
    private static string SegmentCloseReason(BattleTimelineLiveReleaseSession liveSession, KancolleResponseKind nextKind)
    {
        if (nextKind == KancolleResponseKind.NightBattle
            && string.Equals(liveSession.SegmentKind, BattleSegmentKind.Day.ToString(), StringComparison.Ordinal))
        {
            return "segment-close-drain-day-to-night";
        }

        return nextKind == KancolleResponseKind.Battle
            ? "segment-close-drain-next-battle"
            : "segment-close-drain-segment-boundary";
    }

    private bool AppendBattleEndSummary(
        VoyageRecord? voyage,
        BattleResult? result = null,
        string? routeName = null,
        BattleTimelineReleaseOrigin? releaseOrigin = null)
    {
        // One summary per battle: it returns false when no battle is current or when this key
        // already produced a summary.
        if (string.IsNullOrEmpty(currentBattleKey) || string.Equals(lastBattleEndKey, currentBattleKey, StringComparison.Ordinal))
        {
            return false;
        }

        // The key is recorded before anything is posted, so a second call for the same battle is
        // rejected even if this one is still releasing.
        lastBattleEndKey = currentBattleKey;
        if (result?.GimmickCleared == true)
        {
            // Falls back to the latest active voyage when no voyage is passed.
            NotifyGimmickCleared(voyage ?? latestActiveVoyage);
        }

        // Each field is taken from the voyage's last battle record first, then from the result.
        var lastBattle = voyage is not null ? voyage.Battles.LastOrDefault() : null;
        var rank = FirstNonEmpty([lastBattle?.ResultRank, result?.Rank]);
        var enemy = FirstNonEmpty([lastBattle?.EnemyFleetName, result?.EnemyFleetName]);
        var mvpShipNames = ResolveBattleResultMvpNames(voyage, lastBattle, result);
        // At most two MVP names are formatted: the first and the second.
        var mvpShipText = BattleMvpResolver.FormatNames(mvpShipNames.FirstOrDefault(), mvpShipNames.Skip(1).FirstOrDefault());
        var dropName = FirstNonEmpty([lastBattle?.DropName, result?.DroppedShipName]);
        // Result events reuse the battle key with a "-result" suffix for the timeline id, starting
        // at sequence 1.
        var events = BattleResultLineFormatter.ToEvents(
            currentBattleKey,
            currentBattleKey + "-result",
            1,
            rank,
            enemy,
            lastBattleFriendlyStates,
            mvpShipText,
            dropName,
            ResolveBattleResultSource(routeName));
        var timeline = battleTimelineBuilder.Build(currentBattleKey, currentBattleKey + "-result", events);
        // Each release gets its own cancellation source, registered so other code can cancel
        // pending summaries; ReleaseBattleResultSummaryAsync removes and disposes it when it ends.
        var cancellationSource = new CancellationTokenSource();
        timelineCancellationSources.Add(cancellationSource);
        // Runs on the thread pool and is not awaited, so the method returns true while the summary
        // is still releasing.
        _ = Task.Run(() => ReleaseBattleResultSummaryAsync(
            timeline,
            currentBattleSeq,
            currentBattleFleetId,
            currentBattleKey,
            currentBattleHeader,
            currentBattleTimeText,
            enemy,
            mvpShipNames,
            mvpShipText,
            dropName,
            releaseOrigin,
            cancellationSource));
        // Narration needs both a voyage and its last battle record.
        if (voyage is not null && lastBattle is not null)
        {
            AddBattleReportNarrationAsync(voyage, lastBattle, rank, mvpShipText, currentBattleSeq, currentBattleKey, currentBattleHeader, currentBattleTimeText);
        }

        return true;
    }

    private async Task ReleaseBattleResultSummaryAsync(
        IReadOnlyList<BattleTimelineItem> timeline,
        int battleSeq,
        int fleetId,
        string battleKey,
        string battleHeader,
        string battleTimeText,
        string? enemyFleetName,
        IReadOnlyList<string> mvpShipNames,
        string? mvpShipText,
        string? dropName,
        BattleTimelineReleaseOrigin? releaseOrigin,
        CancellationTokenSource cancellationSource)
    {
        var cancellationToken = cancellationSource.Token;
        try
        {
            // With EnableFutureCommsMember on, items are appended at once in Seq order; otherwise
            // the scheduler paces them from releaseOrigin.
            if (settings.EnableFutureCommsMember)
            {
                foreach (var item in timeline.OrderBy(entry => entry.Seq))
                {
                    await AppendBattleResultTimelineItemAsync(item, battleSeq, fleetId, battleKey, battleHeader, battleTimeText, enemyFleetName, mvpShipNames, mvpShipText, dropName, cancellationToken);
                }
            }
            else
            {
                await foreach (var item in timelineScheduler.ReleaseAsync(timeline, releaseOrigin, cancellationToken))
                {
                    await AppendBattleResultTimelineItemAsync(item, battleSeq, fleetId, battleKey, battleHeader, battleTimeText, enemyFleetName, mvpShipNames, mvpShipText, dropName, cancellationToken);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "戦闘結果タイムライン解放に失敗");
        }
        finally
        {
            // The source is removed from the shared list on the dispatcher at Background priority;
            // after shutdown has begun it is only disposed.
            if (!Dispatcher.HasShutdownStarted)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    timelineCancellationSources.Remove(cancellationSource);
                    cancellationSource.Dispose();
                }, DispatcherPriority.Background);
            }
            else
            {
                cancellationSource.Dispose();
            }

            // Quest-progress events held back during the battle are flushed after every release,
            // whether it completed, was cancelled or failed.
            await FlushQuestProgressBattleSpoilerEventsAsync("battle-result-summary");
        }
    }

    private static string ResolveBattleResultSource(string? routeName)
    {
        // Blank or missing route names fall back to "battle_result".
        return string.IsNullOrWhiteSpace(routeName) ? "battle_result" : routeName;
    }

    private static BattleTimelineReleaseOrigin BuildNetworkResponseReleaseOrigin(ObservedWebResponseEventArgs e)
    {
        // A zero ReceivedTimestamp is treated as missing and replaced with the current system
        // timestamp, so release pacing still has an origin.
        var timestamp = e.ReceivedTimestamp == 0L ? TimeProvider.System.GetTimestamp() : e.ReceivedTimestamp;
        return new BattleTimelineReleaseOrigin(
            BattleTimelineReleaseOriginKind.NetworkResponse,
            timestamp,
            e.ReceivedAt,
            false);
    }
}
