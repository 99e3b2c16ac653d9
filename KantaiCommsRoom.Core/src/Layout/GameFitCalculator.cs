namespace KantaiCommsRoom.Core.Layout;

/// <summary>
/// The same fit as the page script's __kcrCalculateGameFit: the game keeps its aspect ratio, fills
/// the pane on the tighter side and is then multiplied by the manual scale.
/// </summary>
public sealed class GameFitCalculator
{
    /// <summary>
    /// Keeps a tiny or zero manual scale from shrinking the game to nothing.
    /// </summary>
    private const double MinimumScale = 0.05;

    /// <summary>
    /// Example: a 1920x900 pane and a 1200x720 game give min(1.6, 1.25) = 1.25. A manual scale of 1
    /// then draws the game at 1500x900.
    /// </summary>
    public GameFitResult Calculate(
        double paneWidth,
        double paneHeight,
        double manualScale,
        double gameWidth,
        double gameHeight)
    {
        // Like the script, a pane below one pixel counts as one pixel.
        var fitScale = Math.Min(Math.Max(1.0, paneWidth) / gameWidth, Math.Max(1.0, paneHeight) / gameHeight);
        var scale = Math.Max(MinimumScale, fitScale * manualScale);
        // The result records the pane size as given, not the one-pixel floor used for the fit.
        return new GameFitResult(
            paneWidth,
            paneHeight,
            gameWidth,
            gameHeight,
            manualScale,
            gameWidth * scale,
            gameHeight * scale);
    }
}
