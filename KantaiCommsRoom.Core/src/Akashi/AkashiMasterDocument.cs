namespace KantaiCommsRoom.Core.Akashi;

/// <summary>
/// The Akashi improvement master of the master-data set: per equipment, its recipes with the
/// weekdays and secretary ships that allow them and the cost of each star range.
/// </summary>
public sealed record AkashiMasterDocument
{
    public string DataVersion { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to an empty list, so a document without improvements enumerates to nothing instead
    /// of null.
    /// </summary>
    public IReadOnlyList<AkashiEquipment> AkashiImprovements { get; init; } = [];
}

public sealed record AkashiEquipment
{
    public int EquipmentId { get; init; }

    public IReadOnlyList<AkashiRecipe> Recipes { get; init; } = [];

    /// <summary>
    /// How far the data has been checked: "verified", "partial" or "needsReview".
    /// </summary>
    public AkashiReview? Review { get; init; }
}

/// <summary>
/// Status keeps the string as read; nothing here checks it against the three values.
/// </summary>
public sealed record AkashiReview(string Status);
