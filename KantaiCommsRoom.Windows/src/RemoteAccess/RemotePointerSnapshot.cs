/*
 * Two immutable records: a pair of 64-bit accepted and rejected counts, and four screen edges as
 * doubles.
 */
namespace KantaiCommsRoom.Windows.RemoteAccess;

internal sealed record RemotePointerSnapshot(long Accepted, long Rejected);

internal readonly record struct RemoteWebViewScreenBounds(
    double Left,
    double Top,
    double Right,
    double Bottom);
