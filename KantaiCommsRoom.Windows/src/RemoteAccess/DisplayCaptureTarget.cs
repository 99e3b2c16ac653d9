namespace KantaiCommsRoom.Windows.RemoteAccess;

/// <summary>
/// A monitor (by device name) and the rectangle on it to capture, relative to the monitor's
/// top-left corner in physical pixels.
/// </summary>
internal sealed record DisplayCaptureTarget(string DeviceName, int Left, int Top, int Width, int Height);
