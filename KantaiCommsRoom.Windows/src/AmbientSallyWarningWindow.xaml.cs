/*
 * Shows an always-on overlay that names reserved ships and any tagged sortie areas, coloured red
 * and blinking for a strong warning and grey and steady otherwise.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using KantaiCommsRoom.Core.Kancolle.Calculations;
using KantaiCommsRoom.Windows.Common;
using KantaiCommsRoom.Windows.Overlays;
namespace KantaiCommsRoom.Windows;
/// <summary>常時表示モードの出撃警告オーバーレイ。温存艦の名前と、タグ付き出撃海域があればその一覧を表示します。</summary>
public partial class AmbientSallyWarningWindow : GameOverlayWindow
{
    /// <summary>
    /// Static frozen brushes, shared by every window instance; SetWarning picks the strong or weak
    /// pair.
    /// </summary>
    private static readonly Brush StrongBackground = BrushFactory.FrozenArgb(232, 50, 18, 24);
    private static readonly Brush StrongBorder = BrushFactory.FrozenRgb(255, 90, 58);
    private static readonly Brush WeakBackground = BrushFactory.FrozenArgb(216, 24, 32, 42);
    private static readonly Brush WeakBorder = BrushFactory.FrozenRgb(138, 151, 166);
    public AmbientSallyWarningWindow()
    {
        InitializeComponent();
    }

    public void SetWarning(AmbientSallyWarningContent content)
    {
        RootBorder.Background = content.Level == SallyMisdeployLevel.Strong ? StrongBackground : WeakBackground;
        RootBorder.BorderBrush = content.Level == SallyMisdeployLevel.Strong ? StrongBorder : WeakBorder;
        // An empty name list still shows the label with nothing after it.
        ShipNamesText.Text = "温存艦: " + string.Join("、", content.ReservedShipNames);
        TaggedAreaList.ItemsSource = content.TaggedSallyAreas;
        // Collapsed, not Hidden, so an empty area list takes no layout space.
        TaggedAreaPanel.Visibility = content.TaggedSallyAreas.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        AttentionBlink.SetIntervalMilliseconds(RootBorder, 850);
        AttentionBlink.SetDimOpacity(RootBorder, 0.86);
        // Blinking runs only at the strong level; the interval and dim opacity are set first.
        AttentionBlink.SetIsActive(RootBorder, content.Level == SallyMisdeployLevel.Strong);
        // Restores full opacity after the blink settings change, so the border starts undimmed.
        RootBorder.Opacity = 1.0;
    }

    /// <summary>
    /// Stops the blink when the overlay shuts down.
    /// </summary>
    protected override void OnShutdown() => AttentionBlink.SetIsActive(RootBorder, false);
}
/// <summary>
/// Both lists must be non-null, since SetWarning joins one and reads the other's Count.
/// </summary>
public sealed record AmbientSallyWarningContent(
    SallyMisdeployLevel Level,
    IReadOnlyList<string> ReservedShipNames,
    IReadOnlyList<SallyBadgeViewModel> TaggedSallyAreas);
