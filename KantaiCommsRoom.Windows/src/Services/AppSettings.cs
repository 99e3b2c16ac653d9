using System;
using System.IO;

namespace KantaiCommsRoom.Windows.Services;

/// <summary>
/// Settings are an immutable snapshot. Properties are init-only, so a change means making a new
/// instance with a with expression. Two instances are equal only when every property is equal, and
/// each filter member uses its own Equals.
/// </summary>
public sealed record AppSettings
{
    /// <summary>
    /// One shared instance whose folder paths are resolved once, when the type is initialized.
    /// Every other new instance resolves them again.
    /// </summary>
    public static AppSettings Default { get; } = new();

    public string KancolleUrl { get; init; } = "https://www.dmm.com/netgame/social/-/gadgets/=/app_id=854854/";
    public string ScreenshotDirectory { get; init; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "KantaiCommsRoom");
    public string RecordingDirectory { get; init; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "KantaiCommsRoom");
    public bool RecordCursor { get; init; }
    /// <summary>
    /// The database and the WebView2 data share one per-user folder under LocalApplicationData.
    /// </summary>
    public string DatabasePath { get; init; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KantaiCommsRoom", "state.sqlite3");
    public string WebView2UserDataDirectory { get; init; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KantaiCommsRoom", "WebView2");
    /// <summary>
    /// Both WebView2 autofill switches default to on.
    /// </summary>
    public bool EnableWebView2PasswordAutosave { get; init; } = true;
    public bool EnableWebView2GeneralAutofill { get; init; } = true;
    public bool ConfirmBeforeExit { get; init; }
    /// <summary>
    /// 1.0 means no scaling.
    /// </summary>
    public double ZoomFactor { get; init; } = 1.0;
    /// <summary>
    /// It has the same default as ZoomFactor.
    /// </summary>
    public double FontScale { get; init; } = 1.0;
    /// <summary>
    /// The default window spans 80 to 1480 horizontally and 80 to 980 vertically.
    /// </summary>
    public double Left { get; init; } = 80;
    public double Top { get; init; } = 80;
    public double Width { get; init; } = 1400;
    public double Height { get; init; } = 900;
    public double BottomPanelHeight { get; init; } = 300;
    public double RightPanelWidth { get; init; } = 840;
    public double HomeQuestPanelHeight { get; init; } = 228;
    /// <summary>
    /// This holds the state's name as text rather than the WPF enum, so a reader has to turn it
    /// back into the enum.
    /// </summary>
    public string WindowState { get; init; } = "Normal";
    public bool AlwaysOnTop { get; init; }
    public bool UseCustomTitleBar { get; init; } = true;
    public bool ShowTitleBarShortcuts { get; init; } = true;
    public bool AutoSwitchTabsByContext { get; init; } = true;
    public string AppUpdateManifestUrl { get; init; } = "https://updates.example/app/update-manifest.json";

    // ── Windows notifications ───────────────────────────────────
    // Master switch + sound here, per-event toggles below.
    public bool EnableNotifications { get; init; } = true;
    /// <summary>
    /// The sound defaults to on, like the master switch above it.
    /// </summary>
    public bool EnableNotificationSound { get; init; } = true;

    /// <summary>Volume for the Windows toast sound, 0-1.</summary>
    public double NotificationVolume { get; init; } = 0.5;

    /// <summary>Volume for the embedded KanColle game audio (SE/BGM/voice), 0-1.</summary>
    public double GameVolume { get; init; } = 1.0;

    /// <summary>Volume just for the battle voices, 0-1.</summary>
    public double BattleVoiceVolume { get; init; } = 1.0;

    /// <summary>A deliberate global mute of everything the game plays.</summary>
    public bool GameMuted { get; init; }
    public bool NotifyExpedition { get; init; } = true;
    /// <summary>
    /// Seconds before a completion instant at which the notification fires.
    /// </summary>
    public int ExpeditionNotifyLeadSeconds { get; init; } = 60;
    public bool NotifyRepair { get; init; } = true;
    public bool NotifyConstruction { get; init; } = true;
    public bool NotifyConditionRecovery { get; init; } = true;
    public int ConditionRecoveryThreshold { get; init; } = 49;
    public bool NotifyBattleEnd { get; init; } = true;

    // ── Narration / report generation ──────────────────────────
    public bool EnableNarration { get; init; }

    /// <summary>Whether battle-report summaries are wanted.</summary>
    public bool GenerateBattleReport { get; init; } = true;
    public bool EnableBattleVoice { get; init; }

    /// <summary>Voice-line recognition for non-combat screens.</summary>
    public bool EnableNonCombatVoiceNarration { get; init; }

    public bool GenerateSortieReport { get; init; } = true;

    // ── Optional local LLM ─────────────────────────────────────
    // StartLlmOnLaunch starts the local model server at app start; LlamaModelPath is the GGUF path.
    public bool StartLlmOnLaunch { get; init; }
    /// <summary>
    /// Has no initializer, so it stays null until a path is set; readers must handle null.
    /// </summary>
    public string LlamaModelPath { get; init; }
    /// <summary>
    /// Empty: the app starts llama-server from the runtime folder with LlamaModelPath. Set: the app
    /// connects to this OpenAI-compatible server instead, and never starts or stops it.
    /// </summary>
    public string LlmServerUrl { get; init; } = string.Empty;

    // ── Anonymous statistics ──
    public bool EnableAnonymousStatistics { get; init; }

    // UTC instant the current statistics-enabled period began.
    public DateTimeOffset? AnonymousStatisticsEnabledAt { get; init; }
    /// <summary>
    /// API logging defaults to off.
    /// </summary>
    public bool SaveApiLog { get; init; }

    // ── Dev shortcuts ──────────────────────────────────────────
    public bool EnableMobileRemoteAccess { get; init; }

    public bool EnableFutureCommsMember { get; init; }

    // Kept default-off until the user explicitly wants the faster reveal.
    public bool ShowConstructionResultBeforeCompletion { get; init; }

    // ── WebView2 DevTools gate ─────────────────
    public bool EnableWebView2DevTools { get; init; }

    // Diagnostics opt-ins.
    public bool EnableBattleTimelineDetailedDiagnostics { get; init; }
    public bool EnableCombinedFleetDebug { get; init; }

    public bool DisclaimerAcknowledged { get; init; }

    /// <summary>
    /// A with copy is shallow, so it shares these filter objects with its source until they are
    /// replaced; changing one in place changes it for every copy that shares it.
    /// </summary>
    public ShipListFilterState ShipListFilter { get; init; } = new();
    public EquipmentListFilterState EquipmentListFilter { get; init; } = new();
    public VoyageJournalFilterState VoyageJournalFilter { get; init; } = new();
}
