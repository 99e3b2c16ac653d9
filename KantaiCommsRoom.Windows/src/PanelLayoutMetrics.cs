namespace KantaiCommsRoom.Windows;

/// <summary>
/// Keeps the saved panel sizes of the main window within usable bounds; a missing or broken value
/// (zero, negative, NaN) falls back to the default size.
/// </summary>
internal static class PanelLayoutMetrics
{
    public const double DefaultBottomPanelHeight = 300;
    public const double DefaultRightPanelWidth = 840;
    public const double DefaultHomeQuestPanelHeight = 228;

    public static double NormalizeBottomPanelHeight(double height) =>
        Normalize(height, DefaultBottomPanelHeight, 120, 900);

    public static double NormalizeRightPanelWidth(double width) =>
        Normalize(width, DefaultRightPanelWidth, 320, 1600);

    public static double NormalizeHomeQuestPanelHeight(double height) =>
        Normalize(height, DefaultHomeQuestPanelHeight, 80, 600);

    /// <summary>
    /// Out-of-range values are clamped: 50 becomes 120 for the bottom panel and 2000 becomes 1600
    /// for the right panel. Zero, negatives, NaN and infinity all give the default.
    /// </summary>
    private static double Normalize(double value, double fallback, double min, double max) =>
        double.IsFinite(value) && value > 0 ? Math.Clamp(value, min, max) : fallback;
}
