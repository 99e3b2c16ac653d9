namespace KantaiCommsRoom.Windows.Services;

/// <summary>
/// How a gateway call ended. Only Completed carries a generated value.
/// </summary>
internal enum LlmGatewayStatus
{
    /// <summary>
    /// First member, so a default LlmGatewayResult reads as Completed with a default Value.
    /// </summary>
    Completed,
    Duplicate,
    Busy,
    QueueFull,
    NoClient,
    TimedOutBeforeDispatch
}
