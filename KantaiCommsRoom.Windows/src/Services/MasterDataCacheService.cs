using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using KantaiCommsRoom.Core.Akashi;
using KantaiCommsRoom.Core.Battle.Presentation;
using KantaiCommsRoom.Core.Expeditions;
using KantaiCommsRoom.Core.MasterData;
using KantaiCommsRoom.Core.QuestTracking;
using Serilog;

namespace KantaiCommsRoom.Windows.Services;

/// <summary>
/// Keeps the master-data set (quest, expedition, Akashi and common masters) in a local cache and
/// loads the documents from it. The server lists the set in master-set.json: every file with its
/// version, SHA-256 and size, and the sally-area names. A file the cache lacks is fetched on its
/// first load, at most once per AutomaticCheckInterval; the whole set is fetched again only by a
/// manual refresh, which may run once per ManualRefreshCooldown.
/// </summary>
public sealed class MasterDataCacheService
{
    /// <summary>
    /// These names are also the relative URLs under baseUri and the names in the set list. Matching
    /// is ordinal, so their case must agree with the server's list.
    /// </summary>
    public const string QuestMasterFileName = "quest_master.dat";
    public const string ExpeditionMasterFileName = "expedition_master.dat";
    public const string AkashiMasterFileName = "akashi_master.dat";
    public const string KcrCommonFileName = "kcr_common.dat";
    public const string SetListFileName = "master-set.json";
    /// <summary>
    /// Holds the manual-refresh time and the per-file automatic-check times. It stays local and is
    /// never fetched.
    /// </summary>
    private const string StateFileName = "cache-state.json";

    public static readonly TimeSpan ManualRefreshCooldown = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan AutomaticCheckInterval = TimeSpan.FromHours(6);
    private static readonly Uri DefaultBaseUri = new("https://masterdata.example/kcr/");
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly string cacheDirectory;
    private readonly Uri baseUri;
    private readonly HttpClient httpClient = new();
    private readonly Func<DateTimeOffset> nowProvider;
    /// <summary>
    /// One permit, so set-list, state and file writes from a refresh never interleave with those of
    /// an automatic download.
    /// </summary>
    private readonly SemaphoreSlim cacheGate = new(1, 1);
    private readonly ConcurrentDictionary<string, LoadedMasterDataFileInfo> loadedFiles = new(StringComparer.Ordinal);
    /// <summary>
    /// Files downloaded since they were last loaded, so their next load reports the server as source.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> freshDownloads = new(StringComparer.Ordinal);
    /// <summary>
    /// Replaced whole through Volatile.Write and never mutated, so a reader on another thread sees
    /// either the old dictionary or the new one.
    /// </summary>
    private IReadOnlyDictionary<int, string> sallyAreaNames = new Dictionary<int, string>();
    /// <summary>
    /// Starts as the cache label and switches to the server label once a download has been written.
    /// Nothing sets it back.
    /// </summary>
    private string source = "キャッシュ";

    public MasterDataCacheService()
        : this(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KantaiCommsRoom", "master"),
            DefaultBaseUri)
    {
    }

    /// <summary>
    /// Tests point the cache at a temporary folder and the server at a stand-in.
    /// </summary>
    internal MasterDataCacheService(string cacheDirectory, Uri baseUri, Func<DateTimeOffset>? nowProvider = null)
    {
        this.cacheDirectory = cacheDirectory;
        this.baseUri = baseUri;
        this.nowProvider = nowProvider ?? (() => DateTimeOffset.Now);
    }

    /// <summary>
    /// The sally-area names of the cached set list; empty until a set list has been read.
    /// </summary>
    public IReadOnlyDictionary<int, string> SallyAreaNames => Volatile.Read(ref sallyAreaNames);

    public Task<QuestMasterDocument?> LoadQuestMasterAsync(CancellationToken cancellationToken) =>
        LoadDocumentAsync<QuestMasterDocument>(QuestMasterFileName, cancellationToken);

    public Task<ExpeditionMasterDocument?> LoadExpeditionMasterAsync(CancellationToken cancellationToken = default) =>
        LoadDocumentAsync<ExpeditionMasterDocument>(ExpeditionMasterFileName, cancellationToken);

    public Task<AkashiMasterDocument?> LoadAkashiMasterAsync(CancellationToken cancellationToken = default) =>
        LoadDocumentAsync<AkashiMasterDocument>(AkashiMasterFileName, cancellationToken);

    public Task<KcrCommonDocument?> LoadKcrCommonMasterAsync(CancellationToken cancellationToken = default) =>
        LoadDocumentAsync<KcrCommonDocument>(KcrCommonFileName, cancellationToken);

