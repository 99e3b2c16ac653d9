/*
 * Tests SettingsViewModel. It is opened from an AppSettings, edited through its properties, and
 * turned back into settings by TryBuild or BuildSettings. GetRestartRequiredChanges compares the
 * built settings with the ones opened. Opened also carries values the settings screen does not
 * edit, such as window position, disclaimer state and ship list filter, to check that they pass
 * through unchanged.
 */
using KantaiCommsRoom.Windows.Services;
using KantaiCommsRoom.Windows.ViewModels;

namespace KantaiCommsRoom.Tests.ViewModels;

public sealed class SettingsViewModelTests
{
    /// <summary>
    /// Absolute paths under the temp folder; the tests never create them.
    /// </summary>
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "kcr-settings-vm");

    private static readonly AppSettings Opened = new()
    {
        WebView2UserDataDirectory = Path.Combine(Root, "WebView2"),
        ScreenshotDirectory = Path.Combine(Root, "shots"),
        RecordingDirectory = Path.Combine(Root, "videos"),
        DatabasePath = Path.Combine(Root, "state.sqlite3"),
        Left = 300,
        DisclaimerAcknowledged = true,
        ShipListFilter = new ShipListFilterState { Search = "長良" },
    };

    /// <summary>
    /// Each edit must yield exactly one error: a whitespace-only database path and a relative
    /// screenshot path.
    /// </summary>
    public static TheoryData<Action<SettingsViewModel>, string> InvalidEdits => new()
    {
        { vm => vm.DatabasePath = "  ", "データベースを指定してください。" },
        { vm => vm.ScreenshotDirectory = "shots", "スクリーンショット保存先は絶対パスで指定してください。" },
    };

    [Theory]
    [MemberData(nameof(InvalidEdits))]
    public void InvalidDraftIsRefusedWithItsError(Action<SettingsViewModel> edit, string expectedError)
    {
        var viewModel = new SettingsViewModel(Opened);
        edit(viewModel);

        var built = viewModel.TryBuild(out var settings, out var errors);

        Assert.False(built);
        Assert.Null(settings);
        // No settings are built, and the error list holds only the expected message.
        Assert.Equal([expectedError], errors);
    }

    [Fact]
    public void ValidDraftKeepsUneditedSettingsAndListsRestartChanges()
    {
        // The spaces around the database path are trimmed, and a whitespace-only model path
        // becomes null.
        var viewModel = new SettingsViewModel(Opened)
        {
            DatabasePath = "  " + Path.Combine(Root, "other.sqlite3") + " ",
            ZoomFactor = 1.5,
            ExpeditionNotifyLeadSeconds = 120,
            LlamaModelPath = " ",
        };

        Assert.True(viewModel.TryBuild(out var settings, out var errors));

        Assert.Empty(errors);
        Assert.Equal(Path.Combine(Root, "other.sqlite3"), settings.DatabasePath);
        Assert.Equal((1.5, 120), (settings.ZoomFactor, settings.ExpeditionNotifyLeadSeconds));
        Assert.Null(settings.LlamaModelPath);
        Assert.Equal((300d, true), (settings.Left, settings.DisclaimerAcknowledged));
        // The filter object is passed on as the same instance.
        Assert.Same(Opened.ShipListFilter, settings.ShipListFilter);
        // Of the edited values, only the database path needs a restart.
        Assert.Equal(["データベース"], viewModel.GetRestartRequiredChanges(settings));
    }

    [Fact]
    public void ResetToDefaultsRestoresTheScreenButNotTheRest()
    {
        // Non-default values are set so the reset can be seen.
        var viewModel = new SettingsViewModel(Opened with { NotificationVolume = 0.1, EnableBattleVoice = true });

        viewModel.ResetToDefaults();
        var settings = viewModel.BuildSettings();

        var defaults = new AppSettings();
        Assert.Equal((defaults.NotificationVolume, defaults.EnableBattleVoice), (settings.NotificationVolume, settings.EnableBattleVoice));
        // The reset also restores the default database path, which is why the database turns up as
        // a restart change.
        Assert.Equal(defaults.DatabasePath, settings.DatabasePath);
        // The window position and disclaimer acknowledgement survive the reset.
        Assert.Equal((300d, true), (settings.Left, settings.DisclaimerAcknowledged));
        Assert.Contains("データベース", viewModel.GetRestartRequiredChanges(settings));
    }
}
