using System.Windows;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// 文字サイズの拡大率を、アプリのリソースにある KcrFont* の文字サイズへ掛けて反映する。
/// DynamicResource で参照している文字はその場で大きさが変わる。
/// </summary>
public static class FontScaleService
{
    public const double MinimumScale = 0.8;
    public const double MaximumScale = 1.5;
    private const string FontSizeKeyPrefix = "KcrFont";
    private static readonly Dictionary<string, double> BaseSizes = new(StringComparer.Ordinal);
    private static bool baseSizesCaptured;
    private static double currentScale = 1.0;

    /// <summary>
    /// Records the unscaled sizes before anything is scaled, then applies the saved scale.
    /// </summary>
    public static void Initialize(double scale)
    {
        // Capture has to come first. Apply writes scaled values into the same top-level dictionary
        // that Collect reads, so a later capture would take those scaled values as the base.
        CaptureBaseSizes();
        Apply(scale);
    }

    /// <summary>
    /// Every size is recomputed from its unscaled base, so applying 1.2 twice stays at 1.2.
    /// </summary>
    public static void Apply(double scale)
    {
        // Stored even when there is no application yet, so Resolve still scales its fallbacks.
        currentScale = Normalize(scale);
        var resources = Application.Current?.Resources;
        if (resources is null)
        {
            return;
        }

        // Captures here as well, for the case where Initialize ran before Application.Current had
        // resources. Capture happens only once, so KcrFont keys added afterwards are never scaled.
        CaptureBaseSizes();
        foreach (var (key, size) in BaseSizes)
        {
            // Written at the top level, where it takes precedence over the merged dictionary that
            // holds the base value.
            resources[key] = size * currentScale;
        }
    }

    /// <summary>
    /// For code-built elements: the scaled resource when the app defines the key, else the
    /// fallback scaled the same way.
    /// </summary>
    public static double Resolve(string resourceKey, double fallback)
    {
        return Application.Current?.TryFindResource(resourceKey) is double size
            ? size
            : fallback * currentScale;
    }

    /// <summary>
    /// NaN or infinity gives 1.0; for example, 2.0 clamps to 1.5 and 0.5 clamps to 0.8.
    /// </summary>
    internal static double Normalize(double scale)
        => double.IsFinite(scale) ? Math.Clamp(scale, MinimumScale, MaximumScale) : 1.0;

    private static void CaptureBaseSizes()
    {
        if (baseSizesCaptured || Application.Current?.Resources is not { } resources)
        {
            return;
        }

        Collect(resources);
        // Set only after a successful collect, so it stays false while there is no application.
        baseSizesCaptured = true;
    }

    private static void Collect(ResourceDictionary dictionary)
    {
        foreach (var merged in dictionary.MergedDictionaries)
        {
            Collect(merged);
        }

        // Read after the merged dictionaries, so a size the dictionary itself defines wins, as in
        // a resource lookup.
        foreach (var key in dictionary.Keys)
        {
            if (key is string name
                && name.StartsWith(FontSizeKeyPrefix, StringComparison.Ordinal)
                && dictionary[key] is double size)
            {
                // Later writes replace earlier ones for the same key.
                BaseSizes[name] = size;
            }
        }
    }
}
