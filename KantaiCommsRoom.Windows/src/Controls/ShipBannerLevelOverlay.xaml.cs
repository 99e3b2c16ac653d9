/*
 * WPF user control that exposes band height, level font size and level line height as double
 * dependency properties, so each can be set, styled or bound and falls back to a registered
 * default.
 */
using System.Windows;
using System.Windows.Controls;

namespace KantaiCommsRoom.Windows.Controls;

public partial class ShipBannerLevelOverlay : UserControl
{
    public ShipBannerLevelOverlay()
    {
        InitializeComponent();
    }

    /// <summary>
    /// When unset, this reads 16.0 from its registration metadata rather than from any field.
    /// </summary>
    public static readonly DependencyProperty BandHeightProperty = DependencyProperty.Register(
        nameof(BandHeight), typeof(double), typeof(ShipBannerLevelOverlay), new PropertyMetadata(16.0));

    public static readonly DependencyProperty LevelFontSizeProperty = DependencyProperty.Register(
        nameof(LevelFontSize), typeof(double), typeof(ShipBannerLevelOverlay), new PropertyMetadata(12.0));

    /// <summary>
    /// The default of 13.0 sits one unit above the 12.0 font size default.
    /// </summary>
    public static readonly DependencyProperty LevelLineHeightProperty = DependencyProperty.Register(
        nameof(LevelLineHeight), typeof(double), typeof(ShipBannerLevelOverlay), new PropertyMetadata(13.0));

    public double BandHeight
    {
        // The cast cannot fail, since SetValue rejects values that are not double.
        get => (double)GetValue(BandHeightProperty);
        set => SetValue(BandHeightProperty, value);
    }

    public double LevelFontSize
    {
        get => (double)GetValue(LevelFontSizeProperty);
        set => SetValue(LevelFontSizeProperty, value);
    }

    public double LevelLineHeight
    {
        get => (double)GetValue(LevelLineHeightProperty);
        set => SetValue(LevelLineHeightProperty, value);
    }
}