    /// <summary>
    /// The file as it was last loaded: its version from the set list, the SHA-256 and size of the
    /// bytes read, and whether they came from the cache or were just downloaded.
    /// </summary>
    public LoadedMasterDataFileInfo? GetLoadedFileInfo(string name) =>
        loadedFiles.TryGetValue(name, out var info) ? info : null;

    public MasterDataCacheInfo GetInfo()
    {
        var set = ReadSetSnapshot();
        var state = ReadState();
        // With no manual refresh recorded the sum is null and a refresh is allowed. Example: last
        // refresh at 12:00 gives 12:10.
        var nextManualRefresh = state.LastManualRefreshAt + ManualRefreshCooldown;
        return new MasterDataCacheInfo(
            set?.Version ?? "未取得",
            set is null ? "未取得" : set.IsComplete ? Volatile.Read(ref source) : Volatile.Read(ref source) + " (一部)",
            cacheDirectory,
            state.LastAutomaticCheckAt,
            state.LastManualRefreshAt,
            nextManualRefresh,
            nextManualRefresh is null || nowProvider() >= nextManualRefresh,
            set?.GeneratedAt ?? string.Empty);
    }

    /// <summary>
    /// Fetches the set list and every file whose cached copy does not match it, then loads the
    /// whole set. Inside the cooldown nothing is fetched and the cached quest master is returned
    /// with RateLimited set. Cancellation and server errors throw; the cache then keeps the files
    /// that were complete.
    /// </summary>
    public async Task<MasterDataRefreshResult> RefreshAsync(
        IProgress<MasterDataRefreshProgress> progress,
        CancellationToken cancellationToken)
    {
        // GetInfo also reads the cached set list, which republishes SallyAreaNames.
        var info = GetInfo();
        if (!info.CanManualRefresh)
        {
            // allowDownload: false keeps a rate-limited refresh from reaching the server through
            // the automatic path as well.
            var cached = await LoadDocumentAsync<QuestMasterDocument>(QuestMasterFileName, cancellationToken, allowDownload: false).ConfigureAwait(false)
                ?? throw new InvalidDataException("任務マスタがキャッシュにありません");
            return new MasterDataRefreshResult(
                cached,
                info,
                RemoteChecked: false,
                RateLimited: true,
                Message: $"マスターデータの更新は {info.NextManualRefreshAvailableAt:HH:mm} 以降に行えます");
        }

        progress.Report(new MasterDataRefreshProgress("マスターデータの一覧を取得しています", 0, 1));
        // Fetched before the state is written, so an unreachable server throws here and does not
        // start the cooldown.
        var setList = await FetchSetListAsync(cancellationToken).ConfigureAwait(false);
        // One extra step for loading the set after the files. Example: 4 files give a total of 5.
        var total = setList.Files.Count + 1;
        var downloaded = 0;
        // Taken only after the set list has arrived; the per-file downloads then run while holding
        // it.
        await cacheGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The attempt counts against the cooldown once the server has answered.
            WriteState(ReadState() with { LastManualRefreshAt = nowProvider() });
            for (var index = 0; index < setList.Files.Count; index++)
            {
                var file = setList.Files[index];
                progress.Report(new MasterDataRefreshProgress($"{file.Name} を確認しています", index, total));
                // A file that fails its check throws out of the loop. Files already replaced stay
                // replaced, and the old set list stays on disk because it is written only after
                // every file.
                if (await DownloadIfChangedAsync(file, cancellationToken).ConfigureAwait(false))
                {
                    downloaded++;
                }
            }

            WriteSetList(setList);
        }
        finally
        {
            cacheGate.Release();
        }

        if (downloaded > 0)
        {
            Volatile.Write(ref source, "サーバー");
        }

