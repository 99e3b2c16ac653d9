/*
 * Works out where the app's install root, logs, models and llama runtime live from the folder the
 * executable runs in, and whether a newer release is staged there. It recognises three layouts: a
 * folder directly under "releases", an "app" folder holding release.txt, and a "current" folder
 * with sq.version whose parent holds Update.exe. A non-blank KCR_INSTALL_ROOT override takes
 * precedence over all of them. GetUpdateInfo compares the running release id with the id in
 * current.txt and picks an executable to restart into, which StartRestartHelper then launches once
 * this process has exited.
 */
using System.Diagnostics;
using System.IO;

namespace KantaiCommsRoom.Windows.Services;

public static class AppRuntimePaths
{
    public const string StableReleaseChannel = "stable";
    public const string DevelopmentReleaseChannel = "develop";
    public const string CurrentReleaseFileName = "current.txt";
    public const string ReleasesDirectoryName = "releases";
    public const string StableAppDirectoryName = "app";
    public const string StableReleaseStampFileName = "release.txt";
    public const string StableEntryExecutableFileName = "KantaiCommsRoom.exe";

    /// <summary>
    /// Recomputed on every access, so the derived directory properties below follow any change to
    /// the environment variable or the folder layout.
    /// </summary>
    public static string InstallRoot => ResolveInstallRoot(AppContext.BaseDirectory, Environment.GetEnvironmentVariable("KCR_INSTALL_ROOT"));
    public static string LogDirectory => Path.Combine(InstallRoot, "log");
    public static string ApiLogDirectory => Path.Combine(LogDirectory, "api");
    public static string BattleLogDirectory => Path.Combine(LogDirectory, "battle");
    public static string ModelsDirectory => Path.Combine(InstallRoot, "models");
    public static string LlamaRuntimeDirectory => Path.Combine(InstallRoot, "runtimes", "llama");
    public static string DebugLogPath => Path.Combine(LogDirectory, "debug.log");

    public static AppUpdateInfo GetUpdateInfo()
        => GetUpdateInfo(AppContext.BaseDirectory, Environment.GetEnvironmentVariable("KCR_INSTALL_ROOT"));

    public static bool UsesDogfoodReleaseFlow()
        => UsesDogfoodReleaseFlow(AppContext.BaseDirectory, Environment.GetEnvironmentVariable("KCR_INSTALL_ROOT"));

    public static string ReleaseChannel => GetReleaseChannel(AppContext.BaseDirectory);

    /// <summary>
    /// Only the "current"/sq.version/Update.exe layout reports "stable"; a releases folder, an app
    /// folder or a plain build folder all report "develop".
    /// </summary>
    public static string GetReleaseChannel(string baseDirectory)
    {
        var directory = new DirectoryInfo(NormalizeDirectory(baseDirectory));
        return IsVelopackDistributionDirectory(directory)
            ? StableReleaseChannel
            : DevelopmentReleaseChannel;
    }

