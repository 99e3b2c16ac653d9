/*
 * Reads and writes the PC-side settings as indented JSON in one directory, taken from an
 * environment variable or else from LocalApplicationData. Every save writes to a uniquely named
 * temp file, moves it over settings.json, then copies the result to settings.json.bak by the same
 * temp-and-move route. Loading falls back to that .bak copy when the main file is missing or
 * unreadable, copies it back into place, and returns the built-in defaults only when the backup
 * fails as well. A main file that fails to parse is first copied to settings.json.corrupt.
 */
using System.IO;
using System.Text.Json;
using Serilog;

namespace KantaiCommsRoom.Windows.Services;

/// <summary>
/// PC 側設定をローカル JSON ファイルへ保存する。
/// </summary>
public sealed class AppSettingsStore
{
    /// <summary>
    /// GetSettingsDirectory uses this variable's value as the directory when it is set and not
    /// blank.
    /// </summary>
    public const string SettingsDirectoryEnvironmentVariable = "KCR_SETTINGS_DIRECTORY";

    private readonly JsonSerializerOptions jsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Computed once when the instance is created, so changing the environment variable later does
    /// not move an existing store.
    /// </summary>
    public string SettingsPath { get; } = Path.Combine(
        GetSettingsDirectory(),
        "settings.json");

    /// <summary>
    /// Refreshed after each successful save; read only when the main file is missing or its read
    /// throws.
    /// </summary>
    public string SettingsBackupPath => SettingsPath + ".bak";

    /// <summary>
    /// 保存済み設定を読み込む。未保存時は既定設定を返す。
    /// </summary>
    public async Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        // With no main file, a backup that parses is copied back as settings.json so the next load
        // reads it directly.
        if (!File.Exists(SettingsPath))
        {
            var backupSettings = await TryLoadBackupAsync("settings.json が存在しません", cancellationToken).ConfigureAwait(false);
            if (backupSettings is not null)
            {
                TryRestoreBackupSettings();
                return backupSettings;
            }

            return AppSettings.Default;
        }

        try
        {
            // A file containing the JSON literal null deserializes to null and yields the defaults
            // without consulting the backup.
            return await ReadSettingsAsync(SettingsPath, cancellationToken).ConfigureAwait(false)
                ?? AppSettings.Default;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Only parse failures are copied aside; IO and access errors go straight to the backup
            // attempt.
            if (ex is JsonException)
            {
                TryBackupCorruptSettings();
            }

            var backupSettings = await TryLoadBackupAsync("settings.json の読み込みに失敗", cancellationToken).ConfigureAwait(false);
            if (backupSettings is not null)
            {
                Log.Warning(ex, "settings.json の読み込みに失敗。バックアップ設定で起動します");
                TryRestoreBackupSettings();
                return backupSettings;
            }

            Log.Warning(ex, "settings.json の読み込みに失敗。バックアップも使えないため既定設定で起動します");
            return AppSettings.Default;
        }
    }

    private async Task<AppSettings?> TryLoadBackupAsync(string reason, CancellationToken cancellationToken)
    {
        if (!File.Exists(SettingsBackupPath))
        {
            return null;
        }

        try
        {
            var settings = await ReadSettingsAsync(SettingsBackupPath, cancellationToken).ConfigureAwait(false);
            // A backup whose content is JSON null returns null here without logging, so the caller
            // falls back to defaults.
            if (settings is not null)
            {
                Log.Warning("{Reason}。{BackupPath} から設定を復元します", reason, SettingsBackupPath);
            }

            return settings;
        }
        catch (Exception backupException) when (backupException is IOException or JsonException or UnauthorizedAccessException)
        {
            Log.Warning(backupException, "settings.json バックアップの読み込みに失敗しました");
            return null;
        }
    }

    private async Task<AppSettings?> ReadSettingsAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<AppSettings>(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    private void TryBackupCorruptSettings()
    {
        try
        {
            var backupPath = SettingsPath + ".corrupt";
            // Overwrite means only the most recent corrupt copy is kept.
            File.Copy(SettingsPath, backupPath, overwrite: true);
            Log.Warning("破損した settings.json を {BackupPath} へ退避しました", backupPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "破損 settings.json の退避に失敗しました");
        }
    }

    private void TryRestoreBackupSettings()
    {
        try
        {
            // A failed restore copy is only logged; LoadAsync still returns the backup settings it
            // already read.
            CopyFileAtomically(SettingsBackupPath, SettingsPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "settings.json バックアップからの復元コピーに失敗しました");
        }
    }

    /// <summary>
    /// 指定した設定を JSON ファイルへ保存する。
    /// </summary>
    public async Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        // Falls back to the current directory when SettingsPath has no directory part.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath) ?? ".");
        var tempPath = CreateTempPath(SettingsPath);
        try
        {
            // CreateNew throws if the temp name already exists, which the GUID in the name makes
            // unlikely.
            await using (var stream = new FileStream(
                tempPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 16 * 1024,
                options: FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(stream, settings, jsonOptions, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // Replacing by rename means settings.json holds either the old or the new complete
            // content, never a partial write; the temp file is gone afterwards, so the finally
            // cleanup finds nothing.
            File.Move(tempPath, SettingsPath, overwrite: true);
            // A failed backup refresh is logged and not thrown, so the save still counts as
            // successful.
            TryRefreshBackupSettings();
        }
        finally
        {
            TryDeleteFile(tempPath);
        }
    }

    /// <summary>
    /// 指定した設定を JSON ファイルへ同期的に保存する。
    /// </summary>
    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath) ?? ".");
        var tempPath = CreateTempPath(SettingsPath);
        try
        {
            using (var stream = new FileStream(
                tempPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 16 * 1024,
                options: FileOptions.WriteThrough))
            {
                JsonSerializer.Serialize(stream, settings, jsonOptions);
                // flushToDisk: true pushes the data to the device before the rename makes it
                // visible.
                stream.Flush(flushToDisk: true);
            }

            File.Move(tempPath, SettingsPath, overwrite: true);
            TryRefreshBackupSettings();
        }
        finally
        {
            TryDeleteFile(tempPath);
        }
    }

    private void TryRefreshBackupSettings()
    {
        try
        {
            CopyFileAtomically(SettingsPath, SettingsBackupPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "settings.json バックアップの更新に失敗しました");
        }
    }

    private static string CreateTempPath(string path)
    {
        // For example settings.json becomes settings.json.<32 hex digits>.tmp, since format "N"
        // gives the GUID without hyphens.
        return path + "." + Guid.NewGuid().ToString("N") + ".tmp";
    }

    private static void CopyFileAtomically(string sourcePath, string destinationPath)
    {
        var tempPath = CreateTempPath(destinationPath);
        try
        {
            // The copy goes to a fresh temp file first, so the destination is replaced in a single
            // move instead of being rewritten in place.
            File.Copy(sourcePath, tempPath, overwrite: false);
            File.Move(tempPath, destinationPath, overwrite: true);
        }
        finally
        {
            TryDeleteFile(tempPath);
        }
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            // The bare catch swallows every exception type, including ones other than IO errors.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // 一時ファイルの掃除失敗で保存全体を失敗扱いにしない。
        }
    }

    private static string GetSettingsDirectory()
    {
        var overrideDirectory = Environment.GetEnvironmentVariable(SettingsDirectoryEnvironmentVariable);
        // A whitespace-only value counts as unset.
        if (!string.IsNullOrWhiteSpace(overrideDirectory))
        {
            return overrideDirectory;
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "KantaiCommsRoom");
    }
}
