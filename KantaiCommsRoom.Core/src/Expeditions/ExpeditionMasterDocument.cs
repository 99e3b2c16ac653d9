namespace KantaiCommsRoom.Core.Expeditions;

/// <summary>
/// The expedition master of the master-data set: rewards and success conditions per expedition,
/// which the game's own mission list does not carry.
/// </summary>
public sealed record ExpeditionMasterDocument
{
    public string DataVersion { get; init; } = string.Empty;

    /// <summary>
    /// Empty, not null, when the document sets nothing.
    /// </summary>
    public IReadOnlyList<ExpeditionMasterRecord> Expeditions { get; init; } = [];
}
