namespace KantaiCommsRoom.Windows.RemoteAccess;

/// <summary>
/// Turns a viewer's pointer position, given as fractions of the cast picture, into a physical
/// screen point on the captured window and hands it to the KCR input pipe. The picture is the
/// window's current bounds for window capture, or the fixed rectangle captured from the display
/// when geometry is given.
/// </summary>
internal sealed class RemotePointerRelay
{
    private readonly nint _window;
    private readonly uint _processId;
    private readonly CaptureGeometryState? _captureGeometry;
    private readonly RemotePointerPipeSender? _sink;
    private long _accepted;
    private long _rejected;

    public RemotePointerRelay(nint window, uint processId, CaptureGeometryState? captureGeometry, RemotePointerPipeSender? sink)
    {
        _window = window;
        _processId = processId;
        _captureGeometry = captureGeometry;
        _sink = sink;
    }

    public bool TryRelay(RemotePointerInput input)
    {
        // Each check short-circuits the rest, and any failure counts as a rejection. Example:
        // bounds Left 100 and Width 800 with NormalizedX 0.25 give ScreenX 100 + 0.25 × 800 = 300.
        var accepted = _sink is not null &&
                       input.NormalizedX is >= 0 and <= 1 &&
                       input.NormalizedY is >= 0 and <= 1 &&
                       KcrWindowGeometry.IsPresentationWindow(_window, _processId) &&
                       TryGetBounds(out var bounds) &&
                       _sink.TrySend(new RemotePointerPipeMessage(
                           input.Kind,
                           bounds.Left + input.NormalizedX * bounds.Width,
                           bounds.Top + input.NormalizedY * bounds.Height,
                           input.WheelDelta));
        // Exactly one of the two counters is bumped per call.
        Interlocked.Increment(ref accepted ? ref _accepted : ref _rejected);
        return accepted;
    }

    public RemotePointerSnapshot GetSnapshot() =>
        new(Interlocked.Read(ref _accepted), Interlocked.Read(ref _rejected));

    private bool TryGetBounds(out WindowBounds bounds)
    {
        // Given geometry takes precedence, so display capture maps against its fixed rectangle
        // rather than the window's current position.
        if (_captureGeometry is not null)
        {
            bounds = _captureGeometry.GetBounds();
            return true;
        }
        return KcrWindowGeometry.TryGetCaptureBounds(_window, out bounds);
    }
}
