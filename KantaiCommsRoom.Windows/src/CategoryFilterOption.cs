using System.Windows.Media;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// One filter chip of the ship and equipment lists. SortOrder holds the area number for sally
/// chips and the category id for equipment chips.
/// </summary>
public sealed class CategoryFilterOption : UiBindable
{
    private string name = string.Empty;
    private bool isSelected;

    /// <summary>
    /// Name and IsSelected can change after creation; the init-only properties below are fixed once
    /// built.
    /// </summary>
    public string Name
    {
        get => name;
        set => SetProperty(ref name, value);
    }

    public bool IsSelected
    {
        get => isSelected;
        set => SetProperty(ref isSelected, value);
    }

    public int SortOrder { get; init; }

    public int Count { get; init; }

    public int CategoryId { get; init; }

    public ImageSource? IconSource { get; init; }
}
