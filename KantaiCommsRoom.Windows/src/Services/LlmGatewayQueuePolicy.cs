namespace KantaiCommsRoom.Windows.Services;

/// <summary>
/// Queue is the first member, so it applies when a request sets no policy.
/// </summary>
internal enum LlmGatewayQueuePolicy
{
    /// <summary>Waits for its turn behind earlier requests, up to the request's queue cap.</summary>
    Queue,
    /// <summary>Refused with Busy whenever any request is queued or running.</summary>
    DropIfBusy
}
