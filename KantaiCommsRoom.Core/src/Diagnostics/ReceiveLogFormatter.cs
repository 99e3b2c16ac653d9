/*
 * Builds ReceiveLogEntry lines for the receive log. Each method fills the kind and status columns
 * with fixed labels and puts the variable facts in the route and detail columns. No state is kept
 * between calls.
 */
using System.Globalization;
using KantaiCommsRoom.Core.Browser;

namespace KantaiCommsRoom.Core.Diagnostics;

/// <summary>
/// Builds the receive log lines for observed traffic, parsed bodies, cached images and diagnostics.
/// </summary>
public sealed class ReceiveLogFormatter
{
    /// <summary>
    /// A missing status code shows as "--". The detail joins the response kind with the label for
    /// whether the body was fetched.
    /// </summary>
    public ReceiveLogEntry FormatRoute(DateTimeOffset observedAt, string route, int? statusCode, KancolleResponseKind kind, bool fetchBody) =>
        new(
            observedAt,
            route,
            "受信",
            statusCode?.ToString(CultureInfo.InvariantCulture) ?? "--",
            $"{kind} / {(fetchBody ? "本文取得" : "本文なし")}");

    /// <summary>
    /// The status column shows whether a handler parsed the body; the detail holds only the kind.
    /// </summary>
    public ReceiveLogEntry FormatBodyAccepted(DateTimeOffset observedAt, string route, KancolleResponseKind kind, bool handled) =>
        new(observedAt, route, "本文", handled ? "解析" : "未対応", kind.ToString());

    /// <summary>
    /// The detail puts the kind first, then the reason the body was dropped.
    /// </summary>
    public ReceiveLogEntry FormatBodyRejected(DateTimeOffset observedAt, string route, KancolleResponseKind kind, string reason) =>
        new(observedAt, route, "本文", "破棄", $"{kind}: {reason}");

    /// <summary>
    /// The cached file's path goes in the Route column, and the detail stays empty.
    /// </summary>
    public ReceiveLogEntry FormatImageCached(DateTimeOffset observedAt, string path) =>
        new(observedAt, path, "画像", "保存", string.Empty);

    /// <summary>
    /// A diagnostic has no route or status; only the message is shown.
    /// </summary>
    public ReceiveLogEntry FormatDiagnostic(DateTimeOffset observedAt, string message) =>
        new(observedAt, string.Empty, "診断", string.Empty, message);
}
