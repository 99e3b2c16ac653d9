namespace KantaiCommsRoom.Windows.Services;

internal enum LlmGatewayPriority
{
    /// <summary>
    /// The value a request gets when it sets no priority.
    /// </summary>
    Normal,
    /// <summary>Dispatched before every waiting normal request.</summary>
    High
}
