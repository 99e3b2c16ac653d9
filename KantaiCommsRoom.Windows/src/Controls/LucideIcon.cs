/*
 * Shows a named icon from the application's embedded Lucide SVG resources. Setting IconKey
 * rebuilds Source as a pack URI to Resources/Icons/Lucide/{key}.svg, so "x" loads x.svg. A blank
 * key, or one with a slash, backslash or "..", sets Source to null, so only names inside that one
 * folder resolve.
 */
using System.Windows;
using SharpVectors.Converters;

namespace KantaiCommsRoom.Windows.Controls;

public sealed class LucideIcon : SvgViewbox
{
    public static readonly DependencyProperty IconKeyProperty = DependencyProperty.Register(
        nameof(IconKey),
        typeof(string),
        typeof(LucideIcon),
        new PropertyMetadata(string.Empty, OnIconKeyChanged));

    /// <summary>
    /// Fixed display settings applied before any IconKey is set.
    /// </summary>
    public LucideIcon()
    {
        AppName = "KantaiCommsRoom";
        OptimizePath = true;
        IncludeRuntime = false;
        Stretch = System.Windows.Media.Stretch.Uniform;
    }

    public string IconKey
    {
        get => (string)GetValue(IconKeyProperty);
        set => SetValue(IconKeyProperty, value);
    }

    private static void OnIconKeyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        if (dependencyObject is not LucideIcon icon)
        {
            return;
        }

        icon.Source = CreateIconUri(e.NewValue as string);
    }

    private static Uri? CreateIconUri(string? iconKey)
    {
        if (string.IsNullOrWhiteSpace(iconKey)
            || iconKey.Contains('/')
            || iconKey.Contains('\\')
            || iconKey.Contains("..", StringComparison.Ordinal))
        {
            return null;
        }

        return new Uri($"pack://application:,,,/KantaiCommsRoom;component/Resources/Icons/Lucide/{iconKey}.svg", UriKind.Absolute);
    }
}
