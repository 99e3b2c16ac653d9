using KantaiCommsRoom.Core.Layout;

namespace KantaiCommsRoom.Tests.Core;

public sealed class GameFitCalculatorTests
{
    [Theory]
    // A wide pane: the height limits the fit (1000/720), and the zoom buttons' 1.5 scales that.
    [InlineData(2400.0, 1000.0, 1.5, 2500.0, 1500.0)]
    // A tall pane: the width limits the fit (600/1200), halved by the minimum manual scale.
    [InlineData(600.0, 2000.0, 0.5, 300.0, 180.0)]
    public void TheGameKeepsItsAspectOnTheTighterSideOfThePaneTimesTheManualScale(
        double paneWidth, double paneHeight, double manualScale, double renderedWidth, double renderedHeight)
    {
        // 1200 × 720 is the game's native size, so both outputs keep its 5:3 aspect.
        var result = new GameFitCalculator().Calculate(paneWidth, paneHeight, manualScale, 1200.0, 720.0);

        Assert.Equal(renderedWidth, result.RenderedWidth, 6);
        Assert.Equal(renderedHeight, result.RenderedHeight, 6);
        // The pane and manual scale are echoed back unchanged.
        Assert.Equal((paneWidth, paneHeight, manualScale), (result.PaneWidth, result.PaneHeight, result.ManualScale));
    }

    [Fact]
    public void AnUnlaidPaneStillGivesTheMinimumScale()
    {
        // A 0 × 0 pane has nothing to fit; the result is 1200 × 0.05 = 60 wide.
        var result = new GameFitCalculator().Calculate(0, 0, 0.5, 1200.0, 720.0);

        Assert.Equal(1200.0 * 0.05, result.RenderedWidth, 6);
    }
}
