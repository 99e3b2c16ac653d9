using System.Windows.Media;
using KantaiCommsRoom.Windows.Common;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// The sally-area names of the current event, shared by every view; the names arrive with the
/// master data and may be replaced while the views are open.
/// </summary>
public sealed class DefaultSallyAreaLabelResolver : ISallyAreaLabelResolver
{
    private IReadOnlyDictionary<int, string> displayNames = new Dictionary<int, string>();

    /// <summary>
    /// The private constructor leaves Instance as the only resolver, so every view reads the same
    /// names.
    /// </summary>
    private DefaultSallyAreaLabelResolver()
    {
    }

    public static DefaultSallyAreaLabelResolver Instance { get; } = new();

    /// <summary>
    /// The names are copied, so later edits to the caller's dictionary do not reach the views.
    /// </summary>
    public void SetDisplayNames(IReadOnlyDictionary<int, string> names)
    {
        // The dictionary is swapped whole, so a reader on another thread sees the old or the new
        // names, never a mix.
        displayNames = new Dictionary<int, string>(names);
    }

    /// <summary>
    /// Zero, negative and unknown areas give an empty string rather than null.
    /// </summary>
    public string GetDisplayName(int sallyArea) =>
        sallyArea > 0 && displayNames.TryGetValue(sallyArea, out var name) ? name : string.Empty;

    /// <summary>
    /// Each tag keeps one colour of a fixed palette; no tag is transparent.
    /// </summary>
    public Brush GetBadgeBrush(int sallyArea) =>
        sallyArea > 0 ? BadgeBrushes.Palette[(sallyArea - 1) % BadgeBrushes.Palette.Length] : Brushes.Transparent;

    /// <summary>
    /// Kept apart so that the brushes are made only when a badge is drawn.
    /// </summary>
    private static class BadgeBrushes
    {
        /// <summary>
        /// Areas past the eighth wrap round the palette, so area 1 and area 9 share the first
        /// colour.
        /// </summary>
        public static readonly Brush[] Palette =
        [
            BrushFactory.FrozenRgb(0x3E, 0x7C, 0xC9),
            BrushFactory.FrozenRgb(0xC9, 0x5A, 0x3E),
            BrushFactory.FrozenRgb(0x4E, 0xA8, 0x5C),
            BrushFactory.FrozenRgb(0xB0, 0x8A, 0x2E),
            BrushFactory.FrozenRgb(0x8E, 0x5C, 0xB8),
            BrushFactory.FrozenRgb(0x2E, 0xA0, 0xA0),
            BrushFactory.FrozenRgb(0xC2, 0x4E, 0x8A),
            BrushFactory.FrozenRgb(0x6E, 0x7C, 0x8C),
        ];
    }
}
