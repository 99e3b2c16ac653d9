namespace KantaiCommsRoom.Windows.Services;

/// <summary>
/// Creates the update client for one feed; a null or blank channel keeps the client's own
/// default.
/// </summary>
internal interface IDistributionUpdateClientFactory
{
    /// <summary>
    /// Each client serves one feed, so a different feed or channel needs another call.
    /// </summary>
    IDistributionUpdateClient Create(Uri sourceUri, string? explicitChannel);
}
