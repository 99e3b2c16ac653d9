/*
 * WPF user control for the name band that exposes band height, name font size and name line height
 * as double dependency properties with registered defaults, each of which can be set, styled or
 * bound.
 */
using System.Windows;
using System.Windows.Controls;

namespace KantaiCommsRoom.Windows.Controls;

public partial class ShipBannerNameOverlay : UserControl
{
    public ShipBannerNameOverlay()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Defaults to 18.0, two units taller than the level overlay's band default.
    /// </summary>
    public static readonly DependencyProperty BandHeightProperty = DependencyProperty.Register(
        nameof(BandHeight), typeof(double), typeof(ShipBannerNameOverlay), new PropertyMetadata(18.0));

    public static readonly DependencyProperty NameFontSizeProperty = DependencyProperty.Register(
        nameof(NameFontSize), typeof(double), typeof(ShipBannerNameOverlay), new PropertyMetadata(13.0));

    /// <summary>
    /// The default of 14.0 is one unit above the 13.0 name font size default.
    /// </summary>
    public static readonly DependencyProperty NameLineHeightProperty = DependencyProperty.Register(
        nameof(NameLineHeight), typeof(double), typeof(ShipBannerNameOverlay), new PropertyMetadata(14.0));

    public double BandHeight
    {
        get => (double)GetValue(BandHeightProperty);
        set => SetValue(BandHeightProperty, value);
    }

    public double NameFontSize
    {
        get => (double)GetValue(NameFontSizeProperty);
        set => SetValue(NameFontSizeProperty, value);
    }

    public double NameLineHeight
    {
        get => (double)GetValue(NameLineHeightProperty);
        set => SetValue(NameLineHeightProperty, value);
    }
}
