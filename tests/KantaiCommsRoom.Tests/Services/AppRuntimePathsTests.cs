using KantaiCommsRoom.Windows.Services;

namespace KantaiCommsRoom.Tests.Services;

public sealed class AppRuntimePathsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own install root and
    /// Dispose removes only that root.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "kcr-install-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>
    /// Lays out releases/&lt;id&gt; with an empty executable in it; update paths in the asserts
    /// point at that file.
    /// </summary>
    private string Release(string id)
    {
        var folder = Path.Combine(root, "releases", id);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "KantaiCommsRoom.exe"), string.Empty);
        return folder;
    }

    [Fact]
    public void NewerReleaseInCurrentTxtIsFoundFromTheRunningReleaseFolder()
    {
        var running = Release("2024.05.01");
        var newer = Release("2024.06.01");
        // The spaces and blank lines around the id show that current.txt is trimmed before it is
        // compared.
        File.WriteAllText(Path.Combine(root, "current.txt"), "\n 2024.06.01 \n");

        var update = AppRuntimePaths.GetUpdateInfo(running);

        Assert.Equal(new AppUpdateInfo(true, "2024.06.01", Path.Combine(newer, "KantaiCommsRoom.exe"), "2024.05.01"), update);
        Assert.True(AppRuntimePaths.UsesDogfoodReleaseFlow(running));
        Assert.Equal(root, AppRuntimePaths.ResolveInstallRoot(running));
    }

    [Fact]
    public void StableAppFolderRestartsThroughTheRootExecutable()
    {
        var app = Path.Combine(root, "app");
        Directory.CreateDirectory(app);
        File.WriteAllText(Path.Combine(app, "release.txt"), "2024.05.01");
        Release("2024.06.01");
        File.WriteAllText(Path.Combine(root, "current.txt"), "2024.06.01");
        File.WriteAllText(Path.Combine(root, "KantaiCommsRoom.exe"), string.Empty);

        var update = AppRuntimePaths.GetUpdateInfo(app);

        // From the app folder the running id comes from app/release.txt, and the restart goes
        // through the root executable rather than the new release's own one.
        Assert.Equal(new AppUpdateInfo(true, "2024.06.01", Path.Combine(root, "KantaiCommsRoom.exe"), "2024.05.01"), update);
    }

    [Theory]
    [InlineData("2024.05.01", true)]
    [InlineData("2024.07.01", true)]
    [InlineData("../2024.06.01", false)]
    public void NoUpdateWhenCurrentTxtNamesTheRunningAMissingOrAnUnsafeRelease(string current, bool pathReported)
    {
        var running = Release("2024.05.01");
        Release("2024.06.01");
        File.WriteAllText(Path.Combine(root, "current.txt"), current);

        var update = AppRuntimePaths.GetUpdateInfo(running);

        Assert.False(update.IsAvailable);
        Assert.Equal(current, update.ReleaseId);
        Assert.Equal(pathReported, update.ExecutablePath is not null);
    }

    [Fact]
    public void InstallRootOverrideDecidesTheLayout()
    {
        var elsewhere = Path.Combine(root, "portable");
        Directory.CreateDirectory(elsewhere);
        Release("2024.06.01");
        File.WriteAllText(Path.Combine(root, "current.txt"), "2024.06.01");

        // The override ends with a separator and still finds current.txt under root.
        var update = AppRuntimePaths.GetUpdateInfo(elsewhere, installRootOverride: root + Path.DirectorySeparatorChar);

        Assert.True(update.IsAvailable);
        // The portable folder is not a release, so there is no running id, yet the update still
        // counts as available.
        Assert.Null(update.RunningReleaseId);
        Assert.False(AppRuntimePaths.UsesDogfoodReleaseFlow(elsewhere));
        Assert.True(AppRuntimePaths.UsesDogfoodReleaseFlow(elsewhere, root));
    }

    [Fact]
    public void VelopackCurrentFolderIsTheStableChannelUnderItsRoot()
    {
        var current = Path.Combine(root, "current");
        Directory.CreateDirectory(current);
        File.WriteAllText(Path.Combine(current, "sq.version"), string.Empty);
        File.WriteAllText(Path.Combine(root, "Update.exe"), string.Empty);

        Assert.Equal(root, AppRuntimePaths.ResolveInstallRoot(current));
        Assert.Equal(AppRuntimePaths.StableReleaseChannel, AppRuntimePaths.GetReleaseChannel(current));
        // Without Update.exe at the root the same folder becomes the development channel, so
        // sq.version alone does not make it stable.
        File.Delete(Path.Combine(root, "Update.exe"));
        Assert.Equal(AppRuntimePaths.DevelopmentReleaseChannel, AppRuntimePaths.GetReleaseChannel(current));
    }
}
