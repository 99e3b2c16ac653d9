namespace KantaiCommsRoom.Core.Layout;

/// <summary>
/// One fit of the game into its pane: the pane and game sizes it was computed from and the size
/// the game is drawn at.
/// </summary>
public sealed record GameFitResult(
    double PaneWidth,
    double PaneHeight,
    double GameWidth,
    double GameHeight,
    double ManualScale,
    double RenderedWidth,
    double RenderedHeight);
