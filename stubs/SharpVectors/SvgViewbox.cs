// Stand-in for SharpVectors' SvgViewbox: a Viewbox that keeps the SVG source and options it is given but
// draws nothing.
using System.Windows.Controls;

namespace SharpVectors.Converters;

public class SvgViewbox : Viewbox
{
    public Uri? Source { get; set; }

    public string AppName { get; set; } = string.Empty;

    public bool OptimizePath { get; set; }

    public bool IncludeRuntime { get; set; }
}
