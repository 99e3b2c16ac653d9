namespace KantaiCommsRoom.Windows.RemoteAccess;

/// <summary>
/// A window's capture rectangle in physical screen pixels.
/// </summary>
internal readonly record struct WindowBounds(int Left, int Top, int Width, int Height);
