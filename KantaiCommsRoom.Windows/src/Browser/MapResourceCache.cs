/*
 * Stores map resource bodies on disk under one subdirectory per area and map, reads them back, and
 * announces each successful write. MapResourcePolicy decides which URLs and file names are map
 * resources, what a body must look like and its size cap, and the directory and file names. Writes
 * go through a temporary file under a lock and are skipped when content is unchanged. Reads
 * re-validate every file and silently drop unreadable or invalid ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace KantaiCommsRoom.Windows.Browser;

public sealed class MapResourceCachedEventArgs(
    int area,
    int map,
    string normalizedPath,
    DateTimeOffset cachedAt) : EventArgs
{
    public int Area { get; } = area;
    public int Map { get; } = map;
    public string NormalizedPath { get; } = normalizedPath;
    public DateTimeOffset CachedAt { get; } = cachedAt;
}

public sealed class MapResourceCache
{
    private readonly string cacheRootDirectory;
    private readonly MapResourcePolicy policy;
    private readonly Action<string>? debugLog;
    /// <summary>
    /// Serialises saves within this instance only; readers do not take it.
    /// </summary>
    private readonly object gate = new();

    public MapResourceCache(
        string cacheRootDirectory,
        MapResourcePolicy? policy = null,
        Action<string>? debugLog = null)
    {
        this.cacheRootDirectory = cacheRootDirectory;
        this.policy = policy ?? new MapResourcePolicy();
        this.debugLog = debugLog;
    }

    public event EventHandler<MapResourceCachedEventArgs>? MapResourceCached;

    public string CacheRootDirectory => cacheRootDirectory;

    public bool TryClassify(string rawUrlOrPath, out MapResourceDescriptor descriptor)
    {
        return policy.TryClassify(rawUrlOrPath, out descriptor);
    }

    /// <summary>
    /// Returns true only when a file was actually written. Unclassifiable or invalid input,
    /// unchanged content and failed writes all return false.
    /// </summary>
    public bool TryCache(string rawUrlOrPath, byte[] body)
    {
        if (!policy.TryClassify(rawUrlOrPath, out var descriptor) ||
            !policy.TryValidateBody(descriptor, body))
        {
            return false;
        }

        return Save(descriptor, body);
    }

    public IReadOnlyDictionary<string, byte[]> ReadResources(int area, int map)
    {
        // Keys are normalized paths compared case-insensitively, so files differing only in case
        // collapse to one entry.
        var result = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        // Area must lie in 0–999 and map in 0–99; anything else returns an empty dictionary.
        if (area is < 0 or > 999 || map is < 0 or > 99)
        {
            return result;
        }

        var directory = GetMapDirectory(area, map);
        if (!Directory.Exists(directory))
        {
            return result;
        }

        try
        {
            foreach (var file in Directory.EnumerateFiles(
                         directory,
                         "*",
                         SearchOption.TopDirectoryOnly))
            {
                // Files the policy cannot map back to a descriptor for this area and map are
                // skipped.
                if (!policy.TryClassifyCacheFileName(
                        area,
                        map,
                        Path.GetFileName(file),
                        out var descriptor))
                {
                    continue;
                }

                try
                {
                    // The size check runs before reading, so an oversized file is never loaded
                    // into memory.
                    if (new FileInfo(file).Length > descriptor.MaximumBytes)
                    {
                        continue;
                    }

                    var body = File.ReadAllBytes(file);
                    if (policy.TryValidateBody(descriptor, body))
                    {
                        result[descriptor.NormalizedPath] = body;
                    }
                }
                catch (IOException)
                {
                    // Corrupt or concurrently changing cache entries degrade away.
                }
                catch (UnauthorizedAccessException)
                {
                    // Corrupt or concurrently changing cache entries degrade away.
                }
            }
        }
        catch (IOException)
        {
            // An enumeration failure returns whatever was collected before it.
            return result;
        }
        catch (UnauthorizedAccessException)
        {
            return result;
        }

        return result;
    }

    public void Backfill(IReadOnlyDictionary<string, byte[]> resources)
    {
        // Individual results are ignored, but each stored entry still raises MapResourceCached.
        foreach (var resource in resources)
        {
            TryCache(resource.Key, resource.Value);
        }
    }

    private bool Save(MapResourceDescriptor descriptor, byte[] body)
    {
        var directory = GetMapDirectory(descriptor.Area, descriptor.Map);
        var finalPath = Path.Combine(directory, policy.GetCacheFileName(descriptor));
        var saved = false;
        try
        {
            lock (gate)
            {
                Directory.CreateDirectory(directory);
                // Identical content returns false, which skips both the write and the event.
                if (File.Exists(finalPath) && HasSameContent(finalPath, body))
                {
                    return false;
                }

                // The Guid gives a unique temporary name. Keeping the file in the same directory
                // keeps the later move or replace on one volume.
                var temporaryPath = Path.Combine(
                    directory,
                    "." + policy.GetCacheFileName(descriptor) + "." +
                    Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    // CreateNew refuses an existing file. WriteThrough together with
                    // Flush(flushToDisk: true) pushes the bytes to disk before the rename.
                    using (var stream = new FileStream(
                        temporaryPath,
                        FileMode.CreateNew,
                        FileAccess.Write,
                        FileShare.None,
                        81920,
                        FileOptions.WriteThrough))
                    {
                        stream.Write(body, 0, body.Length);
                        stream.Flush(flushToDisk: true);
                    }

                    // File.Replace swaps over an existing entry, while File.Move handles a first
                    // write.
                    if (File.Exists(finalPath))
                    {
                        File.Replace(temporaryPath, finalPath, destinationBackupFileName: null);
                    }
                    else
                    {
                        File.Move(temporaryPath, finalPath);
                    }

                    saved = true;
                }
                finally
                {
                    // Removes the temporary file when writing or renaming failed part way; after a
                    // successful rename it no longer exists.
                    if (File.Exists(temporaryPath))
                    {
                        File.Delete(temporaryPath);
                    }
                }
            }
        }
        catch (IOException exception)
        {
            Debug(
                $"map-resource save-failed area={descriptor.Area} map={descriptor.Map} " +
                $"file={descriptor.FileName} error={exception.GetType().Name}");
        }
        catch (UnauthorizedAccessException exception)
        {
            Debug(
                $"map-resource save-failed area={descriptor.Area} map={descriptor.Map} " +
                $"file={descriptor.FileName} error={exception.GetType().Name}");
        }

        // The event is raised outside the lock and only after a successful write. CachedAt uses
        // local time.
        if (saved)
        {
            MapResourceCached?.Invoke(
                this,
                new MapResourceCachedEventArgs(
                    descriptor.Area,
                    descriptor.Map,
                    descriptor.NormalizedPath,
                    DateTimeOffset.Now));
            Debug(
                $"map-resource saved area={descriptor.Area} map={descriptor.Map} " +
                $"file={descriptor.FileName}");
        }
        return saved;
    }

    private string GetMapDirectory(int area, int map)
    {
        return Path.Combine(cacheRootDirectory, policy.GetCacheDirectoryName(area, map));
    }

    /// <summary>
    /// Compares SHA-256 digests of the stored and new bytes. A read error counts as different, so
    /// the write goes ahead.
    /// </summary>
    private static bool HasSameContent(string path, byte[] body)
    {
        try
        {
            var existing = File.ReadAllBytes(path);
            var existingHash = SHA256.HashData(existing);
            var newHash = SHA256.HashData(body);
            return CryptographicOperations.FixedTimeEquals(existingHash, newHash);
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    private void Debug(string message)
    {
        debugLog?.Invoke(message);
    }
}
