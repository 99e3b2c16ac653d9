/*
 * Holds the current capture window bounds. Every read and write takes the same lock, so calls from
 * different threads are serialized.
 */
namespace KantaiCommsRoom.Windows.RemoteAccess;

internal sealed class CaptureGeometryState
{
    private readonly object _sync = new();
    private WindowBounds _bounds;

    public CaptureGeometryState(WindowBounds initialBounds)
    {
        _bounds = initialBounds;
    }

    public WindowBounds GetBounds()
    {
        lock (_sync)
        {
            return _bounds;
        }
    }

    public void SetBounds(WindowBounds value)
    {
        lock (_sync)
        {
            _bounds = value;
        }
    }
}
