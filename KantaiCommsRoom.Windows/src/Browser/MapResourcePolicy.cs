using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace KantaiCommsRoom.Windows.Browser;

/// <summary>
/// Classifies and validates node-map metadata before the optional resource cache stores it.
/// </summary>
public sealed class MapResourcePolicy
{
    /// <summary>
    /// Largest accepted node-map metadata body in bytes.
    /// </summary>
    public const int MaximumJsonBytes = 1024 * 1024;

    /// <summary>
    /// Largest accepted node-map image body in bytes.
    /// </summary>
    public const int MaximumPngBytes = 6 * 1024 * 1024;

    /// <summary>
    /// The area must be three digits and the map two, so "/kcs2/resources/map/001/02_image3.png"
    /// matches with area 1, map 2, kind "image", suffix "3". IgnoreCase lets "INFO.JSON" through;
    /// kind and extension are lowered afterwards.
    /// </summary>
    private static readonly Regex ResourcePathPattern = new(
        "^/kcs2/resources/map/(?<area>[0-9]{3})/(?<map>[0-9]{2})_(?<kind>info|image)(?<suffix>[0-9]*)\\.(?<extension>json|png)$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex CacheFileNamePattern = new(
        "^(?<kind>info|image)(?<suffix>[0-9]*)\\.(?<extension>json|png)$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>
    /// Classifies one absolute or root-relative map metadata URL.
    /// </summary>
    public bool TryClassify(string rawUrlOrPath, out MapResourceDescriptor descriptor)
    {
        descriptor = default!;
        if (!TryGetPath(rawUrlOrPath, out var path))
        {
            return false;
        }

        var match = ResourcePathPattern.Match(path);
        if (!match.Success ||
            !int.TryParse(match.Groups["area"].Value, out var area) ||
            !int.TryParse(match.Groups["map"].Value, out var map))
        {
            return false;
        }

        var kind = match.Groups["kind"].Value.ToLowerInvariant();
        var suffix = match.Groups["suffix"].Value;
        var extension = match.Groups["extension"].Value.ToLowerInvariant();
        // The pattern allows any kind with either extension, so this rejects info.png; image.json
        // is still accepted and validated as JSON.
        if (kind is "info" && extension is not "json")
        {
            return false;
        }

        descriptor = CreateDescriptor(area, map, kind, suffix, extension);
        return true;
    }

    /// <summary>
    /// Reconstructs one canonical node-map asset from a filename stored inside the resource cache.
    /// </summary>
    public bool TryClassifyCacheFileName(int area, int map, string fileName, out MapResourceDescriptor descriptor)
    {
        descriptor = default!;
        // The ranges match the three- and two-digit fields of the path pattern, so D3 and D2
        // formatting never produces a longer field that would then fail to match.
        if (area is < 0 or > 999 || map is < 0 or > 99 || string.IsNullOrWhiteSpace(fileName))
        {
            return false;
        }

        if (!CacheFileNamePattern.Match(fileName).Success)
        {
            return false;
        }

        // Reuses the URL path rules so a cache name is accepted only if the same name would be
        // accepted from the network; area 1 and map 2 with "info.json" give
        // "/kcs2/resources/map/001/02_info.json".
        var path = string.Create(CultureInfo.InvariantCulture, $"/kcs2/resources/map/{area:D3}/{map:D2}_{fileName}");
        return TryClassify(path, out descriptor);
    }

    /// <summary>
    /// Confirms that the bytes match the accepted map asset format.
    /// </summary>
    public bool TryValidateBody(MapResourceDescriptor descriptor, byte[] body)
    {
        // The size limit comes from the descriptor: 6 MiB for PNG, 1 MiB for JSON. Empty bodies
        // are never cached.
        if (body is null || body.Length == 0 || body.Length > descriptor.MaximumBytes)
        {
            return false;
        }

        if (descriptor.Extension is "png")
        {
            // Only the eight-byte PNG signature is checked; the rest of the image is not decoded.
            return body.Length >= PngSignature.Length &&
                body.AsSpan(0, PngSignature.Length).SequenceEqual(PngSignature);
        }

        return TryParseJson(body);
    }

    /// <summary>
    /// Produces a filesystem-safe directory name for one explicit map route.
    /// </summary>
    public string GetCacheDirectoryName(int area, int map) => FormattableString.Invariant($"{area:D3}-{map:D2}");

    /// <summary>
    /// Produces a filesystem-safe leaf name for one node-map metadata or image resource.
    /// </summary>
    public string GetCacheFileName(MapResourceDescriptor descriptor) => descriptor.FileName;

    private static MapResourceDescriptor CreateDescriptor(int area, int map, string kind, string suffix, string extension)
    {
        // Rebuilding the name from lowered parts means the file name and path are always
        // lowercase, whatever case the request used.
        var fileName = kind + suffix + "." + extension;
        var path = FormattableString.Invariant($"/kcs2/resources/map/{area:D3}/{map:D2}_{fileName}");
        return new MapResourceDescriptor(
            area,
            map,
            kind,
            suffix,
            extension,
            path,
            fileName,
            extension == "png" ? MaximumPngBytes : MaximumJsonBytes);
    }

    private static bool TryGetPath(string rawUrlOrPath, out string path)
    {
        path = string.Empty;
        if (string.IsNullOrWhiteSpace(rawUrlOrPath))
        {
            return false;
        }

        if (rawUrlOrPath.StartsWith('/'))
        {
            // A root-relative path is checked first because Unix takes it for an absolute file
            // URI. It is not parsed as a URI, so any query or fragment is cut off by hand before
            // matching; "/kcs2/...json?v=5" keeps only the part before '?'.
            path = rawUrlOrPath.Split(['?', '#'], 2, StringSplitOptions.None)[0];
        }
        else if (Uri.TryCreate(rawUrlOrPath, UriKind.Absolute, out var uri))
        {
            // Any host other than kancolle-server.com itself or one of its subdomains is refused;
            // a name merely ending in "kancolle-server.com" without the dot is not a subdomain.
            if (uri.Scheme is not ("http" or "https") || !IsAllowedAssetHost(uri.Host))
            {
                return false;
            }

            // AbsolutePath excludes query and fragment, so versioned URLs map to the same
            // canonical path.
            path = uri.AbsolutePath;
        }
        else
        {
            return false;
        }

        return !string.IsNullOrWhiteSpace(path);
    }

    private static bool IsAllowedAssetHost(string host) =>
        host.Equals("kancolle-server.com", StringComparison.OrdinalIgnoreCase) ||
        host.EndsWith(".kancolle-server.com", StringComparison.OrdinalIgnoreCase);

    private static bool TryParseJson(byte[] bytes)
    {
        if (TryParseJsonDocument(bytes))
        {
            return true;
        }

        // A gzip body starts with the magic bytes 1F 8B, so only those bodies take the gzip path
        // and anything else that failed plain parsing is tried as Brotli.
        if (bytes.Length >= 2 && bytes[0] == 0x1f && bytes[1] == 0x8b)
        {
            return TryParseDecompressedJson(bytes, static stream => new GZipStream(stream, CompressionMode.Decompress));
        }

        // Fall back to Brotli only after the plain-text parser has declined.
        return TryParseDecompressedJson(
            bytes,
            static stream => new BrotliStream(stream, CompressionMode.Decompress));
    }

    private static bool TryParseJsonDocument(byte[] bytes)
    {
        try
        {
            using var document = JsonDocument.Parse(bytes);
            // Reaching this line means the bytes parsed; any complete JSON value, including a bare
            // number or null, is accepted.
            return document.RootElement.ValueKind is not JsonValueKind.Undefined;
        }
        catch (JsonException)
        {
            return false;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static bool TryParseDecompressedJson(byte[] bytes, Func<Stream, Stream> createDecoder)
    {
        try
        {
            using var compressed = new MemoryStream(bytes, writable: false);
            using var decoder = createDecoder(compressed);
            using var decompressed = new MemoryStream();
            var buffer = new byte[8192];
            while (true)
            {
                var read = decoder.Read(buffer, 0, buffer.Length);
                if (read is 0)
                {
                    break;
                }

                // Checked before writing so the decompressed copy never exceeds MaximumJsonBytes,
                // whatever the compressed size; a small gzip or Brotli body cannot expand past the
                // same limit as plain JSON.
                if (decompressed.Length + read > MaximumJsonBytes)
                {
                    return false;
                }

                decompressed.Write(buffer, 0, read);
            }

            return TryParseJsonDocument(decompressed.ToArray());
        }
        catch (InvalidDataException)
        {
            return false;
        }
        catch (IOException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }
}
