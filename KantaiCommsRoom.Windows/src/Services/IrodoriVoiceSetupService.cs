/*
 * Reads a JSON manifest, then downloads each listed file in manifest order through
 * VerifiedFileDownloader into a folder named after the manifest's version, unpacking any .zip into
 * its own folder. Only after every file has succeeded does it write the version into current.txt
 * under the pack root. Progress counts bytes across all files and stays at or below 99 percent
 * until the final report.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using KantaiCommsRoom.Windows.Common;

namespace KantaiCommsRoom.Windows.Services;

/// <summary>
/// Downloads the Irodori-TTS voice pack (the voice server and its ONNX models) into
/// models/irodori-tts/&lt;version&gt; and marks that version current. The manifest names each file with
/// its size and SHA-256; a zip is unpacked where it lies. An interrupted run resumes next time.
/// </summary>
public sealed class IrodoriVoiceSetupService
{
    public const string DefaultManifestUrl = "https://app.example/setup/irodori-voice.json";
    public const string PackDirectoryName = "irodori-tts";
    public const string CurrentVersionFileName = "current.txt";

    private readonly Uri manifestUri;
    private readonly HttpClient httpClient;

    public IrodoriVoiceSetupService(Uri? manifestUri, HttpClient? httpClient)
    {
        // With no URI given, the default goes through LlamaSetupService, so the
        // KCR_SETUP_MANIFEST_BASE_URL override applies to this manifest too.
        this.manifestUri = manifestUri ?? LlamaSetupService.ResolveDefaultManifestUri(DefaultManifestUrl);
        // With no client timeout, a long download ends only through the cancellation token.
        this.httpClient = httpClient ?? new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
    }

    public static string PackRootDirectory => Path.Combine(AppRuntimePaths.ModelsDirectory, PackDirectoryName);

    public async Task<IrodoriVoiceSetupResult> SetupAsync(
        IProgress<IrodoriVoiceSetupProgress>? progress,
        CancellationToken cancellationToken)
    {
        progress?.Report(new IrodoriVoiceSetupProgress("ボイスデータの情報を取得しています...", 0));
        var manifest = await httpClient.GetFromJsonAsync<IrodoriVoiceManifest>(manifestUri, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("ボイスデータの情報が空です。");
        var installDirectory = Path.Combine(PackRootDirectory, manifest.Version);
        var downloader = new VerifiedFileDownloader(httpClient);
        // The sum of the manifest's declared sizes, used as the progress denominator and returned
        // as InstalledBytes.
        var totalBytes = manifest.Files.Sum(file => file.Size);
        long completedBytes = 0;
        foreach (var file in manifest.Files)
        {
            var destination = Path.Combine(installDirectory, file.Path);
            var label = Path.GetFileName(destination);
            // Captured per file, because Progress may run its callback after completedBytes has
            // moved on. Example: with files of 100 and 300 bytes and 150 bytes of the second done,
            // the report is (100+150)/400 = 62.5%.
            var offset = completedBytes;
            var fileProgress = new Progress<VerifiedDownloadProgress>(item => progress?.Report(new IrodoriVoiceSetupProgress(
                $"{label} をダウンロード中 ({BinarySizeFormat.Format(offset + item.DownloadedBytes)} / {BinarySizeFormat.Format(totalBytes)})",
                Math.Min(99, 100.0 * (offset + item.DownloadedBytes) / totalBytes))));
            // A relative Url is resolved against the manifest's own URI.
            await downloader.DownloadAsync(
                new Uri(manifestUri, file.Url), destination, file.Size, file.Sha256, fileProgress, cancellationToken).ConfigureAwait(false);
            if (destination.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                progress?.Report(new IrodoriVoiceSetupProgress($"{label} を展開しています...", Math.Min(99, 100.0 * (offset + file.Size) / totalBytes)));
                // Overwriting lets a rerun after an interrupted setup extract over a partial
                // earlier result. The zip itself is left in place.
                await Task.Run(() => ZipFile.ExtractToDirectory(destination, Path.GetDirectoryName(destination)!, overwriteFiles: true), cancellationToken)
                    .ConfigureAwait(false);
            }

            completedBytes += file.Size;
        }

        // Written last, so a version whose files did not all finish never becomes current.
        await File.WriteAllTextAsync(Path.Combine(PackRootDirectory, CurrentVersionFileName), manifest.Version, cancellationToken)
            .ConfigureAwait(false);
        progress?.Report(new IrodoriVoiceSetupProgress("セットアップが完了しました。", 100));
        return new IrodoriVoiceSetupResult(manifest.Version, totalBytes);
    }

    private sealed record IrodoriVoiceManifest(string Version, IReadOnlyList<IrodoriVoiceFile> Files);

    private sealed record IrodoriVoiceFile(string Path, string Url, long Size, string Sha256);
}
