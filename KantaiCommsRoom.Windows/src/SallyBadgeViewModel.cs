using System.Windows.Media;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// One sally-area badge: the area's name and, once the game has drawn it, its plate image.
/// </summary>
public sealed class SallyBadgeViewModel
{
    public string DisplayName { get; init; } = string.Empty;

    public ImageSource? PlateSource { get; init; }

    /// <summary>
    /// Lists and text bindings that fall back to ToString show the name.
    /// </summary>
    public override string ToString() => DisplayName;

    /// <summary>
    /// One badge per distinct tagged area, in area order; untagged (0 or below) areas give none. A
    /// tag without a known name is shown by its number.
    /// </summary>
    public static IReadOnlyList<SallyBadgeViewModel> FromAreas(
        IEnumerable<int> areas,
        ISallyAreaLabelResolver? labelResolver = null,
        Func<int, ImageSource?>? plateSourceResolver = null)
    {
        // With no resolver given, the shared default instance is used.
        labelResolver ??= DefaultSallyAreaLabelResolver.Instance;
        return areas
            .Where(area => area > 0)
            .Distinct()
            .Order()
            .Select(area =>
            {
                // A null or blank name falls back to the tag number, so area 3 shows as 札3.
                string name = labelResolver.GetDisplayName(area);
                return new SallyBadgeViewModel
                {
                    DisplayName = string.IsNullOrWhiteSpace(name) ? $"札{area}" : name,
                    PlateSource = plateSourceResolver?.Invoke(area),
                };
            })
            .ToArray();
    }
}
