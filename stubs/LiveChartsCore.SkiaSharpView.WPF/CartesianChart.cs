// Stand-in for LiveChartsCore's WPF CartesianChart: a plain control that holds the series and axes built
// with the served LiveChartsCore package; it does not render them.
using System.Windows.Controls;
using LiveChartsCore.Kernel.Sketches;

namespace LiveChartsCore.SkiaSharpView.WPF;

public class CartesianChart : Control
{
    public IEnumerable<ISeries> Series { get; set; } = [];

    public IEnumerable<ICartesianAxis> XAxes { get; set; } = [];

    public IEnumerable<ICartesianAxis> YAxes { get; set; } = [];
}
