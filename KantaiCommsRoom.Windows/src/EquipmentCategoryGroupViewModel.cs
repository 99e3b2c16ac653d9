/*
 * Immutable view model for one titled group of category filter chips, sorted by its Order value.
 */
namespace KantaiCommsRoom.Windows;

public sealed class EquipmentCategoryGroupViewModel
{
    public int Order { get; init; }

    public string Name { get; init; } = string.Empty;

    public IReadOnlyList<CategoryFilterOption> Chips { get; init; } = Array.Empty<CategoryFilterOption>();
}