    /// <summary>
    /// With a non-blank override, baseDirectory is ignored and only the override folder is checked
    /// for current.txt plus a releases directory.
    /// </summary>
    public static bool UsesDogfoodReleaseFlow(string baseDirectory, string? installRootOverride = null)
    {
        if (!string.IsNullOrWhiteSpace(installRootOverride))
        {
            return HasDogfoodReleaseLayout(new DirectoryInfo(NormalizeDirectory(installRootOverride)));
        }

        var directory = new DirectoryInfo(NormalizeDirectory(baseDirectory));
        if (directory.Parent is not null
            && string.Equals(directory.Parent.Name, ReleasesDirectoryName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return IsStableAppDirectory(directory) || HasDogfoodReleaseLayout(directory);
    }

    /// <summary>
    /// Example: base C:\KCR\releases\r2 with current.txt reading r3 resolves root C:\KCR and
    /// running id r2. If C:\KCR\releases\r3\KantaiCommsRoom.exe exists, an update is reported, and
    /// the restart path is C:\KCR\KantaiCommsRoom.exe if that file exists, else the r3 executable.
    /// </summary>
    public static AppUpdateInfo GetUpdateInfo(string baseDirectory, string? installRootOverride = null)
    {
        var installRoot = ResolveInstallRoot(baseDirectory, installRootOverride);
        var runningReleaseId = GetRunningReleaseId(baseDirectory);
        var releaseId = ReadCurrentReleaseId(installRoot);
        // A missing, blank or rejected id yields no update and no executable path, though the id
        // read is still passed back.
        if (string.IsNullOrWhiteSpace(releaseId) || !IsSafeReleaseId(releaseId))
        {
            return new AppUpdateInfo(false, releaseId, null, runningReleaseId);
        }

        var releaseExecutablePath = Path.Combine(
            installRoot,
            ReleasesDirectoryName,
            releaseId,
            StableEntryExecutableFileName);
        if (!File.Exists(releaseExecutablePath))
        {
            return new AppUpdateInfo(false, releaseId, releaseExecutablePath, runningReleaseId);
        }

        bool updateAvailable;
        // Without a known running id (e.g. a plain build folder), the running folder is compared
        // with the target release folder instead.
        if (!string.IsNullOrWhiteSpace(runningReleaseId))
        {
            updateAvailable = !string.Equals(runningReleaseId, releaseId, StringComparison.OrdinalIgnoreCase);
        }
        else
        {
            var currentDirectory = NormalizeDirectory(baseDirectory);
            var releaseDirectory = NormalizeDirectory(Path.GetDirectoryName(releaseExecutablePath)!);
            updateAvailable = !string.Equals(currentDirectory, releaseDirectory, StringComparison.OrdinalIgnoreCase);
        }

        // A launcher at the install root is preferred, so a restart goes through it rather than
        // straight into the release folder.
        var stableExecutablePath = Path.Combine(installRoot, StableEntryExecutableFileName);
        var restartExecutablePath = File.Exists(stableExecutablePath) ? stableExecutablePath : releaseExecutablePath;
        return new AppUpdateInfo(updateAvailable, releaseId, restartExecutablePath, runningReleaseId);
    }

    public static void StartRestartHelper(string executablePath)
    {
        // A bare file name has an empty directory part, which makes this throw before anything is
        // started.
        var workingDirectory = Path.GetDirectoryName(executablePath);
        if (string.IsNullOrWhiteSpace(workingDirectory))
        {
            throw new InvalidOperationException("更新先の作業ディレクトリを解決できません。");
        }

        // Wait-Process holds the new start until this process exits, so the caller must exit after
        // calling this. Both paths sit inside single-quoted PowerShell literals.
        var script = $"Wait-Process -Id {Environment.ProcessId}; " +
                     $"Start-Process -FilePath '{EscapePowerShellLiteral(executablePath)}' " +
                     $"-WorkingDirectory '{EscapePowerShellLiteral(workingDirectory)}'";
        // ArgumentList passes the whole script as one argument, so spaces in paths need no extra
        // quoting at this level.
        Process.Start(new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList =
            {
                "-NoProfile",
                "-ExecutionPolicy",
                "Bypass",
                "-WindowStyle",
                "Hidden",
                "-Command",
                script
            }
        });
    }

    /// <summary>
    /// Checks run in order: override, then a releases parent (grandparent becomes root), then the
    /// "current" layout, then an app folder (parent becomes root). Otherwise the base folder itself
    /// is the root. Example: C:\KCR\app holding release.txt gives C:\KCR.
    /// </summary>
    public static string ResolveInstallRoot(string baseDirectory, string? installRootOverride = null)
    {
        if (!string.IsNullOrWhiteSpace(installRootOverride))
        {
            return NormalizeDirectory(installRootOverride);
        }

        var directory = new DirectoryInfo(NormalizeDirectory(baseDirectory));
        if (directory.Parent is not null
            && string.Equals(directory.Parent.Name, ReleasesDirectoryName, StringComparison.OrdinalIgnoreCase)
            && directory.Parent.Parent is not null)
        {
            return directory.Parent.Parent.FullName;
        }

        if (IsVelopackDistributionDirectory(directory) && directory.Parent is not null)
        {
            return directory.Parent.FullName;
        }

        if (IsStableAppDirectory(directory) && directory.Parent is not null)
        {
            return directory.Parent.FullName;
        }

        return directory.FullName;
    }

    /// <summary>
    /// Under a releases folder the id is the folder name as is. In an app folder it is the first
    /// non-blank, trimmed line of release.txt, and only if it passes IsSafeReleaseId. Any other
    /// case gives null.
    /// </summary>
    public static string? GetRunningReleaseId(string baseDirectory)
    {
        var directory = new DirectoryInfo(NormalizeDirectory(baseDirectory));
        if (directory.Parent is not null
            && string.Equals(directory.Parent.Name, ReleasesDirectoryName, StringComparison.OrdinalIgnoreCase))
        {
            return directory.Name;
        }

        if (IsStableAppDirectory(directory))
        {
            var releaseId = File.ReadLines(Path.Combine(directory.FullName, StableReleaseStampFileName))
                .FirstOrDefault(line => !string.IsNullOrWhiteSpace(line))?
                .Trim();
            if (!string.IsNullOrWhiteSpace(releaseId) && IsSafeReleaseId(releaseId))
            {
                return releaseId;
            }
        }

        return null;
    }

    /// <summary>
    /// Both the folder name "app" and a release.txt inside it are required; the name alone is not
    /// enough.
    /// </summary>
    private static bool IsStableAppDirectory(DirectoryInfo directory)
        => string.Equals(directory.Name, StableAppDirectoryName, StringComparison.OrdinalIgnoreCase)
           && File.Exists(Path.Combine(directory.FullName, StableReleaseStampFileName));

    private static bool HasDogfoodReleaseLayout(DirectoryInfo directory)
        => File.Exists(Path.Combine(directory.FullName, CurrentReleaseFileName))
           && Directory.Exists(Path.Combine(directory.FullName, ReleasesDirectoryName));

    private static bool IsVelopackDistributionDirectory(DirectoryInfo directory)
        => string.Equals(directory.Name, "current", StringComparison.OrdinalIgnoreCase)
           && File.Exists(Path.Combine(directory.FullName, "sq.version"))
           && directory.Parent is not null
           && File.Exists(Path.Combine(directory.Parent.FullName, "Update.exe"));

    /// <summary>
    /// Gives null when current.txt is missing or contains only blank lines.
    /// </summary>
    private static string? ReadCurrentReleaseId(string installRoot)
    {
        var currentPath = Path.Combine(installRoot, CurrentReleaseFileName);
        return File.Exists(currentPath)
            ? File.ReadLines(currentPath).FirstOrDefault(line => !string.IsNullOrWhiteSpace(line))?.Trim()
            : null;
    }

    /// <summary>
    /// Rejects ids containing invalid file-name characters or either directory separator, since the
    /// id is combined into a path as a folder name.
    /// </summary>
    private static bool IsSafeReleaseId(string releaseId)
        => releaseId.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
           && !releaseId.Contains(Path.DirectorySeparatorChar, StringComparison.Ordinal)
           && !releaseId.Contains(Path.AltDirectorySeparatorChar, StringComparison.Ordinal);

    /// <summary>
    /// Trailing separators are trimmed so DirectoryInfo.Name and the string comparisons see
    /// C:\KCR\app rather than C:\KCR\app\ with an empty last segment.
    /// </summary>
    private static string NormalizeDirectory(string directory)
        => Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>
    /// Doubling is the only escape inside a single-quoted PowerShell string, e.g. C:\A'B becomes
    /// C:\A''B.
    /// </summary>
    private static string EscapePowerShellLiteral(string value)
        => value.Replace("'", "''", StringComparison.Ordinal);
}
