/*
 * Keeps a one-time pairing invitation and the list of registered mobile devices as two JSON files
 * in one directory. CreateInvitation makes a random secret, stores only its SHA-256 hash with an
 * expiry, and returns the plain secret. Register must then be called with that secret before it
 * expires: it validates the device, adds or replaces its entry, saves the list and deletes the
 * invitation. Every read and write runs inside InStoreLock, which pairs an in-process lock with a
 * session-wide named mutex. Files are written to a temporary file and then moved over the target.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace KantaiCommsRoom.Windows.RemoteAccess;

internal sealed class MobileDevicePairingStore
{
    /// <summary>
    /// Web defaults give camelCase property names on write and case-insensitive matching on read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>
    /// 32 random bytes encode to a 43-character base64url secret once padding is trimmed, well
    /// under the 128-character cap that Register enforces.
    /// </summary>
    private const int PairingSecretBytes = 32;
    private readonly string _directory;
    private readonly object _sync = new();

    public static string DefaultDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "KantaiCommsRoom",
        "MobileCast");

    public MobileDevicePairingStore(string directory)
    {
        // Resolved to an absolute path once, so later changes to the working directory cannot
        // redirect the files.
        _directory = Path.GetFullPath(directory);
    }

    public MobilePairingInvitation CreateInvitation(TimeSpan lifetime)
    {
        var secret = Base64Url.Encode(RandomNumberGenerator.GetBytes(PairingSecretBytes));
        var expiresAt = DateTimeOffset.UtcNow.Add(lifetime);
        // Only the hash is persisted, so the plain secret exists only in the returned invitation.
        var invitation = new StoredInvitation(Hash(secret), expiresAt);
        InStoreLock(() =>
        {
            Directory.CreateDirectory(_directory);
            // Overwrites any earlier invitation, so only the most recently issued secret can
            // match.
            WriteAtomic(InvitationPath, invitation);
        });
        return new MobilePairingInvitation(secret, expiresAt);
    }

    public RegisteredMobileDevice Register(
        string secret,
        string deviceId,
        string displayName,
        string tailscaleLogin,
        string publicKeySpki)
    {
        if (string.IsNullOrWhiteSpace(secret) || secret.Length > 128)
        {
            throw new MobilePairingException("ペアリング情報が不正です。");
        }
        ValidateDevice(deviceId, displayName, tailscaleLogin, publicKeySpki);
        return InStoreLock(() =>
        {
            var invitation = Read<StoredInvitation>(InvitationPath);
            if (invitation is null)
            {
                throw new MobilePairingException("ペアリング受付は開始されていません。");
            }
            // Deleting the expired file means the next attempt reports that pairing has not
            // started.
            if (invitation.ExpiresAt <= DateTimeOffset.UtcNow)
            {
                TryDelete(InvitationPath);
                throw new MobilePairingException("ペアリング受付の有効期限が切れました。");
            }
            // Both values are hex SHA-256 digests of 32 bytes each, and FixedTimeEquals compares
            // them without stopping at the first differing byte.
            var expected = Convert.FromHexString(invitation.SecretHash);
            var actual = Convert.FromHexString(Hash(secret));
            if (!CryptographicOperations.FixedTimeEquals(expected, actual))
            {
                throw new MobilePairingException("ペアリング情報が一致しません。");
            }

            // A missing devices file counts as an empty list.
            var devices = Read<List<RegisteredMobileDevice>>(DevicesPath) ?? [];
            var now = DateTimeOffset.UtcNow;
            var device = new RegisteredMobileDevice(
                deviceId,
                displayName.Trim(),
                tailscaleLogin.Trim(),
                publicKeySpki,
                now,
                now);
            // Pairing again with the same ID replaces the old entry, and both timestamps are reset
            // to now.
            devices.RemoveAll(item => string.Equals(item.DeviceId, deviceId, StringComparison.Ordinal));
            devices.Add(device);
            // The list is saved before the invitation is deleted, so if the write throws, the
            // invitation stays usable for a retry.
            WriteAtomic(DevicesPath, devices);
            TryDelete(InvitationPath);
            return device;
        });
    }

    public RegisteredMobileDevice? Find(string deviceId)
    {
        // Returns null when the file is absent or no ID matches by ordinal comparison.
        return InStoreLock(() => (Read<List<RegisteredMobileDevice>>(DevicesPath) ?? [])
            .FirstOrDefault(item => string.Equals(item.DeviceId, deviceId, StringComparison.Ordinal)));
    }

    public IReadOnlyList<RegisteredMobileDevice> List()
    {
        // Returns an array snapshot sorted case-insensitively by display name.
        return InStoreLock(() => (Read<List<RegisteredMobileDevice>>(DevicesPath) ?? [])
            .OrderBy(item => item.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray());
    }

    public void RevokeAll()
    {
        InStoreLock(() =>
        {
            // Removes every paired device and any pending invitation together.
            TryDelete(DevicesPath);
            TryDelete(InvitationPath);
        });
    }

    private string DevicesPath => Path.Combine(_directory, "paired-devices.json");
    private string InvitationPath => Path.Combine(_directory, "pairing-invitation.json");

    private static void ValidateDevice(
        string deviceId,
        string displayName,
        string tailscaleLogin,
        string publicKeySpki)
    {
        // Format "D" accepts only the 36-character hyphenated form, so braced or hyphen-free IDs
        // are rejected.
        if (!Guid.TryParseExact(deviceId, "D", out _))
        {
            throw new MobilePairingException("端末IDが不正です。");
        }
        // Lengths are checked before trimming, and Register trims the stored values afterwards.
        if (string.IsNullOrWhiteSpace(displayName) || displayName.Length > 80)
        {
            throw new MobilePairingException("端末名が不正です。");
        }
        if (string.IsNullOrWhiteSpace(tailscaleLogin) || tailscaleLogin.Length > 320)
        {
            throw new MobilePairingException("Tailscale利用者を確認できません。");
        }
        if (string.IsNullOrWhiteSpace(publicKeySpki) || publicKeySpki.Length > 512)
        {
            throw new MobilePairingException("端末の公開鍵が不正です。");
        }
        try
        {
            using var key = ECDsa.Create();
            // Expects a base64url-encoded DER SubjectPublicKeyInfo. A KeySize other than 256
            // rejects curves other than 256-bit ones, and bad base64 or a bad key becomes a
            // MobilePairingException.
            key.ImportSubjectPublicKeyInfo(Base64Url.Decode(publicKeySpki), out var bytesRead);
            if (bytesRead == 0 || key.KeySize != 256)
            {
                throw new CryptographicException();
            }
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException)
        {
            throw new MobilePairingException("端末の公開鍵が不正です。");
        }
    }

    private T? Read<T>(string path)
    {
        if (!File.Exists(path))
        {
            return default;
        }
        // A malformed file raises JsonException to the caller.
        return JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions);
    }

    private void WriteAtomic<T>(string path, T value)
    {
        Directory.CreateDirectory(_directory);
        // The temporary file sits in the same directory under a unique GUID name, so the move
        // stays on one volume and concurrent writers never collide.
        var temporary = Path.Combine(_directory, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(value, JsonOptions));
            // Replaces the target by rename, so readers see the old or new content and not a
            // partly written file.
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists and this does nothing.
            // After a failure it removes the leftover file.
            TryDelete(temporary);
        }
    }

    /// <summary>
    /// Only IOException is swallowed. UnauthorizedAccessException and others still propagate.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
    }

    private static string Hash(string value)
    {
        // Produces 64 uppercase hex characters from the UTF-8 bytes.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    }

    private T InStoreLock<T>(Func<T> action)
    {
        lock (_sync)
        {
            // The Local namespace shares this mutex with other processes in the same session,
            // while _sync first orders the threads of this process.
            using var mutex = new Mutex(false, "Local\\KantaiCommsRoom-MobilePairingStore");
            try
            {
                // An abandoned mutex is still acquired by this wait, so the work proceeds.
                mutex.WaitOne();
            }
            catch (AbandonedMutexException)
            {
            }
            try
            {
                return action();
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }
    }

    private void InStoreLock(Action action)
    {
        // Adapts an Action to the Func overload and discards the dummy result.
        InStoreLock(() =>
        {
            action();
            return true;
        });
    }

    private sealed record StoredInvitation(string SecretHash, DateTimeOffset ExpiresAt);
}

/// <summary>
/// Derives from InvalidOperationException, so handlers for that type also catch pairing failures.
/// </summary>
internal sealed class MobilePairingException : InvalidOperationException
{
    public MobilePairingException(string message) : base(message)
    {
    }
}

internal static class Base64Url
{
    /// <summary>
    /// Converts standard base64 to the URL-safe alphabet without padding, for example "+/=" becomes
    /// "-_".
    /// </summary>
    public static string Encode(ReadOnlySpan<byte> value)
    {
        return Convert.ToBase64String(value, Base64FormattingOptions.None)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    public static byte[] Decode(string value)
    {
        var base64 = value.Replace('-', '+').Replace('_', '/');
        // Restores padding: a length mod 4 of 2 adds "==", 3 adds "=", and 0 adds none. A
        // remainder of 1 is left for FromBase64String to reject with FormatException.
        var padding = (base64.Length % 4) switch
        {
            2 => "==",
            3 => "=",
            _ => string.Empty
        };
        return Convert.FromBase64String(base64 + padding);
    }
}
