/*
 * Carries one remote pointer event as an immutable value-equality record.
 */
namespace KantaiCommsRoom.Windows.RemoteAccess;

/// <summary>
/// WheelDelta defaults to zero when callers leave it out.
/// </summary>
internal readonly record struct RemotePointerInput(
    RemotePointerInputKind Kind,
    double NormalizedX,
    double NormalizedY,
    int WheelDelta = 0);
