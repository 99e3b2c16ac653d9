namespace KantaiCommsRoom.Windows;

/// <summary>
/// The visible game area in the page's CSS pixels, with the viewport it was measured in; the
/// viewport maps it onto the captured image's device pixels.
/// </summary>
internal sealed record GameCaptureRect(
    double Left,
    double Top,
    double Width,
    double Height,
    double ViewportWidth,
    double ViewportHeight);
