namespace KantaiCommsRoom.Core.Akashi;

/// <summary>
/// One way to improve an equipment. Each condition allows it on its weekdays (0 = Sunday) with one
/// of its secretary ships; an empty secretary list allows any ship.
/// </summary>
public sealed record AkashiRecipe
{
    public IReadOnlyList<AkashiRecipeCondition> Conditions { get; init; } = [];

    /// <summary>
    /// Set when the recipe turns the equipment into this id at ★max; null when it only improves.
    /// </summary>
    public int? ConvertToEquipmentId { get; init; }

    public AkashiRecipeCost? Cost { get; init; }
}

public sealed record AkashiRecipeCondition
{
    /// <summary>
    /// 0 to 6 with 0 as Sunday, the same numbering as DayOfWeek.
    /// </summary>
    public IReadOnlyList<int> Weekdays { get; init; } = [];

    public IReadOnlyList<int> SecretaryShipIds { get; init; } = [];
}

/// <summary>
/// The cost of the star ranges ★0-5, ★6-9 and the conversion at ★max; a range the recipe lacks is
/// null.
/// </summary>
public sealed record AkashiRecipeCost
{
    public AkashiStage? Star0to5 { get; init; }

    public AkashiStage? Star6to9 { get; init; }

    public AkashiStage? StarMax { get; init; }
}

/// <summary>
/// Development materials and improvement materials (screws), normal and certain, plus the
/// equipment and use items consumed; AtStar limits an item to one star level.
/// </summary>
public sealed record AkashiStage
{
    public int DevMat { get; init; }

    public int DevMatCertain { get; init; }

    public int Screw { get; init; }

    public int ScrewCertain { get; init; }

    public IReadOnlyList<AkashiConsumeEquipment> ConsumeEquipments { get; init; } = [];

    public IReadOnlyList<AkashiConsumeItem> ConsumeItems { get; init; } = [];
}

public sealed record AkashiConsumeEquipment(int EquipmentId, int Count);

/// <summary>
/// A null AtStar consumes the item at every star level of its range; a value limits it to that one
/// level.
/// </summary>
public sealed record AkashiConsumeItem(int UseItemId, int Count, int? AtStar = null);
