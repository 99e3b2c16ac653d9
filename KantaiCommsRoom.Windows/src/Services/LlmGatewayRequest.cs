/*
 * Immutable records that carry a generation request's prompt, sampling and queueing options to the
 * gateway, and carry back a status with an optional value.
 */
namespace KantaiCommsRoom.Windows.Services;

public sealed record LlamaStartResult(bool Started, Uri BaseAddress, string Message);

internal sealed record LlmGatewayRequest(string OperationName, string Prompt)
{
    public string? SystemPrompt { get; init; }
    public double? Temperature { get; init; }
    public int? MaxTokens { get; init; }
    public TimeSpan? RequestTimeout { get; init; }
    public string? DuplicateKey { get; init; }
    public LlmGatewayQueuePolicy QueuePolicy { get; init; }
    /// <summary>
    /// Unless set at initialization, takes the gateway's shared default limit.
    /// </summary>
    public int MaxQueuedOrRunning { get; init; } = LlmGenerationGateway.DefaultMaxQueuedOrRunning;
    public LlmGatewayPriority Priority { get; init; }
}

internal readonly record struct LlmGatewayResult<T>(LlmGatewayStatus Status, T? Value)
{
    /// <summary>
    /// True only for Completed; every other status reports false.
    /// </summary>
    public bool Succeeded => Status == LlmGatewayStatus.Completed;
}
