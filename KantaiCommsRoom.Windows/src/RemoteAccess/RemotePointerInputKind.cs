/*
 * Kinds of remote pointer event sent over the KCR input pipe.
 */
namespace KantaiCommsRoom.Windows.RemoteAccess;

internal enum RemotePointerInputKind
{
    Move,
    Down,
    Up,
    Wheel,
}
