namespace KantaiCommsRoom.Core.Narration.Clients;

/// <summary>
/// One text completion from a language model. Null arguments leave the server's defaults.
/// </summary>
public interface ILlmClient
{
    /// <summary>
    /// Gives only the reply text. LocalOpenAiChatClient.CompleteWithMetricsAsync also returns token
    /// counts and time.
    /// </summary>
    Task<string> CompleteAsync(
        string prompt,
        CancellationToken cancellationToken = default,
        string? systemPrompt = null,
        double? temperature = null,
        int? maxTokens = null);
}
