/*
 * Downloads a file over HTTP into a sibling file ending in ".download", resuming from that file's
 * current length with a Range request, and moves it into place only after its size and SHA-256
 * match. DownloadAsync first returns early if the destination already verifies. After that it
 * loops: a rejected or mismatched resume deletes the partial file and retries from zero, while an
 * accepted response is appended by AppendResponseAsync and checked by IsValidAsync. Progress
 * reports the bytes held so far, the known total, and whether the transfer resumed.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace KantaiCommsRoom.Windows.Services;

internal sealed class VerifiedFileDownloader
{
    /// <summary>
    /// 1 MiB, used for both the file stream buffers and the copy buffer.
    /// </summary>
    private const int BufferSize = 1024 * 1024;
    private readonly HttpClient _httpClient;

    public VerifiedFileDownloader(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<VerifiedDownloadResult> DownloadAsync(
        Uri uri,
        string destinationPath,
        long? expectedSize,
        string expectedSha256,
        IProgress<VerifiedDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Zero or a negative size is rejected. Null means the size is unknown, so only the hash is
        // checked.
        if (expectedSize is <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(expectedSize));
        }

        // The hash is validated before any file or folder is touched, so a malformed hash throws
        // without side effects.
        var normalizedSha256 = NormalizeSha256(expectedSha256);
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        // A destination that already verifies is kept and no request is made.
        if (await IsValidAsync(destinationPath, expectedSize, normalizedSha256, cancellationToken).ConfigureAwait(false))
        {
            progress?.Report(new VerifiedDownloadProgress(new FileInfo(destinationPath).Length, expectedSize, false));
            return new VerifiedDownloadResult(true, false);
        }

        var partialPath = destinationPath + ".download";
        var existingLength = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0L;
        // A partial file longer than the expected size can't be a prefix of the right file. For
        // example, with 1000 expected and 1200 on disk, the partial file is deleted and the
        // download starts at 0.
        if (expectedSize is not null && existingLength > expectedSize.Value)
        {
            File.Delete(partialPath);
            existingLength = 0;
        }

        var resumed = existingLength > 0;
        // A retry only follows deleting the partial file, which sets existingLength to 0. Neither
        // Range branch can then run again, so the loop makes at most two requests.
        while (true)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            if (existingLength > 0)
            {
                // An open-ended range from the first missing byte, e.g. "bytes=500-" when 500
                // bytes are on disk.
                request.Headers.Range = new RangeHeaderValue(existingLength, null);
            }

            using var response = await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken
            ).ConfigureAwait(false);

            // A 416 reply means nothing lies past the partial file, so that file may already be
            // complete. If it verifies, it is moved into place and reported as resumed.
            if (existingLength > 0 &&
                response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                if (await IsValidAsync(partialPath, expectedSize, normalizedSha256, cancellationToken)
                        .ConfigureAwait(false))
                {
                    File.Move(partialPath, destinationPath, overwrite: true);
                    progress?.Report(new VerifiedDownloadProgress(existingLength, expectedSize, true));
                    return new VerifiedDownloadResult(false, true);
                }

                File.Delete(partialPath);
                existingLength = 0;
                resumed = false;
                continue;
            }

            // A resume is accepted only as a 206 whose Content-Range starts at the current length.
            // Without this check, a plain 200 carrying the whole body would be appended after the
            // old bytes.
            if (existingLength > 0 && !IsValidPartialResponse(response, existingLength, expectedSize))
            {
                File.Delete(partialPath);
                existingLength = 0;
                resumed = false;
                continue;
            }

            // Only a fresh request or an accepted 206 reaches here, and any error status on a
            // fresh request throws.
            response.EnsureSuccessStatusCode();
            // The total is used only for progress. It is the expected size if one was given,
            // otherwise derived from the headers, and may be null.
            var totalBytes = expectedSize ?? ResolveTotalBytes(response, existingLength);
            await AppendResponseAsync(
                response,
                partialPath,
                existingLength,
                totalBytes,
                resumed,
                progress,
                cancellationToken
            ).ConfigureAwait(false);

            // Deleting a file that fails verification means the next call starts from zero instead
            // of resuming bad bytes.
            if (!await IsValidAsync(partialPath, expectedSize, normalizedSha256, cancellationToken)
                    .ConfigureAwait(false))
            {
                File.Delete(partialPath);
                throw new InvalidDataException(
                    Path.GetFileName(destinationPath) +
                    " のサイズまたは SHA-256 が一致しません。破損した一時ファイルを削除しました。"
                );
            }

            File.Move(partialPath, destinationPath, overwrite: true);
            return new VerifiedDownloadResult(false, resumed);
        }
    }

    private static bool IsValidPartialResponse(
        HttpResponseMessage response,
        long existingLength,
        long? expectedSize)
    {
        if (response.StatusCode != HttpStatusCode.PartialContent)
        {
            return false;
        }

        var range = response.Content.Headers.ContentRange;
        // A missing Content-Range leaves From null and fails the check. An unknown total length on
        // either side is accepted.
        return range?.From == existingLength &&
               (expectedSize is null || range.Length is null || range.Length == expectedSize.Value);
    }

    /// <summary>
    /// The full length from Content-Range is preferred. Otherwise the body length is added to the
    /// bytes already held, e.g. 500 on disk plus a Content-Length of 1500 gives 2000.
    /// </summary>
    private static long? ResolveTotalBytes(HttpResponseMessage response, long existingLength)
    {
        var rangeLength = response.Content.Headers.ContentRange?.Length;
        if (rangeLength is not null)
        {
            return rangeLength;
        }

        var contentLength = response.Content.Headers.ContentLength;
        return contentLength is null ? null : existingLength + contentLength.Value;
    }

    private static async Task AppendResponseAsync(
        HttpResponseMessage response,
        string partialPath,
        long existingLength,
        long? totalBytes,
        bool resumed,
        IProgress<VerifiedDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var destination = new FileStream(
            partialPath,
            existingLength > 0 ? FileMode.Append : FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            BufferSize,
            useAsync: true
        );

        var buffer = new byte[BufferSize];
        var downloaded = existingLength;
        // An initial report shows the starting point before any new bytes arrive.
        progress?.Report(new VerifiedDownloadProgress(downloaded, totalBytes, resumed));
        while (true)
        {
            var read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            downloaded += read;
            progress?.Report(new VerifiedDownloadProgress(downloaded, totalBytes, resumed));
        }

        await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task<bool> IsValidAsync(
        string path,
        long? expectedSize,
        string expectedSha256,
        CancellationToken cancellationToken)
    {
        // Length is compared first, so a file of the wrong size is rejected without being hashed.
        if (!File.Exists(path) || expectedSize is not null && new FileInfo(path).Length != expectedSize.Value)
        {
            return false;
        }

        await using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            BufferSize,
            useAsync: true
        );
        // ToHexString yields uppercase, and the comparison ignores case against the lowercase
        // normalized value.
        var hash = Convert.ToHexString(
            await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false)
        );
        return string.Equals(hash, expectedSha256, StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeSha256(string value)
    {
        var normalized = value.Trim();
        // Surrounding whitespace is allowed, but the value must be exactly 64 hex digits, since a
        // SHA-256 digest is 32 bytes.
        if (normalized.Length != 64 || normalized.Any(character => !Uri.IsHexDigit(character)))
        {
            throw new InvalidDataException("SHA-256 は64桁の16進数で指定してください。");
        }

        return normalized.ToLowerInvariant();
    }
}
