/*
 * Reads a JSON update manifest, picks the feed entry for the running runtime identifier, and uses
 * a Velopack-backed client to find and download an update that is applied on restart.
 * CheckAndPrepareAsync checks the manifest URL against AppUpdateSourcePolicy, loads and validates
 * the manifest, resolves the feed URI against the manifest URI, and asks the client factory for a
 * client on that feed. A pending or freshly downloaded update is kept in two instance fields.
 * ApplyPreparedUpdateAndRestart throws unless an earlier prepare call filled them. The nested
 * Velopack classes adapt UpdateManager, UpdateInfo and VelopackAsset to the distribution
 * interfaces.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Velopack;
using Velopack.Locators;

namespace KantaiCommsRoom.Windows.Services;

/// <summary>
/// Both the manifest URL and the resolved feed URL must pass this check, so a manifest cannot point
/// its feed at a scheme the caller itself could not use.
/// </summary>
internal static class AppUpdateSourcePolicy
{
    internal const string AllowFileUpdateSourceEnvironmentVariable = "KCR_ALLOW_FILE_UPDATE_SOURCE";

    internal static bool IsAllowedUpdateUri(Uri uri)
    {
        return uri.Scheme == Uri.UriSchemeHttps
            || (uri.Scheme == Uri.UriSchemeFile && IsFileUpdateSourceAllowed());
    }

    /// <summary>
    /// The variable is read on every call and must equal exactly "1"; values such as "true" or " 1"
    /// leave file sources disabled.
    /// </summary>
    private static bool IsFileUpdateSourceAllowed()
    {
        return string.Equals(
            Environment.GetEnvironmentVariable(AllowFileUpdateSourceEnvironmentVariable),
            "1",
            StringComparison.Ordinal);
    }
}

public sealed class AppUpdateService
{
    public const string DefaultManifestUrl =
        "https://updates.example/app/update-manifest.json";
    private const string VelopackKind = "velopack";
    /// <summary>
    /// With an infinite timeout, a manifest request ends only when it completes, fails or the
    /// caller's token is cancelled.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = CreateDefaultHttpClient();
    private readonly HttpClient httpClient;
    private readonly IDistributionUpdateClientFactory updateClientFactory;
    private readonly Func<string> runtimeIdentifierProvider;
    /// <summary>
    /// These two fields are set together by StorePreparedUpdate and cleared at the start of every
    /// check, so HasPreparedDistributionUpdate reflects only the latest call.
    /// </summary>
    private IDistributionUpdateClient? preparedClient;
    private IDistributionUpdateHandle? preparedUpdate;

    public AppUpdateService()
        : this(SharedHttpClient)
    {
    }

    public AppUpdateService(HttpClient httpClient)
        : this(
            httpClient,
            new VelopackDistributionUpdateClientFactory(),
            GetCurrentRuntimeIdentifier)
    {
    }

    /// <summary>
    /// A null runtimeIdentifierProvider falls back to GetCurrentRuntimeIdentifier, so the provider
    /// field is never null.
    /// </summary>
    internal AppUpdateService(
        HttpClient httpClient,
        IDistributionUpdateClientFactory updateClientFactory,
        Func<string>? runtimeIdentifierProvider = null)
    {
        this.httpClient = httpClient;
        this.updateClientFactory = updateClientFactory;
        this.runtimeIdentifierProvider =
            runtimeIdentifierProvider ?? GetCurrentRuntimeIdentifier;
    }

    public bool HasPreparedDistributionUpdate =>
        preparedClient is not null && preparedUpdate is not null;

    public Task<AppUpdatePrepareResult> CheckAndPrepareAsync(
        string manifestUrl,
        IProgress<AppUpdateProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Takes the install root override from the KCR_INSTALL_ROOT environment variable and the
        // base directory from the running app.
        return CheckAndPrepareAsync(
            manifestUrl,
            AppContext.BaseDirectory,
            Environment.GetEnvironmentVariable("KCR_INSTALL_ROOT"),
            progress,
            cancellationToken);
    }

    public async Task<AppUpdatePrepareResult> CheckAndPrepareAsync(
        string manifestUrl,
        string baseDirectory,
        string? installRootOverride,
        IProgress<AppUpdateProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Clearing first means a rejected URL, a "no update" result or a thrown exception leaves
        // nothing to apply, even if an earlier call had prepared an update.
        preparedClient = null;
        preparedUpdate = null;

        if (string.IsNullOrWhiteSpace(manifestUrl))
        {
            return new AppUpdatePrepareResult(
                false,
                false,
                null,
                "アプリ更新 URL が設定されていません。",
                AppUpdateRestartMode.None);
        }

        // The trimmed value must be an absolute URI, so relative paths and http URLs return a
        // failure result rather than throwing.
        if (!TryCreateAllowedUri(manifestUrl.Trim(), out var manifestUri))
        {
            return new AppUpdatePrepareResult(
                false,
                false,
                null,
                "アプリ更新 URL が不正です。",
                AppUpdateRestartMode.None);
        }

        var runtimeIdentifier = runtimeIdentifierProvider();
        progress?.Report(new AppUpdateProgress("更新マニフェストを確認中", 0, 1));
        // Manifest, platform and feed problems throw InvalidDataException, and network errors
        // propagate, instead of becoming a failed AppUpdatePrepareResult.
        var manifest = await LoadManifestAsync(manifestUri, cancellationToken);
        var selection = SelectPlatform(manifest, runtimeIdentifier);
        var sourceUri = ResolveSourceUri(manifestUri, selection.Platform.SourceUrl);
        var updateClient = updateClientFactory.Create(sourceUri, selection.Channel);
        // A build that is not installed stops here, before any feed request is made.
        if (!updateClient.IsInstalled)
        {
            return new AppUpdatePrepareResult(
                false,
                false,
                null,
                $"配布版としてインストールされていないため、アプリ更新は利用できません ({runtimeIdentifier})。",
                AppUpdateRestartMode.None);
        }

        // An update that was already downloaded and is waiting for a restart is reused without
        // querying the feed again.
        var pending = updateClient.UpdatePendingRestart;
        if (pending is not null)
        {
            StorePreparedUpdate(updateClient, pending);
            return new AppUpdatePrepareResult(
                true,
                true,
                pending.VersionText,
                FormatPreparedMessage(pending),
                AppUpdateRestartMode.DistributionPackage);
        }

        progress?.Report(new AppUpdateProgress("更新 feed を確認中", 0, 1));
        var update = await updateClient.CheckForUpdatesAsync(cancellationToken);
        if (update is null)
        {
            return new AppUpdatePrepareResult(
                false,
                false,
                null,
                "利用できる更新はありません。",
                AppUpdateRestartMode.None);
        }

        // Download progress is reported as percent out of 100, starting from a 0 report before the
        // client sends its own values.
        progress?.Report(new AppUpdateProgress("更新パッケージをダウンロード中", 0, 100));
        await updateClient.DownloadUpdatesAsync(
            update,
            percent => progress?.Report(new AppUpdateProgress("更新パッケージをダウンロード中", percent, 100)),
            cancellationToken);

        StorePreparedUpdate(updateClient, update);
        return new AppUpdatePrepareResult(
            true,
            true,
            update.VersionText,
            FormatPreparedMessage(update),
            AppUpdateRestartMode.DistributionPackage);
    }

    /// <summary>
    /// Hands the stored handle back to the same client that produced it, because the Velopack
    /// client only accepts its own handle types.
    /// </summary>
    public void ApplyPreparedUpdateAndRestart()
    {
        if (preparedClient is null || preparedUpdate is null)
        {
            throw new InvalidOperationException("適用待ちのアプリ更新がありません。");
        }

        preparedClient.ApplyUpdatesAndRestart(preparedUpdate);
    }

    private sealed class VelopackDistributionUpdateClientFactory : IDistributionUpdateClientFactory
    {
        /// <summary>
        /// A blank channel yields null options, which leaves Velopack's own channel choice in
        /// place; otherwise the trimmed channel is forced.
        /// </summary>
        public IDistributionUpdateClient Create(Uri sourceUri, string? explicitChannel)
        {
            var options = string.IsNullOrWhiteSpace(explicitChannel)
                ? null
                : new UpdateOptions { ExplicitChannel = explicitChannel.Trim() };
            return new VelopackDistributionUpdateClient(
                new UpdateManager(
                    sourceUri.IsFile ? sourceUri.LocalPath : sourceUri.ToString(),
                    options));
        }
    }

    private sealed class VelopackDistributionUpdateClient : IDistributionUpdateClient
    {
        private readonly UpdateManager manager;

        public VelopackDistributionUpdateClient(UpdateManager manager)
        {
            this.manager = manager;
        }

        public bool IsInstalled => manager.IsInstalled;

        public IDistributionUpdateHandle? UpdatePendingRestart
        {
            get
            {
                var asset = manager.UpdatePendingRestart;
                return asset is null ? null : new VelopackAssetUpdateHandle(asset);
            }
        }

        /// <summary>
        /// The token is not passed to UpdateManager here; cancellation is only observed after the
        /// check returns, which discards its result.
        /// </summary>
        public async Task<IDistributionUpdateHandle?> CheckForUpdatesAsync(
            CancellationToken cancellationToken)
        {
            var updateInfo = await manager.CheckForUpdatesAsync();
            cancellationToken.ThrowIfCancellationRequested();
            return updateInfo is null ? null : new VelopackInfoUpdateHandle(updateInfo);
        }

        public async Task DownloadUpdatesAsync(
            IDistributionUpdateHandle update,
            Action<int> progress,
            CancellationToken cancellationToken)
        {
            // Only handles from CheckForUpdatesAsync carry UpdateInfo, and pending-restart handles
            // are already downloaded, so any other handle is rejected.
            if (update is not VelopackInfoUpdateHandle handle)
            {
                throw new InvalidOperationException("確認済みの Velopack 更新情報がありません。");
            }

            await manager.DownloadUpdatesAsync(handle.UpdateInfo, progress, cancellationToken);
        }

        public void ApplyUpdatesAndRestart(IDistributionUpdateHandle update)
        {
            // Both handle kinds reduce to the release asset to apply, and any other handle type
            // yields null.
            var asset = update switch
            {
                VelopackInfoUpdateHandle handle => handle.UpdateInfo.TargetFullRelease,
                VelopackAssetUpdateHandle handle => handle.Asset,
                _ => null,
            };
            manager.ApplyUpdatesAndRestart(asset);
        }
    }

    private sealed class VelopackInfoUpdateHandle : IDistributionUpdateHandle
    {
        public VelopackInfoUpdateHandle(UpdateInfo updateInfo)
        {
            UpdateInfo = updateInfo;
        }

        public UpdateInfo UpdateInfo { get; }
        public string VersionText => UpdateInfo.TargetFullRelease.Version.ToString();
    }

    private sealed class VelopackAssetUpdateHandle : IDistributionUpdateHandle
    {
        public VelopackAssetUpdateHandle(VelopackAsset asset)
        {
            Asset = asset;
        }

        public VelopackAsset Asset { get; }
        public string VersionText => Asset.Version.ToString();
    }

    /// <summary>
    /// Falls back when the runtime reports an empty or "unknown" identifier; for example, a 64-bit
    /// process on Windows then gets "win-x64" and an Arm64 macOS process gets "osx-arm64".
    /// </summary>
    internal static string GetCurrentRuntimeIdentifier()
    {
        var runtimeIdentifier = RuntimeInformation.RuntimeIdentifier;
        if (!string.IsNullOrWhiteSpace(runtimeIdentifier) &&
            !string.Equals(runtimeIdentifier, "unknown", StringComparison.OrdinalIgnoreCase))
        {
            return runtimeIdentifier;
        }

        if (OperatingSystem.IsWindows())
        {
            return Environment.Is64BitProcess ? "win-x64" : "win-x86";
        }
        if (OperatingSystem.IsLinux())
        {
            return Environment.Is64BitProcess ? "linux-x64" : "linux-x86";
        }
        if (OperatingSystem.IsMacOS())
        {
            return RuntimeInformation.ProcessArchitecture == Architecture.Arm64
                ? "osx-arm64"
                : "osx-x64";
        }

        // On any other OS, the original, possibly empty or "unknown", value is returned and will
        // simply find no manifest entry.
        return runtimeIdentifier;
    }

    /// <summary>
    /// Platform keys match case-insensitively, so "win-x64" selects a key written "Win-X64". If
    /// several keys differ only by case, the first in enumeration order wins. The platform's
    /// channel overrides the manifest default only when it is non-blank.
    /// </summary>
    internal static AppUpdatePlatformSelection SelectPlatform(
        AppUpdateManifest manifest,
        string runtimeIdentifier)
    {
        ValidateManifest(manifest);
        var selectedRid = manifest.Platforms.Keys.FirstOrDefault(
            rid => string.Equals(rid, runtimeIdentifier, StringComparison.OrdinalIgnoreCase));
        if (selectedRid is null)
        {
            throw new InvalidDataException(
                $"この OS/RID に対応する更新 feed がありません: {runtimeIdentifier}");
        }

        var platform = manifest.Platforms[selectedRid];
        ValidatePlatform(platform, selectedRid);
        var channel = string.IsNullOrWhiteSpace(platform.Channel)
            ? manifest.DefaultChannel
            : platform.Channel;
        return new AppUpdatePlatformSelection(selectedRid, platform, channel);
    }

    internal static Uri ResolveSourceUri(Uri manifestUri, string sourceUrl)
    {
        if (string.IsNullOrWhiteSpace(sourceUrl))
        {
            throw new InvalidDataException("更新 feed URL が空です。");
        }

        var uri = Uri.TryCreate(sourceUrl.Trim(), UriKind.Absolute, out var absoluteUri)
            ? absoluteUri
            : new Uri(manifestUri, sourceUrl.Trim());
        if (!AppUpdateSourcePolicy.IsAllowedUpdateUri(uri))
        {
            throw new InvalidDataException("更新 feed URL が不正です。");
        }

        return uri;
    }

    private async Task<AppUpdateManifest> LoadManifestAsync(
        Uri manifestUri,
        CancellationToken cancellationToken)
    {
        // File manifests are read straight from disk and HTTPS ones through the injected client;
        // either stream is disposed when the method ends.
        await using var stream = manifestUri.IsFile
            ? File.OpenRead(manifestUri.LocalPath)
            : await httpClient.GetStreamAsync(manifestUri, cancellationToken);
        // Deserialization uses the source-generated JSON context, and a manifest whose JSON is the
        // literal null is turned into an exception rather than a null result.
        return await JsonSerializer.DeserializeAsync(
                   stream,
                   AppUpdateManifestJsonContext.Default.AppUpdateManifest,
                   cancellationToken)
               ?? throw new InvalidDataException("アプリ更新 manifest を読み取れません。");
    }

    private void StorePreparedUpdate(
        IDistributionUpdateClient client,
        IDistributionUpdateHandle update)
    {
        preparedClient = client;
        preparedUpdate = update;
    }

    /// <summary>
    /// Falls back to a message without a version when the handle reports blank version text.
    /// </summary>
    private static string FormatPreparedMessage(IDistributionUpdateHandle update)
    {
        return string.IsNullOrWhiteSpace(update.VersionText)
            ? "更新をダウンロードしました。再起動で反映できます。"
            : $"更新 {update.VersionText} をダウンロードしました。再起動で反映できます。";
    }

    /// <summary>
    /// Only schema version 1 is accepted, and a manifest with no platforms is rejected before any
    /// key lookup.
    /// </summary>
    private static void ValidateManifest(AppUpdateManifest manifest)
    {
        if (manifest.SchemaVersion != 1)
        {
            throw new InvalidDataException(
                $"未対応のアプリ更新 manifest schema です: {manifest.SchemaVersion}");
        }
        if (manifest.Platforms.Count == 0)
        {
            throw new InvalidDataException("更新 manifest に platforms がありません。");
        }
    }

    /// <summary>
    /// The kind is compared case-insensitively to "velopack", and a blank feed URL is caught here
    /// with the identifier included in the message.
    /// </summary>
    private static void ValidatePlatform(
        AppUpdatePlatformManifest platform,
        string runtimeIdentifier)
    {
        if (!string.Equals(platform.Kind, VelopackKind, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                $"{runtimeIdentifier} の更新方式は未対応です: {platform.Kind}");
        }
        if (string.IsNullOrWhiteSpace(platform.SourceUrl))
        {
            throw new InvalidDataException($"{runtimeIdentifier} の更新 feed URL が空です。");
        }
    }

    private static bool TryCreateAllowedUri(string value, out Uri uri)
    {
        if (Uri.TryCreate(value, UriKind.Absolute, out uri)
            && AppUpdateSourcePolicy.IsAllowedUpdateUri(uri))
        {
            return true;
        }

        // The out value is reset on failure, so callers must check the return value before using
        // uri.
        uri = default!;
        return false;
    }

    private static HttpClient CreateDefaultHttpClient()
    {
        // The user agent is set once on the shared client and is sent with every manifest request
        // made through it.
        var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("KantaiCommsRoom-Updater");
        return client;
    }
}
