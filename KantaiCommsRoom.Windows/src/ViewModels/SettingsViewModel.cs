/*
 * Holds the settings window's editable values as observable properties, filled from an AppSettings
 * by Load. BuildSettings copies the opening settings with a with expression, overwrites only the
 * edited members and trims the text values. TryBuild runs BuildSettings and then requires the four
 * path values to be non-empty and fully qualified, collecting every message.
 * GetRestartRequiredChanges compares a built result with the opening settings, so changes are
 * reported relative to what was open even after ResetToDefaults. The setup progress and status
 * properties are never read from or written to settings.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using KantaiCommsRoom.Windows.Services;

namespace KantaiCommsRoom.Windows.ViewModels;

/// <summary>
/// 設定画面の編集中の値。開いた時の設定を基準に持ち、保存時は基準の設定へ画面の値を重ねて
/// 新しい AppSettings を作る。画面にない項目（ウィンドウ位置、一覧の絞り込みなど）は基準のまま残る。
/// </summary>
public sealed class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Never replaced, so after ResetToDefaults the members without a screen item still come from
    /// the settings the window opened with.
    /// </summary>
    private readonly AppSettings baseline;
    private string webView2UserDataDirectory = string.Empty;
    private string screenshotDirectory = string.Empty;
    private string recordingDirectory = string.Empty;
    private string databasePath = string.Empty;
    private string llamaModelPath = string.Empty;
    private string appUpdateManifestUrl = string.Empty;
    private double zoomFactor;
    private double fontScale;
    private double gameVolume;
    private double notificationVolume;
    private double battleVoiceVolume;
    private int expeditionNotifyLeadSeconds;
    private int conditionRecoveryThreshold;
    private bool enableBattleVoice;
    /// <summary>
    /// State shown while a setup runs; Load and BuildSettings leave these fields alone.
    /// </summary>
    private bool isLlamaSetupRunning;
    private double llamaSetupProgress;
    private string llamaSetupStatus = string.Empty;
    private bool isIrodoriVoiceSetupRunning;
    private double irodoriVoiceSetupProgress;
    private string irodoriVoiceSetupStatus = string.Empty;

    public SettingsViewModel(AppSettings settings)
    {
        baseline = settings;
        // Fills each edited field through its setter.
        Load(settings);
    }

    public string WebView2UserDataDirectory
    {
        get => webView2UserDataDirectory;
        // SetProperty stores the value and raises PropertyChanged only when it differs from the
        // current one.
        set => SetProperty(ref webView2UserDataDirectory, value);
    }

    public string ScreenshotDirectory
    {
        get => screenshotDirectory;
        set => SetProperty(ref screenshotDirectory, value);
    }

    public string RecordingDirectory
    {
        get => recordingDirectory;
        set => SetProperty(ref recordingDirectory, value);
    }

    public string DatabasePath
    {
        get => databasePath;
        set => SetProperty(ref databasePath, value);
    }

    /// <summary>
    /// Blank means no model; it is saved as null.
    /// </summary>
    public string LlamaModelPath
    {
        get => llamaModelPath;
        set => SetProperty(ref llamaModelPath, value);
    }

    /// <summary>
    /// Blank turns the update check off.
    /// </summary>
    public string AppUpdateManifestUrl
    {
        get => appUpdateManifestUrl;
        set => SetProperty(ref appUpdateManifestUrl, value);
    }

    public double ZoomFactor
    {
        get => zoomFactor;
        set => SetProperty(ref zoomFactor, value);
    }

    public double FontScale
    {
        get => fontScale;
        set => SetProperty(ref fontScale, value);
    }

    public double GameVolume
    {
        get => gameVolume;
        set => SetProperty(ref gameVolume, value);
    }

    public double NotificationVolume
    {
        get => notificationVolume;
        set => SetProperty(ref notificationVolume, value);
    }

    public double BattleVoiceVolume
    {
        get => battleVoiceVolume;
        set => SetProperty(ref battleVoiceVolume, value);
    }

    public int ExpeditionNotifyLeadSeconds
    {
        get => expeditionNotifyLeadSeconds;
        set => SetProperty(ref expeditionNotifyLeadSeconds, value);
    }

    public int ConditionRecoveryThreshold
    {
        get => conditionRecoveryThreshold;
        set => SetProperty(ref conditionRecoveryThreshold, value);
    }

    public bool EnableBattleVoice
    {
        get => enableBattleVoice;
        set => SetProperty(ref enableBattleVoice, value);
    }

    public bool IsLlamaSetupRunning
    {
        get => isLlamaSetupRunning;
        set => SetProperty(ref isLlamaSetupRunning, value);
    }

    public double LlamaSetupProgress
    {
        get => llamaSetupProgress;
        set => SetProperty(ref llamaSetupProgress, value);
    }

    public string LlamaSetupStatus
    {
        get => llamaSetupStatus;
        set => SetProperty(ref llamaSetupStatus, value);
    }

    public bool IsIrodoriVoiceSetupRunning
    {
        get => isIrodoriVoiceSetupRunning;
        set => SetProperty(ref isIrodoriVoiceSetupRunning, value);
    }

    public double IrodoriVoiceSetupProgress
    {
        get => irodoriVoiceSetupProgress;
        set => SetProperty(ref irodoriVoiceSetupProgress, value);
    }

    public string IrodoriVoiceSetupStatus
    {
        get => irodoriVoiceSetupStatus;
        set => SetProperty(ref irodoriVoiceSetupStatus, value);
    }

    /// <summary>
    /// The edited values laid over the settings the window opened with, unchecked; the test
    /// notification uses it as it stands.
    /// </summary>
    public AppSettings BuildSettings()
    {
        // The with expression copies every member of the opening settings and replaces the listed
        // ones; text values are trimmed, so "  C:\data  " is saved as "C:\data", and a blank model
        // path becomes null.
        return baseline with
        {
            WebView2UserDataDirectory = WebView2UserDataDirectory.Trim(),
            ScreenshotDirectory = ScreenshotDirectory.Trim(),
            RecordingDirectory = RecordingDirectory.Trim(),
            DatabasePath = DatabasePath.Trim(),
            LlamaModelPath = string.IsNullOrWhiteSpace(LlamaModelPath) ? null! : LlamaModelPath.Trim(),
            AppUpdateManifestUrl = AppUpdateManifestUrl.Trim(),
            ZoomFactor = ZoomFactor,
            FontScale = FontScale,
            GameVolume = GameVolume,
            NotificationVolume = NotificationVolume,
            BattleVoiceVolume = BattleVoiceVolume,
            ExpeditionNotifyLeadSeconds = ExpeditionNotifyLeadSeconds,
            ConditionRecoveryThreshold = ConditionRecoveryThreshold,
            EnableBattleVoice = EnableBattleVoice,
        };
    }

    /// <summary>
    /// Returns false with every problem found, in screen order, and no settings.
    /// </summary>
    public bool TryBuild([NotNullWhen(true)] out AppSettings? settings, out IReadOnlyList<string> errors)
    {
        // The checks run on the trimmed candidate, so a path of only spaces counts as empty.
        var candidate = BuildSettings();
        var found = new List<string>();
        RequireAbsolutePath(found, "WebView2 データフォルダ", candidate.WebView2UserDataDirectory);
        RequireAbsolutePath(found, "スクリーンショット保存先", candidate.ScreenshotDirectory);
        RequireAbsolutePath(found, "録画保存先", candidate.RecordingDirectory);
        RequireAbsolutePath(found, "データベース", candidate.DatabasePath);
        errors = found;
        // Settings come back only when no message was added; errors is set in both cases and is
        // empty on success.
        settings = found.Count == 0 ? candidate : null;
        return settings is not null;
    }

    /// <summary>
    /// Names the changed items that take effect only after a restart, compared with the settings
    /// the window opened with: the WebView2 profile and the database are opened once at startup.
    /// </summary>
    public IReadOnlyList<string> GetRestartRequiredChanges(AppSettings settings)
    {
        var changes = new List<string>();
        // Paths are compared trimmed and case-insensitively, so "D:\Data" and "d:\data " count as
        // unchanged.
        if (!SamePath(baseline.WebView2UserDataDirectory, settings.WebView2UserDataDirectory))
        {
            changes.Add("WebView2 データフォルダ");
        }
        if (!SamePath(baseline.DatabasePath, settings.DatabasePath))
        {
            changes.Add("データベース");
        }

        return changes;
    }

    /// <summary>
    /// Puts every item on the screen back to its default; nothing is saved until Apply or Save.
    /// </summary>
    public void ResetToDefaults() => Load(new AppSettings());

    /// <summary>
    /// Every edited property goes through its setter, so bindings see the new values; a null model
    /// path shows as empty text.
    /// </summary>
    private void Load(AppSettings settings)
    {
        WebView2UserDataDirectory = settings.WebView2UserDataDirectory;
        ScreenshotDirectory = settings.ScreenshotDirectory;
        RecordingDirectory = settings.RecordingDirectory;
        DatabasePath = settings.DatabasePath;
        LlamaModelPath = settings.LlamaModelPath ?? string.Empty;
        AppUpdateManifestUrl = settings.AppUpdateManifestUrl;
        ZoomFactor = settings.ZoomFactor;
        FontScale = settings.FontScale;
        GameVolume = settings.GameVolume;
        NotificationVolume = settings.NotificationVolume;
        BattleVoiceVolume = settings.BattleVoiceVolume;
        ExpeditionNotifyLeadSeconds = settings.ExpeditionNotifyLeadSeconds;
        ConditionRecoveryThreshold = settings.ConditionRecoveryThreshold;
        EnableBattleVoice = settings.EnableBattleVoice;
    }

    private static void RequireAbsolutePath(List<string> errors, string label, string path)
    {
        // Empty and relative paths get different messages; "data\app.db", "\data" and "C:data" all
        // fail IsPathFullyQualified.
        if (string.IsNullOrEmpty(path))
        {
            errors.Add($"{label}を指定してください。");
        }
        else if (!Path.IsPathFullyQualified(path))
        {
            errors.Add($"{label}は絶対パスで指定してください。");
        }
    }

    /// <summary>
    /// Null matches only null: Trim leaves an empty string as empty, so null and "" count as
    /// different.
    /// </summary>
    private static bool SamePath(string? left, string? right)
        => string.Equals(left?.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);
}
