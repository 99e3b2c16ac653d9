namespace KantaiCommsRoom.Windows.Services;

/// <summary>
/// A status line and the overall percentage (0-100) of the LLM setup.
/// </summary>
public sealed record LlamaSetupProgress(string Message, double Percent);

/// <summary>
/// The installed GGUF model, the optional draft model, and the llama.cpp release tag.
/// </summary>
public sealed record LlamaSetupResult(string ModelPath, string? DraftModelPath, string LlamaReleaseTag);
