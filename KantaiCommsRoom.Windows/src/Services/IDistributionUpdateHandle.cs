namespace KantaiCommsRoom.Windows.Services;

/// <summary>
/// An update found by a check or left pending by an earlier download.
/// </summary>
internal interface IDistributionUpdateHandle
{
    /// <summary>
    /// The update's version as text.
    /// </summary>
    string VersionText { get; }
}
