namespace KantaiCommsRoom.Windows.Services;

/// <summary>
/// The sortie journal's filter, kept in the settings between runs.
/// </summary>
public sealed record VoyageJournalFilterState;
