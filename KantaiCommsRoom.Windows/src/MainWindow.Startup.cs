/*
 * Startup for the main window: OnLoaded loads settings, builds storage, caches, views and services
 * in dependency order, then creates the WebView2 core, attaches the network and V8 observers and
 * navigates to the configured game URL. A failure to set up the database, the WebView2 core or the
 * network observer logs an error, posts a message and ends startup early. A failure to attach the
 * V8 observer is only logged. Services that need settings get a `() => settings` delegate, so they
 * read the field as it is at each call. OnNavigationCompleted retries early failures and starts
 * master-data loading once; the remaining methods load those masters, configure WebView2, handle
 * function keys and run background probes.
 */
using KantaiCommsRoom.Core.Storage;
using KantaiCommsRoom.Windows.BattleVoice;
using KantaiCommsRoom.Windows.Browser;
using KantaiCommsRoom.Windows.Common;
using KantaiCommsRoom.Windows.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;

namespace KantaiCommsRoom.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Each await resumes on the WPF dispatcher, so later steps can touch controls. The order
    /// matters: settings must be loaded before anything reads them, and the database must exist
    /// before the statistics client uses it. CoreWebView2 must exist before profile settings and
    /// observers are applied.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // This runs before the test-mode check, so the update status is refreshed even in
        // smoke-test mode.
        RefreshUpdateStatus();
        // In test mode startup stops here. Settings are never loaded, and no storage, caches or
        // WebView2 core are created.
        if (IsStartupDisabledForTests())
        {
            SetStatus("startup smoke test mode");
            return;
        }
        // This replaces the settings field. Lambdas created below read the field at call time, so
        // they also see later reassignments such as the disclaimer flag set in
        // ShowDisclaimerIfNeededAsync.
        settings = await settingsStore.LoadAsync();
        ApplySettings(settings);
        ApplyTitleBarSettings();
        FontScaleService.Apply(settings.FontScale);
        StartUiHangProbe();
        // The disclaimer dialog is modal, so nothing after this line runs until the user closes
        // it.
        await ShowDisclaimerIfNeededAsync();
        notifications = new NotificationCoordinator(() => settings);
        notifications.EnableOsToasts();
        // The backend gets a callback that starts the LLM server on demand. Its argument is
        // ignored.
        battleTtsDirector = new BattleTtsDirector(
            () => settings,
            new OnnxHttpBattleVoiceBackend(llmController.GenerationGateway, null,
                _ => StartLlmServerAsync()),
            new BattleVoicePlayer(),
            MapNodeLabelCache.NodeLabel);
        overlays = new Overlays.GameOverlayHost(this, GamePane, DamageGlowVisual);
        WireGameRecorder();

        // The API log writer is only created when the setting is on. Otherwise this method does
        // not assign apiLogWriter.
        if (settings.SaveApiLog)
        {
            apiLogWriter = new ApiLogWriter(AppRuntimePaths.ApiLogDirectory);
        }

        // If EnsureCreatedAsync throws, the method returns. Nothing after that point exists,
        // including the WebView2 core and the observers.
        storage = new SqliteStorage(settings.DatabasePath);
        try
        {
            await StorageBackground.RunAsync(() => storage.EnsureCreatedAsync());
        }
        catch (Exception storageError)
        {
            Serilog.Log.Error(storageError, "データベース初期化に失敗");
            SetStatus("データベース初期化に失敗");
            AppendFleetCommunication(
                "データベースの初期化に失敗しました(破損またはロックの可能性)。設定でDBパスを変更するか、ファイルを退避してから再起動してください。観測は開始していません。");
            return;
        }

        // The opt-in flag is passed as a delegate rather than a value, so the client can read the
        // current setting instead of the one at startup.
        anonymousStatisticsClient = new AnonymousStatisticsClient(storage, () => settings.EnableAnonymousStatistics);
        anonymousStatistics = new AnonymousStatisticsCoordinator(
            anonymousStatisticsClient,
            () => settings,
            () => pipeline.Roster.Snapshot());
        anonymousStatisticsClient.Start();

        // The debug log writer must exist before the caches below, because their debugLog
        // arguments are its Write method.
        debugLogWriter = new DebugLogWriter(AppRuntimePaths.DebugLogPath);

        battleLogBundleWriter = new BattleLogBundleWriter(AppRuntimePaths.BattleLogDirectory, CaptureBattleLogRuntimeSnapshot);
        // The flow log writer exists only with detailed diagnostics on and reuses the bundle
        // writer created just above.
        if (settings.EnableBattleTimelineDetailedDiagnostics)
        {
            battleTimelineFlowLogWriter = new BattleTimelineFlowLogWriter(
                battleLogBundleWriter: battleLogBundleWriter);
        }

        // One cache directory, derived from the WebView2 user data folder, is shared by the
        // received-image cache and the sprite atlas provider.
        var webView2CacheDataDirectory = BrowserCachePaths.GetWebView2CacheDataDirectory(
            settings.WebView2UserDataDirectory);
        receivedImageCache = new ReceivedImageCache(
            webView2CacheDataDirectory,
            decoder: null,
            catalogPath: BrowserCachePaths.GetReceivedImageCatalogPath(),
            debugLog: debugLogWriter.Write);
        // The handler is subscribed before StartWatching, so a refresh raised once watching begins
        // reaches it.
        receivedImageCache.IndexRefreshed += OnReceivedImageIndexRefreshed;
        receivedImageCache.StartWatching();
        spriteAtlasImageProvider = new BrowserCacheSpriteAtlasImageProvider(
            webView2CacheDataDirectory,
            catalogPath: BrowserCachePaths.GetSpriteAtlasCatalogPath(),
            debugLog: debugLogWriter.Write,
            iconCacheDirectory: BrowserCachePaths.GetSpriteIconCacheDirectory());
        masterNameCatalogStore = new MasterNameCatalogStore(
            BrowserCachePaths.GetMasterNameCatalogPath(),
            debugLog: debugLogWriter.Write);
        // The name catalog saved on disk is seeded into the pipeline before any game traffic is
        // observed.
        pipeline.SeedMasterNameCatalog(masterNameCatalogStore.Load());
        spriteAtlasImageProvider.StartWatching();
        // The instances are copied into locals so the Task.Run lambda captures these objects, not
        // `this`. A later reassignment of the fields does not change what gets warmed.
        var receivedImageCacheToWarm = receivedImageCache;
        var spriteAtlasToWarm = spriteAtlasImageProvider;
        _ = Task.Run(() =>
        {
            receivedImageCacheToWarm.WarmUp();
            spriteAtlasToWarm.WarmUp();
        });
        // The map image provider below depends on this cache and on the sprite atlas provider, so
        // both must be created first.
        mapResourceCache = new MapResourceCache(
            BrowserCachePaths.GetMapResourceCacheDirectory(),
            null,
            debugLogWriter.Write);
        mapResourceCache.MapResourceCached += OnMapResourceCached;
        sortieMapImageProvider = new BrowserCacheMapImageProvider(
            spriteAtlasImageProvider,
            debugLogWriter.Write,
            BrowserCachePaths.GetMapRouteCacheDirectory(),
            mapResourceCache);
        spriteAtlasImageProvider.CacheChanged += OnBrowserCacheChanged;
        sortieMap = new SortieMapView(
            SortieMapImage,
            SortieMapLayout,
            SortieMapOverlay,
            SortieMapViewbox,
            SortieMapPlaceholder,
            SortieRouteInfoGrid,
            SortieMapExpandedPopup,
            SortieMapExpandedSurface,
            SortieMapExpandedMirror,
            sortieMapImageProvider);
        secretaryArt = new SecretaryArtView(
            SecretaryArtHost,
            SecretaryArtImage,
            SecretaryArtScale,
            pipeline,
            receivedImageCache);
        gameImages = new GameImageResolver(spriteAtlasImageProvider, pipeline, debugLogWriter);
        // Each pill ties an icon image, a value text, a delta text, a cache icon key and a
        // one-character label to a selector that picks its amount from a snapshot.
        resourceHeader = new ResourceHeaderView(
            [
                new ResourceHeaderView.Pill(FuelIconImage, FuelValueText, FuelDeltaText, BrowserCacheResourceIcon.Fuel, "燃", static s => s.Fuel),
                new ResourceHeaderView.Pill(AmmoIconImage, AmmoValueText, AmmoDeltaText, BrowserCacheResourceIcon.Ammo, "弾", static s => s.Ammo),
                new ResourceHeaderView.Pill(SteelIconImage, SteelValueText, SteelDeltaText, BrowserCacheResourceIcon.Steel, "鋼", static s => s.Steel),
                new ResourceHeaderView.Pill(BauxiteIconImage, BauxiteValueText, BauxiteDeltaText, BrowserCacheResourceIcon.Bauxite, "ボ", static s => s.Bauxite),
                new ResourceHeaderView.Pill(InstantRepairIconImage, InstantRepairValueText, InstantRepairDeltaText, BrowserCacheResourceIcon.InstantRepair, "修", static s => s.InstantRepair),
                new ResourceHeaderView.Pill(DevelopmentIconImage, DevelopmentValueText, DevelopmentDeltaText, BrowserCacheResourceIcon.DevelopmentMaterial, "開", static s => s.DevelopmentMaterials),
                new ResourceHeaderView.Pill(ImprovementIconImage, ImprovementValueText, ImprovementDeltaText, BrowserCacheResourceIcon.ImprovementMaterial, "ネ", static s => s.ImprovementMaterials),
                new ResourceHeaderView.Pill(InstantBuildIconImage, InstantBuildValueText, InstantBuildDeltaText, BrowserCacheResourceIcon.InstantBuild, "バ", static s => s.InstantBuild)
            ],
            gameImages);
        // The construction-result option is read through a delegate, so toggling it needs no
        // rebuild.
        harborTimers = new HarborTimersView(
            RepairDockRows,
            ConstructionDockRows,
            ExpeditionRows,
            completedExpeditionDisplays,
            () => settings.ShowConstructionResultBeforeCompletion);
        questList = new QuestListView(
            QuestRows,
            HomeQuestRows,
            QuestCountText,
            QuestTabCountText,
            pipeline,
            gameImages);
        // Icon sources can only be applied here, after both resourceHeader and gameImages exist.
        ApplyResourceHeaderIconSources();
        shipBannerImageProvider = new ShipBannerImageProvider(receivedImageCache);
        // Placeholders are seeded and the first render of the right pane is forced before the last
        // harbor snapshot is restored. The clock timer starts after that.
        SeedRightPanePlaceholders();
        EnsureRightPaneRendered();
        await RestoreLastHarborSnapshotAsync();
        clockTimer.Start();

        // WebView2 only honours CreationProperties set before the core is created, so this call
        // must precede EnsureCoreWebView2Async.
        ConfigureWebViewCreationProperties();
        try
        {
            // On failure the method returns, but storage, cache watchers and the clock timer
            // started above keep running.
            await GameWebView.EnsureCoreWebView2Async();
        }
        catch (Exception webView2Error)
        {
            Serilog.Log.Error(webView2Error, "WebView2 初期化に失敗");
            SetStatus("WebView2 初期化に失敗");
            AppendFleetCommunication(
                "WebView2 の初期化に失敗しました。WebView2 ランタイムの導入/修復、または多重起動(ユーザーデータフォルダのロック)の解消を確認して再起動してください。");
            return;
        }
        // CoreWebView2 is available only after the successful await, so these settings cannot move
        // earlier.
        ConfigureWebViewProfile();
        GameWebView.CoreWebView2.Settings.AreDevToolsEnabled = settings.EnableWebView2DevTools;
        GameWebView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
        // The stored mute state is copied into isMuted and pushed to WebView2 before the mute icon
        // is drawn.
        isMuted = settings.GameMuted;
        GameWebView.CoreWebView2.IsMuted = isMuted;
        ApplyMuteVisual();
        ApplyGameVolume();
        gameVolumeTimer.Start();
        // The stored zoom goes to the fit controller, and the control's own ZoomFactor is reset to
        // 1, so the stored factor is not also applied by the control.
        gameFitController = new GameFitController(GameWebView, GamePane);
        gameFitController.SetManualScale(settings.ZoomFactor);
        GameWebView.ZoomFactor = 1d;
        // A failure to set the transparent background only logs at debug level, and startup
        // continues.
        try
        {
            GameWebView.DefaultBackgroundColor = System.Drawing.Color.Transparent;
        }
        catch (Exception transparencyError)
        {
            Serilog.Log.Debug(transparencyError, "WebView 背景の透過設定に失敗");
        }
        gameBackdrop = new GameBackdropView(GameWebView, gameFitController, GameBackdropHostA, GameBackdropHostB);
        // All event handlers are subscribed before AttachAsync, so events raised during or right
        // after attaching are not missed.
        networkObserver = new NetworkObserver(
            GameWebView.CoreWebView2,
            receivedImageCache,
            mapResourceCache);
        networkObserver.ObservedRoute += OnObservedRoute;
        networkObserver.ObservedResponse += OnObservedResponse;
        networkObserver.GameClientVersionObserved += OnGameClientVersionObserved;
        networkObserver.ResponseBodyFetchFailed += OnResponseBodyFetchFailed;
        networkObserver.DiagnosticMessage += OnNetworkDiagnosticMessage;
        networkObserver.ImageCached += OnImageCached;
        try
        {
            // A failure here ends startup like a database failure, and the game URL is never
            // navigated to.
            await networkObserver.AttachAsync();
        }
        catch (Exception networkAttachError)
        {
            Serilog.Log.Error(networkAttachError, "受信監視(CDP Network)のアタッチに失敗");
            SetStatus("受信監視の開始に失敗");
            AppendFleetCommunication(
                "受信監視(CDP)の開始に失敗しました。多重起動やリソース競合を解消し、再読み込み/再起動で復帰する場合があります。観測は開始していません。");
            return;
        }

        v8ExecutionProfileObserver = new V8ExecutionProfileObserver(
            GameWebView.CoreWebView2,
            settings.EnableBattleTimelineDetailedDiagnostics);
        v8ExecutionProfileObserver.DiagnosticMessage += OnV8ExecutionProfileDiagnosticMessage;
        v8ExecutionProfileObserver.ExecutionCoverageCaptured += OnV8ExecutionCoverageCaptured;
        v8ExecutionProfileObserver.ExecutionTraceCaptured += OnV8ExecutionTraceCaptured;

        // Unlike the network observer, a failure here only logs a warning. The field stays
        // assigned, so the two probes below still poll this observer.
        try
        {
            await v8ExecutionProfileObserver.AttachAsync();
        }
        catch (Exception profilerAttachError)
        {
            Serilog.Log.Warning(profilerAttachError, "V8 runtime 観測のアタッチに失敗(続行)");
        }

        // Both probes run without being awaited. Each polls up to 12 times at 5-second intervals,
        // which is about one minute.
        _ = LogWebViewGpuStatusAsync();
        _ = RunV8InstrumentationSelfTestAsync();

        // Setting Source starts navigation. OnNavigationCompleted, subscribed earlier, handles the
        // result.
        GameWebView.Source = new Uri(settings.KancolleUrl);
        // reloadIfNeeded is false because the page is only now loading for the first time.
        _ = ApplyMobileCastSettingAsync(reloadIfNeeded: false);
        AppendReceiveDiagnostic("安全モード: 受信済みレスポンスだけを解析します。");
        Serilog.Log.Information("WebView2/CDP 受信監視を開始: {Url}", settings.KancolleUrl);
        SetStatus("WebView2/CDP 受信監視を開始");
        await ApplyGameFitAsync();
        // The LLM server is started at launch only when the setting asks for it. Otherwise it is
        // started on demand through the battle voice backend callback.
        if (settings.StartLlmOnLaunch)
        {
            _ = StartLlmServerAsync();
        }

        if (settings.EnableBattleVoice)
        {
            // 戦闘音声は起動時にバックグラウンドで立てておき、発話直前の起動待ちを無くす(設定ON時のみ)。
            _ = battleVoiceService.EnsureStartedAsync(CancellationToken.None);
        }

        // 配布版の更新確認はバックグラウンドで行い、起動は妨げない。
        _ = CheckForDistributionUpdateOnStartupAsync();
    }

    /// <summary>
    /// This returns at once if the flag is already saved. After the modal closes, the flag is set
    /// in memory and saved.
    /// </summary>
    private async Task ShowDisclaimerIfNeededAsync()
    {
        if (settings.DisclaimerAcknowledged)
        {
            return;
        }

        var dialog = new DisclaimerWindow { Owner = this };
        dialog.ShowDialog();
        settings = settings with { DisclaimerAcknowledged = true };
        // If saving fails, only a warning is logged. The in-memory flag stays true, so the dialog
        // is not shown again in this session, but the stored settings still lack it.
        try
        {
            await settingsStore.SaveAsync(settings);
        }
        catch (Exception error)
        {
            Serilog.Log.Warning(error, "免責同意状態の保存に失敗");
        }
    }

    /// <summary>
    /// 右ペインのタブを選択し直し、初回の描画を先に済ませる(見た目・配置・バインドは不変)。
    /// </summary>
    private void EnsureRightPaneRendered()
    {
        // This is deferred to Loaded priority. Setting SelectedIndex to -1 and back raises a real
        // selection change, so the selected tab's content is built now. With no selection,
        // Math.Max turns -1 into 0 and the first tab is chosen.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
        {
            if (RightMainTabs.Items.Count == 0)
            {
                return;
            }

            var index = Math.Max(0, RightMainTabs.SelectedIndex);
            RightMainTabs.SelectedIndex = -1;
            RightMainTabs.SelectedIndex = index;
        }));
    }

    /// <summary>
    /// The method runs its load once per successful build. battlePresentationOrderMap is assigned
    /// only inside ApplyKcrCommonBattlePresentationMaster, so a null master or an exception before
    /// that leaves it null and a later call retries. Exceptions are logged and not rethrown.
    /// </summary>
    private async Task InitializeBattlePresentationOrderAsync()
    {
        if (battlePresentationOrderMap is not null)
        {
            return;
        }

        try
        {
            var commonMaster = await masterDataCacheService.LoadKcrCommonMasterAsync();
            if (commonMaster is not null)
            {
                ApplyKcrCommonBattlePresentationMaster(commonMaster);
                AppendReceiveDiagnostic($"[戦闘] 表示順マスタ読込: {commonMaster.DataVersion}");
            }
        }
        catch (Exception error) when (
            error is IOException or JsonException or InvalidDataException)
        {
            Serilog.Log.Warning(error, "戦闘表示順マスタの初期化に失敗");
        }
        catch (Exception error)
        {
            Serilog.Log.Error(error, "戦闘表示順マスタの初期化で想定外のエラー");
        }
    }

    /// <summary>
    /// 共通マスター(kcr_common.dat)で、戦闘・海域の表示補助を更新する。
    /// </summary>
    private void ApplyKcrCommonBattlePresentationMaster(KantaiCommsRoom.Core.Battle.Presentation.KcrCommonDocument document)
    {
        // Sally area names already held by the cache service win. The document's names are used
        // only when the service has none.
        var sallyAreaNames = masterDataCacheService.SallyAreaNames.Count > 0
            ? masterDataCacheService.SallyAreaNames
            : document.SallyAreaNames;
        ApplySallyAreaNames(sallyAreaNames);
        ApplyEventAreaNames(document.EventAreaNames);
        spriteAtlasImageProvider?.SetSallyAreaPlateFrameCatalog(document.SallyAreaPlateFrames);
        spriteAtlasImageProvider?.SetMapCellMarkerCatalog(document.MapCellMarkers);
        // A blank texture key becomes null. The frame is kept only when both sides are positive,
        // so a 0×32 frame becomes null.
        battleMissDisplayTextureKey = string.IsNullOrWhiteSpace(document.BattleVisualSelectors.MissDisplayTextureKey)
            ? null
            : document.BattleVisualSelectors.MissDisplayTextureKey;
        battleMissDisplayTextureFrame = document.BattleVisualSelectors.MissDisplayTextureFrame is { Width: > 0, Height: > 0 } missFrame
            ? missFrame
            : null;
        // A phase telop selector is dropped if its phase, atlas image or atlas version is blank,
        // or if its frame is missing or has a zero side.
        battlePhaseTelopSelectors = document.BattleVisualSelectors.PhaseTelops
            .Where(static selector =>
                !string.IsNullOrWhiteSpace(selector.Phase)
                && !string.IsNullOrWhiteSpace(selector.AtlasImage)
                && !string.IsNullOrWhiteSpace(selector.AtlasVersion)
                && selector.Frame is { Width: > 0, Height: > 0 })
            .ToArray();
        sortieMap?.RefreshCachedMap(isClosing);
        // The order map is assigned before the rule check below, so a document with no rules still
        // counts as initialized.
        battlePresentationOrderMap = new KantaiCommsRoom.Core.Battle.Presentation.BattlePresentationOrderMap(document);
        // The master's coverage anchors replace the built-in ones, so the live release matches
        // the main.js the game now serves.
        if (document.BattleTimelineCoverage is { } coverageContract)
        {
            // The process-wide animation durations are replaced with the current set plus this
            // coverage contract.
            KantaiCommsRoom.Core.Battle.Timeline.BattleAnimationDurations.Use(
                KantaiCommsRoom.Core.Battle.Timeline.BattleAnimationDurations.Current.WithCoverage(coverageContract));
        }
        // With no rules in the document, the existing rule set is left unchanged.
        if (document.BattlePresentationRules.Rules.Count == 0)
        {
            return;
        }

        try
        {
            // The field is assigned only if FromKcrCommon returns. The exception types listed
            // below keep the old rules. Any other exception reaches the caller's general catch
            // after the order map has been set, so no retry follows.
            battlePresentationRuleSet = KantaiCommsRoom.Core.Battle.Presentation.BattlePresentationRuleSet.FromKcrCommon(document);
            // When no release id can be resolved, "dev" is logged instead.
            var releaseId = AppRuntimePaths.GetRunningReleaseId(AppContext.BaseDirectory) ?? "dev";
            var sharedFile = masterDataCacheService.GetLoadedFileInfo("kcr_common.dat");
            Serilog.Log.Information(
                "戦闘表示ルールを kcr_common.dat から読み込み: releaseId={ReleaseId} processPath={ProcessPath} gitCommit={GitCommitHash} dataVersion={DataVersion} sha256={Sha256} sourceContentHash={SourceContentHash} masterSource={MasterSource} rules={RuleCount}",
                releaseId,
                Environment.ProcessPath ?? string.Empty,
                ResolveGitCommitHash(),
                document.DataVersion,
                sharedFile?.Sha256 ?? string.Empty,
                document.SourceContentHash,
                sharedFile?.Source ?? "unknown",
                battlePresentationRuleSet.Document.Rules.Count);
        }
        catch (Exception error) when (error is InvalidOperationException or JsonException or InvalidDataException)
        {
            Serilog.Log.Warning(error, "kcr_common.dat の戦闘表示ルール読み込みに失敗したため既存ルールを維持します");
        }
    }

    private void ApplySallyAreaNames(IReadOnlyDictionary<int, string> names)
    {
        // The display names go into the shared resolver instance first, so the refresh below
        // resolves against the new names.
        DefaultSallyAreaLabelResolver.Instance.SetDisplayNames(names);
        RefreshSallyDisplayNames();
    }

    private void ApplyEventAreaNames(IReadOnlyDictionary<int, string> names)
    {
        // Event area names are kept in a field, pushed to the pipeline and queued for the catalog
        // save. The expedition window is updated if it is open.
        latestEventAreaNames = names;
        pipeline.SetCurrentEventAreaNameOverrides(names);
        QueueMasterNameCatalogSave();
        expeditionViewerWindow?.SetEventAreaNames(names);
        RefreshExpeditionSideMissions();
    }

    /// <summary>海域名の更新後、見出しと札の画像を再解決して反映する。</summary>
    private void RefreshSallyDisplayNames()
    {
        // Each fleet tab re-resolves every ship's sally name and then its badge images.
        foreach (var tab in FleetTabItems)
        {
            foreach (var ship in tab.Ships)
            {
                ship.RefreshSallyDisplayName();
            }
            tab.RefreshSallyBadges(ResolveSallyPlateSource);
        }
        shipListWindow?.RefreshSallyDisplayNames();
        // The misdeploy warning can only be re-checked once a harbor snapshot has arrived.
        if (latestHarborSnapshot is not null)
        {
            UpdateSallyMisdeployWarning(latestHarborSnapshot);
        }
    }

    /// <summary>
    /// This reads the assembly metadata entry whose key is exactly "GitCommitHash" (ordinal
    /// comparison) and returns "unknown" when the entry is absent.
    /// </summary>
    private static string ResolveGitCommitHash()
    {
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        return assembly.GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => string.Equals(attribute.Key, "GitCommitHash", StringComparison.Ordinal))
            ?.Value ?? "unknown";
    }

    /// <summary>改修マスタを初期化する。</summary>
    private async Task InitializeAkashiMasterAsync()
    {
        // This uses the same once-only pattern as the battle order master: a null result or a
        // caught exception leaves the field null, so a later call loads again.
        if (akashiMasterDocument is not null)
        {
            return;
        }

        try
        {
            akashiMasterDocument = await masterDataCacheService.LoadAkashiMasterAsync();
            // The open window is given the result even when it is null.
            akashiWindow?.SetMaster(akashiMasterDocument);
            if (akashiMasterDocument is not null)
            {
                AppendReceiveDiagnostic($"[改修] 改修マスタ読込: {akashiMasterDocument.AkashiImprovements.Count} 件 / {akashiMasterDocument.DataVersion}");
            }
        }
        catch (Exception error) when (error is IOException or JsonException or InvalidDataException)
        {
            Serilog.Log.Warning(error, "改修マスタの初期化に失敗");
            AppendReceiveDiagnostic("[改修] 改修マスタ読込失敗");
        }
        catch (Exception error)
        {
            Serilog.Log.Error(error, "改修マスタの初期化で想定外のエラー");
        }
    }

    private void ConfigureWebViewCreationProperties()
    {
        // The user data folder is created first so WebView2 gets an existing path.
        System.IO.Directory.CreateDirectory(settings.WebView2UserDataDirectory);
        GameWebView.CreationProperties = new CoreWebView2CreationProperties
        {
            UserDataFolder = settings.WebView2UserDataDirectory,
            // Disabling network-isolation keys keeps one physical HTTP cache shared by the
            // embedded game and any same-profile browser tab. The 8 GiB upper limit only
            // changes Chromium's eviction threshold; it does not reserve 8 GiB on disk.
            AdditionalBrowserArguments = "--disable-features=SplitCacheByNetworkIsolationKey --disk-cache-size=8589934592"
        };
    }

    private void ConfigureWebViewProfile()
    {
        // Both flags are read from settings and must be set after the core exists.
        GameWebView.CoreWebView2.Settings.IsPasswordAutosaveEnabled =
            settings.EnableWebView2PasswordAutosave;
        GameWebView.CoreWebView2.Settings.IsGeneralAutofillEnabled =
            settings.EnableWebView2GeneralAutofill;
    }

    /// <summary>
    /// One success sets firstNavigationSucceeded for good. Before that, failures trigger up to two
    /// reloads: the count goes 0→1 and 1→2, and a third failure falls through to the fit and volume
    /// steps.
    /// </summary>
    private async void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (e.IsSuccess)
        {
            firstNavigationSucceeded = true;
        }
        else
        {
            // 接続成立前の失敗(起動直後の接続リセット等)は、自動で数回だけ再読み込みする。
            if (!firstNavigationSucceeded && startupReloadCount < 2)
            {
                startupReloadCount++;
                Serilog.Log.Warning(
                    "初回ナビゲーション失敗(接続リセット等)。自動で再読み込みします({Count}回目)。",
                    startupReloadCount);
                SetStatus("接続に失敗。自動で再読み込みします…");
                // The core is captured before the 800 ms delay and checked for null, and the
                // return skips the fit steps for this failed attempt.
                var reloadTarget = GameWebView.CoreWebView2;
                if (reloadTarget is not null)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(800));
                    reloadTarget.Reload();
                }
                return;
            }
        }

        // Master loading starts only after a successful navigation and only when the coordinator's
        // gate returns true. The four loads then run concurrently without being awaited.
        if (e.IsSuccess && questProgressCoordinator.TryStartMasterInitialization())
        {
            _ = InitializeQuestProgressAsync();
            _ = InitializeExpeditionMasterAsync();
            _ = InitializeBattlePresentationOrderAsync();
            _ = InitializeAkashiMasterAsync();
        }

        // Fit and volume are reapplied after every completed navigation that is not being retried,
        // including failures after the retries run out.
        await ApplyGameFitAsync();
        ScheduleGameFit();
        ApplyGameVolume();
    }

    /// <summary>
    /// Each shutdown step's exception is logged with the step name and swallowed, so one failing
    /// step does not stop the steps after it.
    /// </summary>
    private static void RunShutdownStep(string step, Action action)
    {
        try
        {
            action();
        }
        catch (Exception error)
        {
            Serilog.Log.Warning(error, "終了処理ステップ失敗: {Step}", step);
        }
    }

    private static async Task RunShutdownStepAsync(string step, Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception error)
        {
            Serilog.Log.Warning(error, "終了処理ステップ失敗: {Step}", step);
        }
    }

    /// <summary>
    /// Each handled key sets Handled before its action runs, so the key is not passed on to other
    /// handlers while the action is awaited.
    /// </summary>
    private async void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F7)
        {
            e.Handled = true;
            await ToggleFpsIndicatorAsync();
            return;
        }

        if (e.Key == Key.F9)
        {
            e.Handled = true;
            ToggleCaptureMode();
            return;
        }

        // With WPF focus F10 arrives as the system key.
        if (e.Key == Key.F10 || e.SystemKey == Key.F10)
        {
            e.Handled = true;
            await CaptureGameScreenshotAsync();
            return;
        }

        if (e.Key == Key.F11)
        {
            e.Handled = true;
            await ToggleGameRecordingAsync();
            return;
        }

        if (e.Key == Key.F12)
        {
            e.Handled = true;
            TogglePixiProbe();
        }
    }

    /// <summary>
    /// The probe evaluates WebGlRendererProbeExpression every 5 seconds, up to 12 times, and logs
    /// the first JSON result that contains a "renderer" key. It stops early if the window is
    /// closing or there is no observer. On an exception only the exception's type name is logged.
    /// </summary>
    private async Task LogWebViewGpuStatusAsync()
    {
        try
        {
            for (var attempt = 0; attempt < 12; attempt++)
            {
                await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                if (isClosing || v8ExecutionProfileObserver is null)
                {
                    return;
                }

                // ConfigureAwait(false) lets the loop continue on a thread-pool thread, since it
                // only logs and touches no controls.
                var json = (await v8ExecutionProfileObserver
                    .EvaluateReadOnlyExpressionAsync(WebGlRendererProbeExpression, false, false, null, null)
                    .ConfigureAwait(false))?.ResultJson;
                if (!string.IsNullOrEmpty(json) && json.Contains("\"renderer\"", StringComparison.Ordinal))
                {
                    Serilog.Log.Information("WebView2 WebGLレンダラー: {Json}", json);
                    return;
                }
            }

            Serilog.Log.Warning("WebView2 WebGLレンダラーの取得に失敗(全試行)");
        }
        catch (Exception error)
        {
            Serilog.Log.Warning("WebView2 WebGLレンダラーの取得に失敗: {Reason}", error.GetType().Name);
        }
    }

    /// <summary>
    /// The probe evaluates "1" every 5 seconds, up to 12 times, until the result JSON mentions
    /// "target". It then runs the self-test once, or logs that it never ran.
    /// </summary>
    private async Task RunV8InstrumentationSelfTestAsync()
    {
        try
        {
            for (var attempt = 0; attempt < 12; attempt++)
            {
                await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                if (isClosing || v8ExecutionProfileObserver is null)
                {
                    return;
                }

                var result = await v8ExecutionProfileObserver
                    .EvaluateReadOnlyExpressionAsync("1", false, false, null, null)
                    .ConfigureAwait(false);
                if (result?.ResultJson?.Contains("\"target\"", StringComparison.Ordinal) ?? false)
                {
                    // The self-test is marshalled back to the dispatcher at Background priority.
                    // InvokeAsync yields a task of a task, and Unwrap waits for the inner
                    // self-test to finish.
                    await Dispatcher.InvokeAsync(
                            () => v8ExecutionProfileObserver.RunInstrumentationSelfTestAsync(),
                            System.Windows.Threading.DispatcherPriority.Background)
                        .Task.Unwrap().ConfigureAwait(false);
                    return;
                }
            }

            Serilog.Log.Warning("V8計装: self-test 未実行(child target が現れませんでした)");
        }
        catch (Exception error)
        {
            Serilog.Log.Warning(error, "V8計装: self-test 実行に失敗");
        }
    }
}
