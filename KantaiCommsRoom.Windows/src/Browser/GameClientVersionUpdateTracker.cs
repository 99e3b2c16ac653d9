/*
 * Recognises the game client's main script URL, parses a four-part version from its query string,
 * and reports each distinct version once. TryObserveMainScriptUrl and TryCreateUpdateNotice keep
 * separate sets behind one lock. A version is reported as newly seen at most once. A notice for it
 * is produced at most once, and only when it is strictly newer than the version parsed from the
 * expected script query.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace KantaiCommsRoom.Windows.Browser;

internal sealed class GameClientVersionUpdateTracker
{
    private const string MainScriptPath = "/kcs2/js/main.js";
    private readonly Lock gate = new();
    /// <summary>
    /// Both sets only grow, so a repeated version is rejected for the tracker's whole lifetime.
    /// </summary>
    private readonly HashSet<Version> observedVersions = new();
    private readonly HashSet<Version> notifiedVersions = new();

    public bool TryObserveMainScriptUrl(string rawUrl, out Version? version)
    {
        version = null;
        if (!TryExtractMainScriptVersion(rawUrl, out var observed) || observed is null)
        {
            return false;
        }

        lock (gate)
        {
            if (!observedVersions.Add(observed))
            {
                return false;
            }
        }

        version = observed;
        return true;
    }

    public bool TryCreateUpdateNotice(Version? observedVersion, string expectedScriptQuery, out string notice)
    {
        notice = string.Empty;
        if (observedVersion is null ||
            !IsFourPartVersion(observedVersion) ||
            !TryExtractVersionQuery(expectedScriptQuery, out var expected) ||
            observedVersion.CompareTo(expected) <= 0)
        {
            return false;
        }

        lock (gate)
        {
            if (!notifiedVersions.Add(observedVersion))
            {
                return false;
            }
        }

        // ToString(4) cannot throw here because IsFourPartVersion has already confirmed Build and
        // Revision are set.
        notice = "ゲームバージョンが更新されています（Ver. " + observedVersion.ToString(4) + "）";
        return true;
    }

    internal static bool TryExtractMainScriptVersion(string rawUrl, out Version? version)
    {
        version = null;
        if (string.IsNullOrWhiteSpace(rawUrl) ||
            !Uri.TryCreate(rawUrl, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https"))
        {
            return false;
        }

        if (!string.Equals(uri.AbsolutePath, MainScriptPath, StringComparison.Ordinal))
        {
            return false;
        }

        return TryExtractVersionQuery(uri.Query, out version);
    }

    internal static bool TryExtractVersionQuery(string? query, out Version? version)
    {
        version = null;
        if (string.IsNullOrWhiteSpace(query))
        {
            return false;
        }

        var trimmed = query[0] == '?' ? query[1..] : query;
        string? value = null;
        foreach (var pair in trimmed.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = pair.IndexOf('=');
            // separator > 0 skips nameless pairs such as "=1". A second version key fails the
            // whole query instead of picking one of the two.
            if (separator > 0 && string.Equals(pair[..separator], "version", StringComparison.Ordinal))
            {
                if (value is not null)
                {
                    return false;
                }

                value = pair[(separator + 1)..];
            }
        }

        return TryParseFourPartVersion(value, out version);
    }

    private static bool TryParseFourPartVersion(string? value, out Version? version)
    {
        version = null;
        // An absent or empty value yields fewer than four segments and fails. NumberStyles.None
        // admits digits only, so signs, spaces and values above int.MaxValue also fail.
        var segments = value?.Split('.', StringSplitOptions.None);
        if (segments is null || segments.Length != 4)
        {
            return false;
        }

        Span<int> parts = stackalloc int[4];
        for (var i = 0; i < parts.Length; i++)
        {
            if (!int.TryParse(segments[i], NumberStyles.None, CultureInfo.InvariantCulture, out parts[i]))
            {
                return false;
            }
        }

        version = new Version(parts[0], parts[1], parts[2], parts[3]);
        return true;
    }

    private static bool IsFourPartVersion(Version? version)
    {
        // A Version built from two or three components reports -1 for Build or Revision, so it is
        // rejected here.
        return version is not null && version.Build >= 0 && version.Revision >= 0;
    }
}
