using System.Windows;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// Brings a window back onto the screen when its saved place lies outside every monitor (for
/// example after a display was removed).
/// </summary>
internal static class WindowPlacementRescue
{
    /// <summary>
    /// A window counts as visible when at least 80 units of it lie inside the virtual screen on
    /// each side, and its top edge is not above it.
    /// </summary>
    private const double MinimumVisible = 80;

    public static void EnsureVisible(Window window)
    {
        var left = SystemParameters.VirtualScreenLeft;
        var top = SystemParameters.VirtualScreenTop;
        var right = left + SystemParameters.VirtualScreenWidth;
        var bottom = top + SystemParameters.VirtualScreenHeight;
        var width = double.IsNaN(window.Width) ? window.ActualWidth : window.Width;
        var visible = window.Left + width - MinimumVisible >= left
            && window.Left + MinimumVisible <= right
            && window.Top >= top
            && window.Top + MinimumVisible <= bottom;
        if (visible && !double.IsNaN(window.Left) && !double.IsNaN(window.Top))
        {
            return;
        }

        var workArea = SystemParameters.WorkArea;
        // Centred in the primary work area. A 1000-wide window in a 1920-wide area starts 460 in,
        // and a wider one starts at the left edge.
        window.Left = workArea.Left + Math.Max(0, (workArea.Width - Math.Min(width, workArea.Width)) / 2);
        window.Top = workArea.Top;
    }
}
