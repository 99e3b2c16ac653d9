namespace KantaiCommsRoom.Core.Narration.Clients;

/// <summary>
/// The reply text with the server's token counts and the round-trip time; a metric the server did not
/// report stays null.
/// </summary>
public sealed record LlmCompletionResult(
    string Text,
    int? PromptTokens,
    int? CompletionTokens,
    TimeSpan? Elapsed);
