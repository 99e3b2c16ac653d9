/*
 * Holds the main window's state for battle timelines, sorties, quests, expeditions, receive logs
 * and app updates, and wires these to their helper controllers. The constructor hands most
 * controllers delegates instead of values, so each call reads the window's current settings and
 * snapshots. Observed web responses go through a single-reader unbounded channel, and storage
 * writes are chained onto one tail task guarded by a lock, so both run in order. Three dispatcher
 * timers drive the clock, layout refits and game volume polling on the UI thread. Several bindable
 * flags are exposed as dependency property wrappers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Media;
using System.Net.Http;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using KantaiCommsRoom.Core.Battle.Presentation;
using KantaiCommsRoom.Windows.Recording;
using KantaiCommsRoom.Windows.RemoteAccess;
using KantaiCommsRoom.Core.Browser;
using KantaiCommsRoom.Core.Common;
using KantaiCommsRoom.Core.Battle.Events;
using KantaiCommsRoom.Core.Battle.Timeline;
using KantaiCommsRoom.Core.Diagnostics;
using KantaiCommsRoom.Core.Kancolle;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.Kancolle.Parsers;
using KantaiCommsRoom.Core.Narration;
using KantaiCommsRoom.Core.Narration.Prompts;
using KantaiCommsRoom.Core.Pipeline;
using KantaiCommsRoom.Core.QuestTracking;
using KantaiCommsRoom.Core.Security;
using KantaiCommsRoom.Core.Storage;
using KantaiCommsRoom.Core.Security.Redaction;
using KantaiCommsRoom.Windows.Browser;
using KantaiCommsRoom.Windows.Common;
using KantaiCommsRoom.Windows.Services;
using KantaiCommsRoom.Windows.BattleVoice;
using Wpf.Ui.Controls;
using WpfBrush = System.Windows.Media.Brush;
using WpfImageSource = System.Windows.Media.ImageSource;
using WpfUserControl = System.Windows.Controls.UserControl;
using WpfApplication = System.Windows.Application;
using WpfCanvas = System.Windows.Controls.Canvas;
using WpfMouse = System.Windows.Input.Mouse;
using WpfCursors = System.Windows.Input.Cursors;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfMenu = System.Windows.Controls.Menu;

namespace KantaiCommsRoom.Windows;

public partial class MainWindow : FluentWindow
{
    private readonly BattleTimelineScheduler timelineScheduler = new();
    private readonly BattleTimelineBuilder battleTimelineBuilder = new();
    /// <summary>
    /// Starts empty, so no phase telop selector applies until a list is assigned.
    /// </summary>
    private IReadOnlyList<BattleVisualPhaseTelopSelector> battlePhaseTelopSelectors = Array.Empty<BattleVisualPhaseTelopSelector>();
    /// <summary>
    /// MinValue makes the last degraded auto-refresh look arbitrarily old, so a check against the
    /// current time finds the interval already elapsed.
    /// </summary>
    private DateTimeOffset lastBattleTimelineDegradedAutoRefreshAt = DateTimeOffset.MinValue;
    private readonly List<CancellationTokenSource> timelineCancellationSources = [];
    private ActiveTimelineIdentity activeTimelineIdentity = ActiveTimelineIdentity.Empty;
    /// <summary>
    /// Battle fleet defaults to fleet 1 until a battle sets another.
    /// </summary>
    private int currentBattleFleetId = 1;
    private string currentBattleKey = string.Empty;
    private string currentBattleHeader = string.Empty;
    private string currentBattleTimeText = string.Empty;
    private string lastBattleEndKey = string.Empty;
    private IReadOnlyList<FriendlyShipState> lastBattleFriendlyStates = Array.Empty<FriendlyShipState>();
    private readonly AppUpdateService appUpdateService = new();
    private readonly bool usesDogfoodReleaseFlow = AppRuntimePaths.UsesDogfoodReleaseFlow();
    /// <summary>
    /// Starts as an info object with a false flag and three nulls, until the update service
    /// supplies a result.
    /// </summary>
    private AppUpdateInfo availableUpdate = new(false, null, null, null);
    private string currentCombinedFleetKindLabel = string.Empty;
    public ObservableCollection<FleetTabViewModel> FleetTabItems { get; } = [];
    public ObservableCollection<object> MainFleetPanelTabs { get; } = [];
    private readonly CombinedFleetSummaryViewModel mainCombinedFleetSummary = new();
    public ObservableCollection<DockRowViewModel> RepairDockRows { get; } = [];
    public ObservableCollection<DockRowViewModel> ConstructionDockRows { get; } = [];
    public ObservableCollection<DockRowViewModel> ExpeditionRows { get; } = [];
    public ObservableCollection<SortieFleetSectionViewModel> SortieFleetSections { get; } = [];
    private readonly BattleVoiceServiceManager battleVoiceService = new();
    private readonly ReceiveLogFormatter receiveLogFormatter = new();
    private readonly Redactor debugTrafficRedactor = new();
    private readonly List<ReceiveLogEntry> receiveLogEntries = [];
    private readonly BattleReportPromptBuilder battleReportPromptBuilder = new();
    private readonly SortieReportPromptBuilder sortieReportPromptBuilder = new();
    /// <summary>
    /// Paired with the queue below: the set gives constant-time membership checks, while the queue
    /// keeps insertion order so the oldest voyage ids can be found and dropped from both.
    /// </summary>
    private readonly HashSet<string> generatedSortieReportVoyageIds = [];
    private readonly Queue<string> generatedSortieReportVoyageOrder = [];
    private readonly Dictionary<int, CompletedExpeditionDisplay> completedExpeditionDisplays = [];
    /// <summary>
    /// A concurrent queue lets image-cached events be added from threads other than the UI thread.
    /// </summary>
    private readonly ConcurrentQueue<ObservedImageCachedEventArgs> pendingImageCachedEvents = new();
    /// <summary>
    /// SingleReader allows exactly one consumer to drain the channel, and SingleWriter false
    /// permits writes from several threads. With synchronous continuations off, a write never runs
    /// the reader's continuation inline on the writer's thread. Being unbounded, writes never wait,
    /// and the queue grows if the reader falls behind.
    /// </summary>
    private readonly Channel<ObservedWebResponseEventArgs> observedResponseQueue = Channel.CreateUnbounded<ObservedWebResponseEventArgs>(new UnboundedChannelOptions
    {
        SingleReader = true,
        SingleWriter = false,
        AllowSynchronousContinuations = false
    });
    /// <summary>
    /// Cancelling this token is how the response pump is told to stop reading the channel.
    /// </summary>
    private readonly CancellationTokenSource observedResponseQueueCancellation = new();
    private readonly object observedResponsePumpGate = new();
    /// <summary>
    /// Guards reading and replacing the tail task, so two writers cannot each chain onto the same
    /// old tail.
    /// </summary>
    private readonly object storageWriteQueueGate = new();
    /// <summary>
    /// Starts completed, so the first queued storage write has nothing to wait for.
    /// </summary>
    private Task storageWriteQueueTail = Task.CompletedTask;
    /// <summary>
    /// Ordinal comparison matches route keys exactly and case-sensitively.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> receiveLogRouteLastLogged = new(StringComparer.Ordinal);
    private readonly QuestProgressSpoilerGate questProgressSpoilerGate = new();
    public BatchObservableCollection<QuestRowViewModel> QuestRows { get; } = [];
    public BatchObservableCollection<QuestRowViewModel> HomeQuestRows { get; } = [];
    private readonly GameScreenshotCapturer screenshotCapturer = new();
    /// <summary>
    /// The field initializer runs on the thread building the window, which for a WPF window is the
    /// UI thread, so the recorder captures that dispatcher.
    /// </summary>
    private readonly GameFrameRecorder gameRecorder = new(Dispatcher.CurrentDispatcher);
    /// <summary>
    /// Ticks on the UI thread once a second. The handler is attached in the constructor, which does
    /// not start the timer.
    /// </summary>
    private readonly DispatcherTimer clockTimer = new()
    {
        Interval = TimeSpan.FromSeconds(1)
    };
    /// <summary>
    /// Short 80 ms interval for reapplying the fit layout.
    /// </summary>
    private readonly DispatcherTimer fitReapplyTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(80)
    };
    /// <summary>
    /// Polls game volume every 2 seconds on the UI thread.
    /// </summary>
    private readonly DispatcherTimer gameVolumeTimer = new()
    {
        Interval = TimeSpan.FromSeconds(2)
    };
    private readonly HashSet<string> sortieFormationHintKeys = [];
    private readonly HashSet<int> activeSortieFleetIds = [];
    private IReadOnlyList<string> pendingBattleDamage = Array.Empty<string>();
    private IReadOnlyList<FriendlyShipState> pendingBattleFriendlyStates = Array.Empty<FriendlyShipState>();
    private readonly SortieEvacuationTracker sortieEvacuationTracker = new();
    private string currentSortieEnemyPreviewKey = string.Empty;
    private EnemyDeckPreviewSnapshot currentSortieEnemyPreview = EnemyDeckPreviewSnapshot.Empty;
    private string currentEnemyCombatSegmentId = string.Empty;
    public ObservableCollection<EnemyPreviewShipViewModel> EnemyCandidateShips { get; } = [];
    public ObservableCollection<EnemyPreviewShipViewModel> EnemyPreviewShips { get; } = [];
    private readonly SafeGamePipeline pipeline = new();
    private readonly ResponseClassifier responseClassifier = new();
    private readonly IEventSortieContextGate eventSortieContextGate = new StateDerivedEventSortieContextGate();
    /// <summary>
    /// With an initial and maximum count of 1, at most one caller holds the pipeline at a time, and
    /// WaitAsync can await it, which a plain lock cannot.
    /// </summary>
    private readonly SemaphoreSlim pipelineGate = new(1, 1);
    private readonly AppSettingsStore settingsStore = new();
    private readonly MasterDataCacheService masterDataCacheService = new();
    private readonly GameClientVersionUpdateTracker gameClientVersionUpdateTracker = new();
    private AppSettings settings = AppSettings.Default;
    private readonly AkashiRepairTracker akashiRepairTracker = new();
    private readonly NozakiSupplyTracker nozakiSupplyTracker = new();
    private readonly NonCombatVoiceNarrationRules nonCombatVoiceNarrationRules = new();
    public ObservableCollection<LogEntryViewModel> NarrationItems { get; } = [];
    public ObservableCollection<LogEntryViewModel> TimelineItems { get; } = [];
    /// <summary>
    /// Uses the dedicated System.Threading.Lock type for the timeline release session.
    /// </summary>
    private readonly Lock timelineReleaseSessionGate = new();

    /// <summary>
    /// Order matters here. The journal builder, rule set and expedition controller are created
    /// before InitializeComponent, while the remote pointer receiver needs GameWebView, which
    /// exists only after it. The mobile cast controller takes that receiver's pipe name, so it must
    /// follow.
    /// </summary>
    public MainWindow()
    {
        voyageJournalBuilder = new VoyageJournalBuilder();
        battlePresentationRuleSet = BattlePresentationRuleSet.LoadDefault();
        // The snapshot lambdas read the fields on every call, so the controller sees snapshots
        // stored after construction. While gameImages is null, the icon lambdas yield null through
        // the null-conditional call.
        expeditionSidePanelController = new ExpeditionSidePanelController(
            () => latestHarborSnapshot,
            () => latestRosterSnapshot,
            ResolveExpeditionSideFleetUnavailableStatus,
            FormatExpedition,
            ResolveShipBannerSource,
            icon => gameImages?.ResolveResourceIcon(icon),
            itemId => gameImages?.ResolveItemIcon(itemId));
        InitializeComponent();
        remoteWebViewPointerReceiver = new RemoteWebViewPointerReceiver(GameWebView);
        mobileCastController = new MobileCastController(remoteWebViewPointerReceiver.PipeName);
        // UI changes the LLM controller requests are queued onto the dispatcher at Background
        // priority and returned as a Task it can await. Closing state is read live through the
        // isClosing lambda.
        llmController = new LlmSessionController(
            () => settings,
            text => AppendFleetCommunication(text, null),
            SetLlamaStartingState,
            enabled => LlamaButton.IsEnabled = enabled,
            SetLlamaButtonState,
            status => LlmHeaderStatusText.Text = status,
            () => isClosing,
            action => Dispatcher.InvokeAsync(action, DispatcherPriority.Background).Task,
            () => PostLlmStartupGreetingAsync());
        harborNotificationRules = new HarborNotificationRules(
            () => settings,
            () => latestHarborSnapshot,
            text => AppendFleetCommunication(text, null),
            (title, message) => ShowToast(title, message));
        questProgressCoordinator = new QuestProgressCoordinator(
            () => storage,
            masterDataCacheService,
            text => AppendReceiveDiagnostic(text),
            LogQuestCounterResets,
            NotifyQuestCompletions,
            message => debugLogWriter?.Write(message));
        // Binding against the window itself lets XAML bind directly to its public collections and
        // properties.
        DataContext = this;
        SeedRightPanePlaceholders();
        SeedBottomPanelPlaceholders();
        ConfigureLogGrouping();
        // Tick handlers are attached here; starting the timers happens outside the constructor.
        clockTimer.Tick += OnClockTick;
        fitReapplyTimer.Tick += OnFitReapplyTimerTick;
        gameVolumeTimer.Tick += OnGameVolumeTimerTick;
        SetLlamaButtonState(false, false);
        // The mobile cast button starts in a stopped state with no connection details.
        SetMobileCastButtonState(new MobileCastStatus(false, false, null, "停止中"));
        LocationChanged += OnWindowLocationChanged;
        Activated += OnWindowActivated;
        Deactivated += OnWindowDeactivated;
        // One immediate update fills the clock text without waiting a full second for the first
        // tick.
        UpdateClock();
    }

    /// <summary>
    /// The CLR wrapper reads through GetValue and casts, so the registered dependency property must
    /// hold an int. Bindings and styles go through the dependency property, not this wrapper.
    /// </summary>
    public int SortieFleetSectionColumns
    {
        get => (int)GetValue(SortieFleetSectionColumnsProperty);
        set => SetValue(SortieFleetSectionColumnsProperty, value);
    }

    public bool SortieFleetUseCompactCards
    {
        get => (bool)GetValue(SortieFleetUseCompactCardsProperty);
        set => SetValue(SortieFleetUseCompactCardsProperty, value);
    }

    public bool SortieContextActive
    {
        // The getter unboxes to bool, so the dependency property's registered type and default
        // must be bool.
        get => (bool)GetValue(SortieContextActiveProperty);
        set => SetValue(SortieContextActiveProperty, value);
    }

    public bool ExpeditionTabAttentionActive
    {
        get => (bool)GetValue(ExpeditionTabAttentionActiveProperty);
        set => SetValue(ExpeditionTabAttentionActiveProperty, value);
    }
}