        progress.Report(new MasterDataRefreshProgress("マスターデータを読み込んでいます", total - 1, total));
        // Loaded after the gate is released. Every listed file must now be on disk, or
        // LoadSetAsync throws.
        var documents = await LoadSetAsync(cancellationToken).ConfigureAwait(false);
        progress.Report(new MasterDataRefreshProgress("完了", total, total));
        return new MasterDataRefreshResult(
            documents.Quest,
            GetInfo(),
            RemoteChecked: true,
            RateLimited: false,
            Message: downloaded > 0
                ? $"マスターデータを更新しました ({setList.Version}, {downloaded} 件)"
                : $"マスターデータは最新です ({setList.Version})",
            ExpeditionDocument: documents.Expedition,
            AkashiDocument: documents.Akashi,
            KcrCommonDocument: documents.KcrCommon);
    }

    private async Task<MasterDataDocumentSet> LoadSetAsync(CancellationToken cancellationToken)
    {
        // No download here: the refresh has just fetched the set, so a missing file is an error
        // rather than another fetch.
        var quest = await LoadDocumentAsync<QuestMasterDocument>(QuestMasterFileName, cancellationToken, allowDownload: false).ConfigureAwait(false);
        var expedition = await LoadDocumentAsync<ExpeditionMasterDocument>(ExpeditionMasterFileName, cancellationToken, allowDownload: false).ConfigureAwait(false);
        var kcrCommon = await LoadDocumentAsync<KcrCommonDocument>(KcrCommonFileName, cancellationToken, allowDownload: false).ConfigureAwait(false);
        var akashi = await LoadDocumentAsync<AkashiMasterDocument>(AkashiMasterFileName, cancellationToken, allowDownload: false).ConfigureAwait(false);
        if (quest is null || expedition is null || kcrCommon is null || akashi is null)
        {
            throw new InvalidDataException("マスターデータの一覧に欠けているファイルがあります");
        }

        return new MasterDataDocumentSet(quest, expedition, kcrCommon, akashi);
    }

    /// <summary>
    /// Null when the file is neither cached nor obtainable. A cached file that is not valid JSON
    /// throws JsonException.
    /// </summary>
    private async Task<T?> LoadDocumentAsync<T>(string name, CancellationToken cancellationToken, bool allowDownload = true)
        where T : class
    {
        var path = Path.Combine(cacheDirectory, name);
        // Only a missing file triggers a fetch. A stale cached file is kept until a manual
        // refresh.
        if (allowDownload && !File.Exists(path))
        {
            await TryAutomaticDownloadAsync(name, cancellationToken).ConfigureAwait(false);
        }

        if (!File.Exists(path))
        {
            // Covers a file the server does not list as well as a fetch that failed or was
            // throttled.
            return null;
        }

        var bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        // The JSON literal null deserializes to null. That null is returned, but the load is still
        // recorded.
        var document = JsonSerializer.Deserialize<T>(bytes, JsonOptions);
        var entry = FindLocalFile(name);
        // TryRemove makes "download" apply only to the first load after a download.
        var fromServer = freshDownloads.TryRemove(name, out _);
        loadedFiles[name] = new LoadedMasterDataFileInfo(
            name,
            entry?.File.Version ?? string.Empty,
            Convert.ToHexStringLower(SHA256.HashData(bytes)),
            bytes.LongLength,
            fromServer ? "download" : "cache");
        return document;
    }

    /// <summary>
    /// Fetches one missing file, unless it was tried within AutomaticCheckInterval. Network and
    /// server failures are logged and leave the file missing.
    /// </summary>
    private async Task TryAutomaticDownloadAsync(string name, CancellationToken cancellationToken)
    {
        // Awaited before the try, so a cancelled wait never reaches the Release.
        await cacheGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var now = nowProvider();
            var state = ReadState();
            // A state file without the per-file map counts every file as never checked.
            var checkedAt = state.LastAutomaticCheckByFile ?? new Dictionary<string, DateTimeOffset>();
            // The throttle is per file. Example: a check at 09:00 blocks that file until 15:00,
            // while another missing file can still be tried.
            if (checkedAt.TryGetValue(name, out var lastCheck) && now - lastCheck < AutomaticCheckInterval)
            {
                return;
            }

            // Recorded before the fetch, so a failed attempt also waits out the interval.
            WriteState(state with
            {
                LastAutomaticCheckAt = now,
                LastAutomaticCheckByFile = new Dictionary<string, DateTimeOffset>(checkedAt) { [name] = now },
            });
            try
            {
                var setList = await FetchSetListAsync(cancellationToken).ConfigureAwait(false);
                var file = setList.Files.FirstOrDefault(candidate => string.Equals(candidate.Name, name, StringComparison.Ordinal));
                if (file is null)
                {
                    // A name the server does not list stays missing, and the cached set list is
                    // not rewritten.
                    return;
                }

                await DownloadIfChangedAsync(file, cancellationToken).ConfigureAwait(false);
                WriteSetList(setList);
                Volatile.Write(ref source, "サーバー");
            }
            catch (Exception error) when (error is HttpRequestException or IOException or JsonException or InvalidDataException
                || (error is TaskCanceledException && !cancellationToken.IsCancellationRequested))
            {
                Log.Warning(error, "マスターデータ {Name} の自動取得に失敗", name);
            }
        }
        finally
        {
            cacheGate.Release();
        }
    }

    private async Task<MasterDataSetList> FetchSetListAsync(CancellationToken cancellationToken)
    {
        // Resolved relative to baseUri, which keeps its last path segment only if it ends with a
        // slash.
        using var response = await httpClient.GetAsync(new Uri(baseUri, SetListFileName), cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        // A body of JSON null becomes InvalidDataException rather than a null set list.
        return JsonSerializer.Deserialize<MasterDataSetList>(bytes, JsonOptions)
            ?? throw new InvalidDataException("マスターデータの一覧が空です");
    }

    /// <summary>
    /// True when the file was downloaded; false when the cached copy already matches the size and
    /// SHA-256 of the set list. A download that does not match them throws and is not kept.
    /// </summary>
    private async Task<bool> DownloadIfChangedAsync(MasterDataSetFile file, CancellationToken cancellationToken)
    {
        var path = Path.Combine(cacheDirectory, file.Name);
        // The cached copy is judged by size and hash, not by the version string.
        if (File.Exists(path) && Matches(await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false), file))
        {
            return false;
        }

        using var response = await httpClient.GetAsync(new Uri(baseUri, file.Name), cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        // Checked in memory before the cache is touched, so a bad download leaves the old file in
        // place.
        if (!Matches(bytes, file))
        {
            throw new InvalidDataException($"{file.Name} のサイズまたはハッシュが一覧と一致しません");
        }

        WriteAtomically(path, bytes);
        // Set after the write, so the next load reports the file as downloaded.
        freshDownloads[file.Name] = true;
        return true;
    }

    /// <summary>
    /// Size is compared first, so a mismatch skips hashing. The hash comparison ignores case, so
    /// upper-case hex in the list also matches.
    /// </summary>
    private static bool Matches(byte[] bytes, MasterDataSetFile file) =>
        bytes.LongLength == file.Size
        && string.Equals(Convert.ToHexStringLower(SHA256.HashData(bytes)), file.Sha256, StringComparison.OrdinalIgnoreCase);

    private MasterDataSetSnapshot? ReadSetSnapshot()
    {
        var setList = ReadSetList();
        if (setList is null)
        {
            return null;
        }

        // Complete means only that every listed file exists, not that each matches its hash. An
        // empty file list counts as complete.
        var isComplete = setList.Files.All(file => File.Exists(Path.Combine(cacheDirectory, file.Name)));
        return new MasterDataSetSnapshot(setList.Version, setList.GeneratedAt, isComplete);
    }

    private LocalMasterDataSetFile? FindLocalFile(string name)
    {
        var setList = ReadSetList();
        var file = setList?.Files.FirstOrDefault(candidate => string.Equals(candidate.Name, name, StringComparison.Ordinal));
        return file is null ? null : new LocalMasterDataSetFile(file, setList!.GeneratedAt);
    }

    private MasterDataSetList? ReadSetList()
    {
        var path = Path.Combine(cacheDirectory, SetListFileName);
        if (!File.Exists(path))
        {
            return null;
        }

        // Reading also republishes the sally-area names, so any caller of this method refreshes
        // SallyAreaNames.
        var setList = JsonSerializer.Deserialize<MasterDataSetList>(File.ReadAllBytes(path), JsonOptions);
        if (setList is not null)
        {
            Volatile.Write(ref sallyAreaNames, setList.SallyAreaNames);
        }

        return setList;
    }

    private void WriteSetList(MasterDataSetList setList)
    {
        // Serialized from the parsed record, so fields of the server's JSON that the record does
        // not declare are not kept.
        WriteAtomically(Path.Combine(cacheDirectory, SetListFileName), JsonSerializer.SerializeToUtf8Bytes(setList, JsonOptions));
        Volatile.Write(ref sallyAreaNames, setList.SallyAreaNames);
    }

    private MasterDataCacheState ReadState()
    {
        var path = Path.Combine(cacheDirectory, StateFileName);
        return File.Exists(path)
            ? JsonSerializer.Deserialize<MasterDataCacheState>(File.ReadAllBytes(path), JsonOptions) ?? new MasterDataCacheState()
            : new MasterDataCacheState();
    }

    private void WriteState(MasterDataCacheState state) =>
        WriteAtomically(Path.Combine(cacheDirectory, StateFileName), JsonSerializer.SerializeToUtf8Bytes(state, JsonOptions));

    private static void WriteAtomically(string path, byte[] bytes)
    {
        // The cache folder is created on the first write. Reads before that simply find no files.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temporary file sits beside the target, so the move stays on one volume and readers
        // see either the old file or the whole new one.
        var temporaryPath = path + ".tmp";
        File.WriteAllBytes(temporaryPath, bytes);
        File.Move(temporaryPath, path, overwrite: true);
    }

    /// <summary>
    /// master-set.json: the set's version and build stamp, its files, and the sally-area names.
    /// </summary>
    private sealed record MasterDataSetList
    {
        /// <summary>
        /// Defaults let a set list with missing fields still deserialize.
        /// </summary>
        public string Version { get; init; } = string.Empty;

        public string GeneratedAt { get; init; } = string.Empty;

        public IReadOnlyList<MasterDataSetFile> Files { get; init; } = [];

        public IReadOnlyDictionary<int, string> SallyAreaNames { get; init; } = new Dictionary<int, string>();
    }
}
