using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using KantaiCommsRoom.Windows.Common;

namespace KantaiCommsRoom.Windows.Services;

/// <summary>
/// Downloads the GGUF model (and a draft model when the manifest lists one) into the models folder
/// and the llama.cpp Vulkan build into the runtime folder. The setup manifest names each file with
/// its size and SHA-256; a file URL may be relative to the manifest. Downloads resume from an
/// interrupted run and a file that fails its check is never installed.
/// </summary>
public sealed class LlamaSetupService
{
    public const string DefaultManifestUrl = "https://app.example/setup/llama-setup.json";

    private readonly Uri manifestUri;
    /// <summary>
    /// No timeout for the same reason as the voice pack: large downloads are limited only by
    /// cancellation.
    /// </summary>
    private readonly HttpClient httpClient = new() { Timeout = Timeout.InfiniteTimeSpan };

    public LlamaSetupService(Uri? manifestUri)
    {
        this.manifestUri = manifestUri ?? ResolveDefaultManifestUri(DefaultManifestUrl);
    }

    public async Task<LlamaSetupResult> SetupAsync(
        IProgress<LlamaSetupProgress>? progress,
        CancellationToken cancellationToken)
    {
        progress?.Report(new LlamaSetupProgress("セットアップ情報を取得しています...", 0));
        var manifest = await httpClient.GetFromJsonAsync<LlamaSetupManifest>(manifestUri, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("セットアップ情報が空です。");
        // SingleOrDefault throws when a role is listed twice, so duplicate roles fail the setup.
        // Roles match case-sensitively.
        var model = manifest.Files.SingleOrDefault(file => file.Role == "model")
            ?? throw new InvalidDataException("セットアップ情報にモデルがありません。");
        var draft = manifest.Files.SingleOrDefault(file => file.Role == "draft");
        var runtime = manifest.Files.SingleOrDefault(file => file.Role == "runtime")
            ?? throw new InvalidDataException("セットアップ情報に llama.cpp がありません。");

        var downloader = new VerifiedFileDownloader(httpClient);
        var totalBytes = manifest.Files.Sum(file => file.Size);
        long completedBytes = 0;
        async Task<string> DownloadAsync(LlamaSetupFile file, string directory)
        {
            var destination = Path.Combine(directory, file.Path);
            var label = Path.GetFileName(destination);
            // Copied before the await because completedBytes only advances after this file
            // finishes.
            var offset = completedBytes;
            var fileProgress = new Progress<VerifiedDownloadProgress>(item => progress?.Report(new LlamaSetupProgress(
                $"{label} をダウンロード中 ({BinarySizeFormat.Format(item.DownloadedBytes)} / {BinarySizeFormat.Format(file.Size)})",
                Math.Min(99, 100.0 * (offset + item.DownloadedBytes) / totalBytes))));
            await downloader.DownloadAsync(
                new Uri(manifestUri, file.Url), destination, file.Size, file.Sha256, fileProgress, cancellationToken).ConfigureAwait(false);
            completedBytes += file.Size;
            return destination;
        }

        // Run one after another because every download adds to the shared completedBytes.
        var modelPath = await DownloadAsync(model, AppRuntimePaths.ModelsDirectory).ConfigureAwait(false);
        var draftPath = draft is null ? null : await DownloadAsync(draft, AppRuntimePaths.ModelsDirectory).ConfigureAwait(false);
        var runtimeArchive = await DownloadAsync(runtime, Path.Combine(AppRuntimePaths.LlamaRuntimeDirectory, "downloads")).ConfigureAwait(false);

        // Stays at 99 during extraction; 100 is reported only after the draft record exists.
        progress?.Report(new LlamaSetupProgress("llama.cpp を展開しています...", 99));
        await Task.Run(() => ZipFile.ExtractToDirectory(runtimeArchive, AppRuntimePaths.LlamaRuntimeDirectory, overwriteFiles: true), cancellationToken)
            .ConfigureAwait(false);
        // Written even without a draft (empty text), so a record left by an earlier install of the
        // same model path no longer names a stale draft.
        await File.WriteAllTextAsync(DraftRecordPath(modelPath), draftPath ?? string.Empty, cancellationToken).ConfigureAwait(false);
        progress?.Report(new LlamaSetupProgress("セットアップが完了しました。", 100));
        return new LlamaSetupResult(modelPath, draftPath, manifest.Version);
    }

    /// <summary>
    /// The file beside an installed model that holds the path of the draft model installed with it
    /// (empty when there is none).
    /// </summary>
    internal static string DraftRecordPath(string modelPath) => modelPath + ".draft";

    /// <summary>
    /// KCR_SETUP_MANIFEST_BASE_URL, when set, replaces the folder the default manifest is read from.
    /// </summary>
    internal static Uri ResolveDefaultManifestUri(string defaultManifestUrl)
    {
        var baseUrl = Environment.GetEnvironmentVariable("KCR_SETUP_MANIFEST_BASE_URL");
        var defaultUri = new Uri(defaultManifestUrl);
        return string.IsNullOrWhiteSpace(baseUrl)
            ? defaultUri
            : new Uri(new Uri(baseUrl.Trim().TrimEnd('/') + "/"), defaultUri.Segments[^1]);
    }

    private sealed record LlamaSetupManifest(string Version, IReadOnlyList<LlamaSetupFile> Files);

    /// <summary>
    /// Role is "model", "draft" or "runtime" (the llama.cpp zip).
    /// </summary>
    private sealed record LlamaSetupFile(string Role, string Path, string Url, long Size, string Sha256);
}
