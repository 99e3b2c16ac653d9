/*
 * Shows one line of text on a rounded, translucent dark plate and swaps its colour between two
 * shared brushes each time the owner passes a reading to SetReading.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using KantaiCommsRoom.Windows.Common;

namespace KantaiCommsRoom.Windows.Overlays;

/// <summary>
/// The frame-rate reading in the game's top-right corner (F7). A degraded reading turns amber.
/// </summary>
public sealed class FpsIndicatorWindow : GameOverlayWindow
{
    /// <summary>
    /// Both brushes are frozen statics shared by every instance, so a colour change on each reading
    /// only swaps a reference.
    /// </summary>
    private static readonly Brush NormalBrush = BrushFactory.FrozenRgb(0x7C, 0xE0, 0xA6);
    private static readonly Brush DegradedBrush = BrushFactory.FrozenRgb(0xFF, 0xD2, 0x4A);

    private readonly TextBlock readingText = new()
    {
        FontFamily = new FontFamily("Consolas"),
        FontSize = 13,
        FontWeight = FontWeights.SemiBold,
        Foreground = NormalBrush
    };

    public FpsIndicatorWindow()
    {
        Content = new Border
        {
            Background = BrushFactory.FrozenArgb(0xB0, 0x14, 0x1C, 0x2B),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2, 6, 2),
            Child = readingText
        };
    }

    /// <summary>
    /// Text and colour are set together, so a reading never appears with the previous reading's
    /// colour.
    /// </summary>
    public void SetReading(string text, bool degraded)
    {
        readingText.Text = text;
        readingText.Foreground = degraded ? DegradedBrush : NormalBrush;
    }
}
