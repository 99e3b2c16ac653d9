using System.Windows;
using KantaiCommsRoom.Core.Layout;

namespace KantaiCommsRoom.Windows.Overlays;

/// <summary>
/// Maps points of the 1200x720 game to screen coordinates in device-independent units, the ones
/// Window.Left and Window.Top take. The game is fitted into the pane and centred, as the page's
/// game-fit style draws it.
/// </summary>
internal readonly struct OverlayProjection
{
    private const double BaseGameWidth = 1200.0;
    private const double BaseGameHeight = 720.0;
    private static readonly GameFitCalculator Calculator = new();

    private readonly Point origin;
    private readonly double scale;

    private OverlayProjection(Point origin, double scale)
    {
        this.origin = origin;
        this.scale = scale;
        IsValid = true;
    }

    /// <summary>
    /// False while the pane has no size or is not on screen; an invalid projection places nothing.
    /// </summary>
    public bool IsValid { get; }

    public double GameWidth => BaseGameWidth;

    public static OverlayProjection Create(Window owner, FrameworkElement gamePane)
    {
        // A default projection has IsValid false, origin (0,0) and scale 0. Project does not check
        // IsValid itself, so callers must.
        if (!owner.IsLoaded
            || !gamePane.IsLoaded
            || gamePane.ActualWidth <= 0
            || gamePane.ActualHeight <= 0
            || PresentationSource.FromVisual(gamePane) is not { CompositionTarget: { } target })
        {
            return default;
        }

        var fit = Calculator.Calculate(gamePane.ActualWidth, gamePane.ActualHeight, 1.0, BaseGameWidth, BaseGameHeight);
        // The style centres the game and never pushes it above or left of the pane.
        var gameTopLeft = new Point(
            Math.Max(0, (fit.PaneWidth - fit.RenderedWidth) / 2),
            Math.Max(0, (fit.PaneHeight - fit.RenderedHeight) / 2));
        var screenPoint = gamePane.PointToScreen(gameTopLeft);
        // PointToScreen gives device pixels and TransformFromDevice turns them into DIPs. At 150%
        // scaling, 300 pixels become 200 units.
        var dipPoint = target.TransformFromDevice.Transform(screenPoint);
        // Scale is the rendered width over 1200. A game drawn 900 wide gives 0.75, so anchor x
        // 1190 lands 892.5 units right of the game's left edge.
        return new OverlayProjection(dipPoint, fit.RenderedWidth / BaseGameWidth);
    }

    public Point Project(Point gamePoint) =>
        new(origin.X + gamePoint.X * scale, origin.Y + gamePoint.Y * scale);
}
