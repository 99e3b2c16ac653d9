namespace KantaiCommsRoom.Windows;

/// <summary>
/// The sortie journal's date filter; AllDates is the default.
/// </summary>
public enum VoyageDateRange
{
    AllDates,
    Today,
    Last3Days,
    Last7Days,
    Last30Days,
    /// <summary>
    /// Only Custom enables the start and end date pickers in the journal window.
    /// </summary>
    Custom,
}
