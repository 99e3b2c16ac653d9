/*
 * Code-behind for a settings dialog that edits a copy of the app settings through
 * SettingsViewModel and reaches the host only through optional delegates passed in and events it
 * raises. Saving validates through the view model, writes through AppSettingsStore, then raises
 * SettingsSaved with the changes that need a restart. The long-running actions are model setup,
 * voice setup, LLM test, master-data refresh and app update check; each blocks re-entry with its
 * own bool flag and restores its button in a finally block. A DispatcherTimer and explicit calls
 * to the Update helpers re-read host state, so master-data and mobile-cast controls stay current.
 * When a delegate is null, its feature is disabled, skipped or reported in ErrorText.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using KantaiCommsRoom.Windows.Common;
using KantaiCommsRoom.Windows.Services;
using KantaiCommsRoom.Windows.RemoteAccess;
using KantaiCommsRoom.Windows.ViewModels;
using Microsoft.Win32;

namespace KantaiCommsRoom.Windows
{
    public partial class SettingsWindow : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// Holds the editable copy of the settings and is bound as DataContext. Edits stay here
        /// until TryBuild turns them into a new AppSettings on Apply or Save.
        /// </summary>
        private readonly SettingsViewModel viewModel;
        /// <summary>
        /// Only TrySaveAndApply writes through the store. A Save exception is shown in ErrorText
        /// and keeps the window open.
        /// </summary>
        private readonly AppSettingsStore store;
        /// <summary>
        /// The host delegates below are captured once in the constructor and are readonly, so the
        /// null checks that decide button enablement give the same answer for the window's
        /// lifetime.
        /// </summary>
        private readonly Func<MasterDataCacheInfo>? getMasterDataInfo;
        private readonly Func<IProgress<MasterDataRefreshProgress>, CancellationToken, Task<MasterDataRefreshResult>>? refreshMasterDataAsync;
        private readonly Func<IProgress<AppUpdateProgress>, CancellationToken, Task<AppUpdatePrepareResult>>? prepareAppUpdateAsync;
        private readonly Func<Task<LlmTestResult>>? testLlmAsync;
        private readonly Func<MobileCastStatus>? getMobileCastStatus;
        private readonly Func<MobilePairingLink>? createMobilePairingLink;
        private readonly Func<IReadOnlyList<RegisteredMobileDevice>>? getPairedMobileDevices;
        private readonly Action? revokeAllPairedMobileDevices;
        private readonly Func<string, Task>? speakVoiceTestAsync;
        /// <summary>
        /// Both setup services are created here with null arguments rather than supplied by the
        /// host, so each window instance has its own service objects.
        /// </summary>
        private readonly LlamaSetupService llamaSetupService = new(null);
        private readonly IrodoriVoiceSetupService irodoriVoiceSetupService = new(null, null);
        /// <summary>
        /// This timer re-polls both master-data and mobile-cast state every 10 seconds, so button
        /// enablement follows host changes while the window is open; it is
        /// stopped in OnClosing so the lambda no longer touches controls after close.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer informationRefreshTimer;
        /// <summary>
        /// Re-entry guards. Each is set before its operation starts and cleared in the matching
        /// finally block, so a second click while the operation awaits returns at once.
        /// UpdateMasterDataInformation also reads isRefreshingMasterData, so a timer tick cannot
        /// re-enable the refresh button mid-refresh.
        /// </summary>
        private bool isRefreshingMasterData;
        private bool isCheckingAppUpdate;
        private bool isSettingUpLlama;
        private bool isSettingUpIrodoriVoice;
        private bool isTestingLlm;

        /// <summary>
        /// The owner subscribes to these events; the window only raises them and does none of the
        /// layout reset, placement reset, notification or restart work itself.
        /// </summary>
        public event EventHandler<SettingsSavedEventArgs>? SettingsSaved;
        public event EventHandler? LayoutResetRequested;
        public event EventHandler? WindowPlacementResetRequested;
        public event EventHandler<AppSettings>? TestNotificationRequested;
        public event EventHandler? AppUpdatePrepared;

        public SettingsWindow(
            AppSettings settings,
            AppSettingsStore settingsStore,
            Func<MasterDataCacheInfo>? getMasterDataInfo = null,
            Func<IProgress<MasterDataRefreshProgress>, CancellationToken, Task<MasterDataRefreshResult>>? refreshMasterDataAsync = null,
            Func<IProgress<AppUpdateProgress>, CancellationToken, Task<AppUpdatePrepareResult>>? prepareAppUpdateAsync = null,
            Func<Task<LlmTestResult>>? testLlmAsync = null,
            Func<string, Task>? speakVoiceTestAsync = null,
            Func<MobileCastStatus>? getMobileCastStatus = null,
            Func<MobilePairingLink>? createMobilePairingLink = null,
            Func<IReadOnlyList<RegisteredMobileDevice>>? getPairedMobileDevices = null,
            Action? revokeAllPairedMobileDevices = null)
        {
            // Must run first, because PopulateInformation, PopulateLicense and the timer tick all
            // write to named XAML controls.
            InitializeComponent();
            store = settingsStore;
            this.getMasterDataInfo = getMasterDataInfo;
            this.refreshMasterDataAsync = refreshMasterDataAsync;
            this.prepareAppUpdateAsync = prepareAppUpdateAsync;
            this.testLlmAsync = testLlmAsync;
            this.speakVoiceTestAsync = speakVoiceTestAsync;
            this.getMobileCastStatus = getMobileCastStatus;
            this.createMobilePairingLink = createMobilePairingLink;
            this.getPairedMobileDevices = getPairedMobileDevices;
            this.revokeAllPairedMobileDevices = revokeAllPairedMobileDevices;
            // The view model is built from the passed settings and becomes DataContext before any
            // control text is filled in.
            viewModel = new SettingsViewModel(settings);
            DataContext = viewModel;
            informationRefreshTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(10)
            };
            // DispatcherTimer ticks on the UI thread, so the handler may set control properties
            // directly. Each tick also calls the host again for the paired device list through
            // UpdateMobileCastInformation.
            informationRefreshTimer.Tick += (_, _) =>
            {
                UpdateMasterDataInformation();
                UpdateMobileCastInformation();
            };
            informationRefreshTimer.Start();
            // PopulateInformation calls both Update helpers too, so the first state appears at
            // once instead of after the first 10-second tick.
            PopulateInformation(settings);
            PopulateLicense();
        }

        private void OnInformationLinkRequestNavigate(object sender,
            System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            var destination = e.Uri.AbsolutePath.StartsWith("/forum", StringComparison.OrdinalIgnoreCase)
                ? "フォーラム"
                : "公式サイト";
            ExternalSearchLauncher.OpenExternalUrl(e.Uri.AbsoluteUri, "設定画面", destination);
            e.Handled = true;
        }

        /// <summary>
        /// Shared by Save and Apply. Validation errors are joined into ErrorText with " / ", so
        /// errors A and B show as "A / B", and nothing is written. The view model is asked for
        /// restart-required changes only after Save succeeds. SettingsSaved handlers then run
        /// synchronously, and the Information tab is refreshed from the saved values. Returns false
        /// on a validation or store failure.
        /// </summary>
        private bool TrySaveAndApply()
        {
            if (!viewModel.TryBuild(out var settings, out var errors))
            {
                ErrorText.Text = string.Join(" / ", errors);
                return false;
            }

            ErrorText.Text = string.Empty;
            try
            {
                store.Save(settings);
            }
            catch (Exception exception)
            {
                ErrorText.Text = "保存に失敗しました: " + exception.Message;
                return false;
            }

            var restartRequired = viewModel.GetRestartRequiredChanges(settings);
            SettingsSaved?.Invoke(this, new SettingsSavedEventArgs(settings, restartRequired));
            PopulateInformation(settings);
            return true;
        }

        /// <summary>
        /// Closes only when saving succeeded, so validation or store errors remain visible in the
        /// open window.
        /// </summary>
        private void OnSaveClick(object sender, RoutedEventArgs e)
        {
            if (TrySaveAndApply())
            {
                Close();
            }
        }

        /// <summary>
        /// Apply ignores the result, because the window stays open in either case and ErrorText
        /// already carries any failure.
        /// </summary>
        private void OnApplyClick(object sender, RoutedEventArgs e) => TrySaveAndApply();

        private void OnCancelClick(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Resets only the view model's fields and clears any stale validation message. Nothing is
        /// written until Apply or Save, so Cancel still discards the reset.
        /// </summary>
        private void OnResetDefaultsClick(object sender, RoutedEventArgs e)
        {
            viewModel.ResetToDefaults();
            ErrorText.Text = string.Empty;
        }

        /// <summary>
        /// These set the view model value straight to 1; like other edits, they are not saved until
        /// Apply or Save.
        /// </summary>
        private void OnResetZoomClick(object sender, RoutedEventArgs e) => viewModel.ZoomFactor = 1;
        private void OnResetFontScaleClick(object sender, RoutedEventArgs e) => viewModel.FontScale = 1;
        private void OnResetPanelsClick(object sender, RoutedEventArgs e) => LayoutResetRequested?.Invoke(this, EventArgs.Empty);
        private void OnResetWindowPlacementClick(object sender, RoutedEventArgs e) => WindowPlacementResetRequested?.Invoke(this, EventArgs.Empty);
        /// <summary>
        /// Builds settings from the current unsaved edits, so the test notification reflects what
        /// is on screen before saving. Unlike TryBuild, this path surfaces no validation errors.
        /// </summary>
        private void OnTestNotificationClick(object sender, RoutedEventArgs e) => TestNotificationRequested?.Invoke(this, viewModel.BuildSettings());

        /// <summary>
        /// For each folder setting, a null return from PickFolder means the user cancelled, and the
        /// existing path is left unchanged.
        /// </summary>
        private void OnBrowseWebView2FolderClick(object sender, RoutedEventArgs e)
        {
            var selected = PickFolder(viewModel.WebView2UserDataDirectory);
            if (selected is not null)
            {
                viewModel.WebView2UserDataDirectory = selected;
            }
        }

        private void OnOpenWebView2FolderClick(object sender, RoutedEventArgs e)
            => OpenFolderInExplorer(viewModel.WebView2UserDataDirectory);

        private void OnBrowseScreenshotFolderClick(object sender, RoutedEventArgs e)
        {
            var selected = PickFolder(viewModel.ScreenshotDirectory);
            if (selected is not null)
            {
                viewModel.ScreenshotDirectory = selected;
            }
        }

        private void OnOpenScreenshotFolderClick(object sender, RoutedEventArgs e)
            => OpenFolderInExplorer(viewModel.ScreenshotDirectory);

        private void OnBrowseRecordingFolderClick(object sender, RoutedEventArgs e)
        {
            var selected = PickFolder(viewModel.RecordingDirectory);
            if (selected is not null)
            {
                viewModel.RecordingDirectory = selected;
            }
        }

        private void OnOpenRecordingFolderClick(object sender, RoutedEventArgs e)
            => OpenFolderInExplorer(viewModel.RecordingDirectory);

        /// <summary>
        /// A save dialog lets the user name a database file that does not exist yet. With
        /// OverwritePrompt and CheckPathExists off, an existing file or a missing folder is
        /// accepted without a prompt. Only the path is stored; no file is created here.
        /// </summary>
        private void OnBrowseDatabaseFileClick(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Title = "データベースの保存先",
                Filter = "SQLite データベース (*.sqlite3)|*.sqlite3|すべてのファイル (*.*)|*.*",
                OverwritePrompt = false,
                CheckPathExists = false
            };
            TrySetInitialDirectory(dialog, viewModel.DatabasePath);
            if (dialog.ShowDialog(this) == true)
            {
                viewModel.DatabasePath = dialog.FileName;
            }
        }

        /// <summary>
        /// CheckFileExists makes the dialog reject a model path that does not exist.
        /// </summary>
        private void OnBrowseModelFileClick(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "LLM モデルファイル",
                Filter = "GGUF モデル (*.gguf)|*.gguf|すべてのファイル (*.*)|*.*",
                CheckFileExists = true
            };
            TrySetInitialDirectory(dialog, viewModel.LlamaModelPath);
            if (dialog.ShowDialog(this) == true)
            {
                viewModel.LlamaModelPath = dialog.FileName;
            }
        }

        /// <summary>
        /// Downloads only after the user confirms. Progress&lt;T&gt; posts its callbacks to the UI
        /// context it was created on, so the lambda can set view-model properties directly. The
        /// token is CancellationToken.None, so a confirmed setup cannot be cancelled from this
        /// window. The finally block resets the flag, button and running state whether setup
        /// succeeds or throws.
        /// </summary>
        private async void OnSetupLlamaClick(object sender, RoutedEventArgs e)
        {
            if (isSettingUpLlama)
            {
                return;
            }

            if (ThemedDialog.Show(
                    this,
                    "Gemma 4 E2B UD-Q4_K_XL と llama.cpp 最新 Vulkan 版をダウンロードします。通信量が大きくなります。",
                    "LLM セットアップ",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Information) != MessageBoxResult.OK)
            {
                return;
            }

            isSettingUpLlama = true;
            LlamaSetupButton.IsEnabled = false;
            viewModel.IsLlamaSetupRunning = true;
            viewModel.LlamaSetupProgress = 0;
            ErrorText.Text = string.Empty;
            try
            {
                var progress = new Progress<LlamaSetupProgress>(item =>
                {
                    viewModel.LlamaSetupStatus = item.Message;
                    viewModel.LlamaSetupProgress = item.Percent;
                });
                var result = await llamaSetupService.SetupAsync(progress, CancellationToken.None);
                viewModel.LlamaModelPath = result.ModelPath;
                // Forces 100 on success, in case the last progress report was lower.
                viewModel.LlamaSetupProgress = 100;
                // When setup returned a draft model, both file names are listed. For example,
                // "main.gguf + draft.gguf / tag"; otherwise only the main file and the release tag
                // appear.
                viewModel.LlamaSetupStatus = result.DraftModelPath is null
                    ? $"セットアップ完了: {Path.GetFileName(result.ModelPath)} / {result.LlamaReleaseTag}"
                    : $"セットアップ完了: {Path.GetFileName(result.ModelPath)} + {Path.GetFileName(result.DraftModelPath)} / {result.LlamaReleaseTag}";
                // Only the view model's model path changed, so the message points the user to
                // Apply or Save to persist it.
                ErrorText.Text = "モデルパスを設定しました。適用または保存で settings.json に反映します。";
            }
            catch (Exception exception)
            {
                viewModel.LlamaSetupStatus = "セットアップに失敗しました。";
                ErrorText.Text = "LLM セットアップに失敗しました: " + exception.Message;
            }
            finally
            {
                viewModel.IsLlamaSetupRunning = false;
                LlamaSetupButton.IsEnabled = true;
                isSettingUpLlama = false;
            }
        }

        /// <summary>
        /// Returns early without the host test delegate or while a test is running. On success with
        /// battle voice enabled and non-blank content, the reply is passed to the speech delegate.
        /// Its returned task is discarded, so the button re-enables without waiting for playback.
        /// </summary>
        private async void OnTestLlmClick(object sender, RoutedEventArgs e)
        {
            if (testLlmAsync is null || isTestingLlm)
            {
                return;
            }

            isTestingLlm = true;
            LlmTestButton.IsEnabled = false;
            LlmTestResultText.Foreground = (Brush)FindResource("MutedTextBrush");
            LlmTestResultText.Text = "テスト中...";
            try
            {
                // The result message is shown either way; Success only selects the brush.
                var result = await testLlmAsync();
                LlmTestResultText.Text = result.Message;
                LlmTestResultText.Foreground = (Brush)FindResource(result.Success ? "SuccessBrush" : "DangerBrush");
                if (result.Success && viewModel.EnableBattleVoice && speakVoiceTestAsync is not null
                    && !string.IsNullOrWhiteSpace(result.Content))
                {
                    _ = speakVoiceTestAsync(result.Content);
                }
            }
            catch (Exception exception)
            {
                LlmTestResultText.Text = "テストに失敗しました: " + exception.Message;
                LlmTestResultText.Foreground = (Brush)FindResource("DangerBrush");
            }
            finally
            {
                LlmTestButton.IsEnabled = true;
                isTestingLlm = false;
            }
        }

        /// <summary>
        /// CreateDirectory does nothing when the folder already exists. Calling it first means
        /// OpenFolderInExplorer does not report a missing folder on a first run.
        /// </summary>
        private void OnOpenApiLogFolderClick(object sender, RoutedEventArgs e)
        {
            var path = GetApiLogDirectory();
            Directory.CreateDirectory(path);
            OpenFolderInExplorer(path);
        }

        /// <summary>
        /// Follows the same guard, confirm, progress and finally pattern as the LLM setup, with its
        /// own flag and button. Only status and progress in the view model change, since no
        /// settings field is set. The completion text shows the pack version and the installed size
        /// formatted by BinarySizeFormat.
        /// </summary>
        private async void OnSetupIrodoriVoiceClick(object sender, RoutedEventArgs e)
        {
            if (isSettingUpIrodoriVoice)
            {
                return;
            }

            if (ThemedDialog.Show(
                    this,
                    "Irodori-TTS v4 Small ボイスデータ約 2.4 GB を Cloudflare からダウンロードします。"
                    + "中断した場合は次回続きから再開できます。",
                    "Irodori ボイスセットアップ",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Information) != MessageBoxResult.OK)
            {
                return;
            }

            isSettingUpIrodoriVoice = true;
            IrodoriVoiceSetupButton.IsEnabled = false;
            viewModel.IsIrodoriVoiceSetupRunning = true;
            viewModel.IrodoriVoiceSetupProgress = 0;
            ErrorText.Text = string.Empty;
            try
            {
                var progress = new Progress<IrodoriVoiceSetupProgress>(item =>
                {
                    viewModel.IrodoriVoiceSetupStatus = item.Message;
                    viewModel.IrodoriVoiceSetupProgress = item.Percent;
                });
                var result = await irodoriVoiceSetupService.SetupAsync(progress, CancellationToken.None);
                viewModel.IrodoriVoiceSetupProgress = 100;
                viewModel.IrodoriVoiceSetupStatus =
                    $"セットアップ完了: {result.PackVersion} ({BinarySizeFormat.Format(result.InstalledBytes)})";
                ErrorText.Text = "Irodori ボイスデータを models フォルダへ配置しました。";
            }
            catch (Exception exception)
            {
                viewModel.IrodoriVoiceSetupStatus = "セットアップに失敗しました。";
                ErrorText.Text = "Irodori ボイスセットアップに失敗しました: " + exception.Message;
            }
            finally
            {
                viewModel.IsIrodoriVoiceSetupRunning = false;
                IrodoriVoiceSetupButton.IsEnabled = true;
                isSettingUpIrodoriVoice = false;
            }
        }

        /// <summary>
        /// Reads the status fresh at click time instead of trusting the displayed text. A missing
        /// status or blank URL puts a hint in ErrorText and leaves the clipboard untouched.
        /// </summary>
        private void OnCopyMobileCastUrlClick(object sender, RoutedEventArgs e)
        {
            var url = getMobileCastStatus?.Invoke().Url;
            if (string.IsNullOrWhiteSpace(url))
            {
                ErrorText.Text = "接続URLは臨時出張所の起動後に利用できます。";
                return;
            }

            System.Windows.Clipboard.SetText(url);
            ErrorText.Text = "接続URLをクリップボードへコピーしました。";
        }

        /// <summary>
        /// A null delegate or a null link becomes an InvalidOperationException, so the single catch
        /// reports it in ErrorText together with any failure from the pairing window. The modal
        /// window gets a device-list delegate that falls back to an empty list. The device summary
        /// is refreshed only after it closes.
        /// </summary>
        private void OnCreateMobilePairingClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var link = createMobilePairingLink?.Invoke()
                    ?? throw new InvalidOperationException("端末追加を開始できません。");
                var window = new MobilePairingWindow(
                    link,
                    getPairedMobileDevices ?? (() => Array.Empty<RegisteredMobileDevice>()))
                {
                    Owner = this
                };
                window.ShowDialog();
                ErrorText.Text = "端末追加画面を閉じました。";
                UpdateMobileCastInformation();
            }
            catch (Exception exception)
            {
                ErrorText.Text = exception.Message;
            }
        }

        /// <summary>
        /// Returns silently when no devices are registered, before any confirmation is shown. After
        /// confirmation the host revokes the devices, and the summary and revoke button are
        /// re-read.
        /// </summary>
        private void OnRevokeAllMobileDevicesClick(object sender, RoutedEventArgs e)
        {
            if ((getPairedMobileDevices?.Invoke() ?? Array.Empty<RegisteredMobileDevice>()).Count == 0)
            {
                return;
            }

            if (ThemedDialog.Show(
                    this,
                    "登録済みのすべての端末を解除します。再利用にはペアリングが必要です。",
                    "端末登録を解除",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Warning) != MessageBoxResult.OK)
            {
                return;
            }

            revokeAllPairedMobileDevices?.Invoke();
            ErrorText.Text = "登録済み端末をすべて解除しました。";
            UpdateMobileCastInformation();
        }

        private static string GetApiLogDirectory() => AppRuntimePaths.ApiLogDirectory;

        /// <summary>
        /// Seeds the dialog from currentPath: an existing folder is used as is, otherwise its
        /// parent. For example, a missing C:\shots\old with C:\shots present opens at C:\shots.
        /// Exceptions from malformed paths are swallowed so the picker still opens at its default.
        /// Returns the chosen folder, or null on cancel.
        /// </summary>
        private string? PickFolder(string currentPath)
        {
            var dialog = new OpenFolderDialog
            {
                Title = "フォルダを選択"
            };
            if (!string.IsNullOrWhiteSpace(currentPath))
            {
                try
                {
                    var candidate = Directory.Exists(currentPath) ? currentPath : Path.GetDirectoryName(currentPath);
                    if (!string.IsNullOrWhiteSpace(candidate) && Directory.Exists(candidate))
                    {
                        dialog.InitialDirectory = candidate;
                    }
                }
                catch (Exception)
                {
                }
            }
            return dialog.ShowDialog(this) == true ? dialog.FolderName : null;
        }

        /// <summary>
        /// Always uses the parent of currentPath, because these settings hold file paths. For
        /// example, D:\data\app.sqlite3 opens at D:\data when that folder exists. A bare file name
        /// gives an empty parent and a root gives none, so both leave the dialog's default.
        /// </summary>
        private static void TrySetInitialDirectory(FileDialog dialog, string currentPath)
        {
            if (string.IsNullOrWhiteSpace(currentPath))
            {
                return;
            }
            try
            {
                var directoryName = Path.GetDirectoryName(currentPath);
                if (!string.IsNullOrWhiteSpace(directoryName) && Directory.Exists(directoryName))
                {
                    dialog.InitialDirectory = directoryName;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Blank and missing paths are reported in ErrorText rather than passed to the shell.
        /// UseShellExecute lets the shell open the folder path with its default handler instead of
        /// trying to run it as an executable.
        /// </summary>
        private void OpenFolderInExplorer(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                ErrorText.Text = "開くフォルダが指定されていません。";
                return;
            }
            try
            {
                if (!Directory.Exists(path))
                {
                    ErrorText.Text = "フォルダが存在しません: " + path;
                    return;
                }
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception exception)
            {
                ErrorText.Text = "フォルダを開けませんでした: " + exception.Message;
            }
        }

        /// <summary>
        /// Reads the notices file once from the application base directory. A missing file or read
        /// failure becomes explanatory text instead of an exception.
        /// </summary>
        private void PopulateLicense()
        {
            try
            {
                var path = Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-NOTICES.txt");
                LicenseText.Text = File.Exists(path)
                    ? File.ReadAllText(path)
                    : "ライセンス情報ファイル(THIRD-PARTY-NOTICES.txt)が見つかりませんでした。";
            }
            catch (Exception exception)
            {
                LicenseText.Text = "ライセンス情報の読み込みに失敗しました: " + exception.Message;
            }
        }

        /// <summary>
        /// Called from the constructor and after each successful save, so the displayed paths and
        /// update-check availability follow saved settings rather than unsaved edits. The update
        /// button needs both the host delegate and a non-blank manifest URL.
        /// </summary>
        private void PopulateInformation(AppSettings settings)
        {
            UpdateMobileCastInformation();
            var assembly = Assembly.GetExecutingAssembly();
            InfoVersionText.Text = AppIdentity.GetDisplayVersionText(assembly, AppRuntimePaths.ReleaseChannel);
            InfoAppUpdateText.Text = string.IsNullOrWhiteSpace(settings.AppUpdateManifestUrl) ? "無効" : "未確認";
            CheckAppUpdateButton.IsEnabled = prepareAppUpdateAsync is not null
                && !string.IsNullOrWhiteSpace(settings.AppUpdateManifestUrl);
            UpdateMasterDataInformation();
            InfoBaseDirText.Text = AppContext.BaseDirectory
                + " (install root: " + AppRuntimePaths.InstallRoot + ")";
            InfoDatabasePathText.Text = settings.DatabasePath;
            // Only displayed and never checked on disk. For example, a user-data folder D:\wv2
            // gives D:\wv2\EBWebView\Default\Cache\Cache_Data.
            InfoImageCachePathText.Text = Path.Combine(
                settings.WebView2UserDataDirectory,
                "EBWebView",
                "Default",
                "Cache",
                "Cache_Data");
            // The WebView2 version query throws when no runtime is found; the catch shows a
            // fallback text instead.
            try
            {
                InfoWebView2RuntimeText.Text = Microsoft.Web.WebView2.Core.CoreWebView2Environment
                    .GetAvailableBrowserVersionString(null, null);
            }
            catch (Exception)
            {
                InfoWebView2RuntimeText.Text = "取得できませんでした";
            }
        }

        /// <summary>
        /// The modal progress window runs the host refresh delegate and exposes Error or Result
        /// once it closes. If it has neither, the in-progress message stays in ErrorText. The flag
        /// is set before UpdateMasterDataInformation so the button is disabled for the whole
        /// refresh.
        /// </summary>
        private async void OnRefreshMasterDataClick(object sender, RoutedEventArgs e)
        {
            if (refreshMasterDataAsync is null || isRefreshingMasterData)
            {
                return;
            }

            isRefreshingMasterData = true;
            RefreshMasterDataButton.Content = "更新中...";
            ErrorText.Text = "マスターデータを更新しています...";
            UpdateMasterDataInformation();

            try
            {
                var progressWindow = new MasterDataRefreshProgressWindow(refreshMasterDataAsync)
                {
                    Owner = this
                };
                progressWindow.ShowDialog();
                if (progressWindow.Error is not null)
                {
                    ErrorText.Text = "マスターデータ更新に失敗しました: " + progressWindow.Error.Message;
                }
                else if (progressWindow.Result is not null)
                {
                    ErrorText.Text = progressWindow.Result.Message;
                }
            }
            finally
            {
                // Clearing the flag before UpdateMasterDataInformation lets CanManualRefresh
                // decide the button state again.
                isRefreshingMasterData = false;
                RefreshMasterDataButton.Content = "更新";
                UpdateMasterDataInformation();
            }
        }

        /// <summary>
        /// A null status, from a missing delegate or a null host result, blanks the URL and
        /// disables the copy button. Otherwise copy needs a running cast with a non-blank URL,
        /// pairing needs a running cast and the pairing delegate, and revoke needs at least one
        /// device and the revoke delegate.
        /// </summary>
        private void UpdateMobileCastInformation()
        {
            var status = getMobileCastStatus?.Invoke();
            if (status is null)
            {
                MobileCastStatusText.Text = "状態を取得できません。";
                MobileCastUrlText.Text = string.Empty;
                CopyMobileCastUrlButton.IsEnabled = false;
                return;
            }

            MobileCastStatusText.Text = status.Message;
            MobileCastUrlText.Text = status.Url ?? "接続URLは起動後に表示されます。";
            CopyMobileCastUrlButton.IsEnabled = status.Running && !string.IsNullOrWhiteSpace(status.Url);
            CreateMobilePairingButton.IsEnabled = status.Running && createMobilePairingLink is not null;
            var pairedDevices = getPairedMobileDevices?.Invoke()
                ?? Array.Empty<RegisteredMobileDevice>();
            // Devices are listed as name (login) joined by "、"; for example, two devices give "A
            // (a)、B (b)".
            PairedMobileDevicesText.Text = pairedDevices.Count == 0
                ? "登録済み端末: なし"
                : "登録済み端末: " + string.Join("、", pairedDevices.Select(device =>
                    device.DisplayName + " (" + device.TailscaleLogin + ")"));
            RevokeAllMobileDevicesButton.IsEnabled = pairedDevices.Count > 0 && revokeAllPairedMobileDevices is not null;
        }

        /// <summary>
        /// Progress text includes counts only when Total is positive: stage "download" with 3 of 10
        /// gives "download (3/10)", and Total 0 shows the stage alone. AppUpdatePrepared is raised
        /// only when the host reports that a restart is required and the user confirms. If the user
        /// declines, only the message remains shown.
        /// </summary>
        private async void OnCheckAppUpdateClick(object sender, RoutedEventArgs e)
        {
            if (prepareAppUpdateAsync is null || isCheckingAppUpdate)
            {
                return;
            }

            isCheckingAppUpdate = true;
            CheckAppUpdateButton.IsEnabled = false;
            CheckAppUpdateButton.Content = "確認中...";
            ErrorText.Text = string.Empty;
            try
            {
                var progress = new Progress<AppUpdateProgress>(item =>
                {
                    InfoAppUpdateText.Text = item.Total > 0
                        ? $"{item.Stage} ({item.Completed}/{item.Total})"
                        : item.Stage;
                });
                var result = await prepareAppUpdateAsync(progress, CancellationToken.None);
                InfoAppUpdateText.Text = result.Message;
                ErrorText.Text = result.Message;
                if (result.RestartRequired
                    && ThemedDialog.Show(
                        this,
                        result.Message + "\n\n今すぐ再起動して更新を適用しますか?",
                        "アプリ更新",
                        MessageBoxButton.OKCancel,
                        MessageBoxImage.Question) == MessageBoxResult.OK)
                {
                    AppUpdatePrepared?.Invoke(this, EventArgs.Empty);
                }
            }
            catch (Exception exception)
            {
                InfoAppUpdateText.Text = "確認失敗";
                ErrorText.Text = "アプリ更新の確認に失敗しました: " + exception.Message;
            }
            finally
            {
                isCheckingAppUpdate = false;
                CheckAppUpdateButton.Content = "確認";
                // Re-enabling checks the view model's current manifest URL, which may be an
                // unsaved edit, while PopulateInformation checks saved settings. The two can
                // differ until the next save.
                CheckAppUpdateButton.IsEnabled = prepareAppUpdateAsync is not null
                    && !string.IsNullOrWhiteSpace(viewModel.AppUpdateManifestUrl);
            }
        }

        /// <summary>
        /// Shows the not-connected state unless both the info and refresh delegates exist. During a
        /// refresh the version text still updates but the button stays disabled; otherwise the
        /// host's CanManualRefresh decides.
        /// </summary>
        private void UpdateMasterDataInformation()
        {
            if (getMasterDataInfo is null || refreshMasterDataAsync is null)
            {
                InfoMasterDataText.Text = "未接続";
                RefreshMasterDataButton.IsEnabled = false;
                return;
            }

            var info = getMasterDataInfo();
            InfoMasterDataText.Text = $"統合版 {info.DataVersion} ({info.Source})";
            if (isRefreshingMasterData)
            {
                RefreshMasterDataButton.IsEnabled = false;
                return;
            }
            RefreshMasterDataButton.IsEnabled = info.CanManualRefresh;
        }

        /// <summary>
        /// Only the timer is stopped here; the close itself is never cancelled.
        /// </summary>
        private void OnClosing(object? sender, CancelEventArgs e)
        {
            informationRefreshTimer.Stop();
        }
    }
}
