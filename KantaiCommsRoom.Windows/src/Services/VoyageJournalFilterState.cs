namespace KantaiCommsRoom.Windows.Services;

/// <summary>
/// The sortie journal's filter, kept in the settings between runs. The text filters hold the
/// chosen option, "すべて" for none; the dates apply only to a custom range.
/// </summary>
public sealed record VoyageJournalFilterState
{
    public string Rank { get; init; } = VoyageJournalFilter.Any;
    public string Boss { get; init; } = VoyageJournalFilter.Any;
    public string Drop { get; init; } = VoyageJournalFilter.Any;
    public string Category { get; init; } = VoyageJournalFilter.Any;
    /// <summary>
    /// Has no initializer, so stored settings without it give the enum's zero value.
    /// </summary>
    public VoyageDateRange DateRange { get; init; }
    public DateTime? StartDate { get; init; }
    public DateTime? EndDate { get; init; }
    public string Map { get; init; } = VoyageJournalFilter.Any;
}
