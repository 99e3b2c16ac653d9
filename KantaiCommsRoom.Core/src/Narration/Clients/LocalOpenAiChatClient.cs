/*
 * Sends one chat completion request to an OpenAI-compatible server and reads back the reply text
 * with its metrics. CompleteAsync calls CompleteWithMetricsAsync and drops the metrics, so both
 * take the same path: build a JSON body with an optional system message and the user message, post
 * it to the URI fixed at construction, throw on a non-success status, then read the first choice's
 * content and the usage counts.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace KantaiCommsRoom.Core.Narration.Clients;

/// <summary>
/// Client for an OpenAI-compatible chat completions server on this machine (llama.cpp's llama-server).
/// The base address is the server root; requests go to "v1/chat/completions" under it.
/// </summary>
public sealed class LocalOpenAiChatClient : ILlmClient
{
    private readonly HttpClient httpClient;
    private readonly Uri completionsUri;
    private readonly string model;

    public LocalOpenAiChatClient(HttpClient httpClient, Uri baseAddress, string model = "local")
    {
        this.httpClient = httpClient;
        BaseAddress = baseAddress;
        // Uri resolves the relative path against the base, so a base ending in /api/ gives
        // /api/v1/chat/completions, while /api without the trailing slash drops its last segment
        // and gives /v1/chat/completions.
        completionsUri = new Uri(baseAddress, "v1/chat/completions");
        this.model = model;
    }

    public Uri BaseAddress { get; }

    public async Task<string> CompleteAsync(
        string prompt,
        CancellationToken cancellationToken = default,
        string? systemPrompt = null,
        double? temperature = null,
        int? maxTokens = null)
    {
        var result = await CompleteWithMetricsAsync(prompt, cancellationToken, systemPrompt, temperature, maxTokens)
            .ConfigureAwait(false);
        return result.Text;
    }

    public async Task<LlmCompletionResult> CompleteWithMetricsAsync(
        string prompt,
        CancellationToken cancellationToken = default,
        string? systemPrompt = null,
        double? temperature = null,
        int? maxTokens = null)
    {
        var messages = new JsonArray();
        // A blank or whitespace system prompt adds no system message, and the array then holds the
        // user message alone.
        if (!string.IsNullOrWhiteSpace(systemPrompt))
        {
            messages.Add(new JsonObject { ["role"] = "system", ["content"] = systemPrompt });
        }

        messages.Add(new JsonObject { ["role"] = "user", ["content"] = prompt });
        var body = new JsonObject
        {
            ["model"] = model,
            ["messages"] = messages,
            ["stream"] = false
        };
        // Temperature and max_tokens are added only when a value is passed, so the body never
        // carries a JSON null for them.
        if (temperature is { } temperatureValue)
        {
            body["temperature"] = temperatureValue;
        }

        if (maxTokens is { } maxTokensValue)
        {
            body["max_tokens"] = maxTokensValue;
        }

        // The measured time covers the POST and reading the whole reply body, not the body
        // building above.
        var startedAt = Stopwatch.GetTimestamp();
        using var response = await httpClient.PostAsJsonAsync(completionsUri, body, cancellationToken)
            .ConfigureAwait(false);
        // A non-success status throws HttpRequestException before the body is read.
        response.EnsureSuccessStatusCode();
        var reply = await response.Content.ReadFromJsonAsync<JsonObject>(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("LLM の応答が空です。");
        var elapsed = Stopwatch.GetElapsedTime(startedAt);
        // Only the first choice is read; a reply with no choices, message or content throws
        // InvalidDataException, and GetValue throws if content is not a string.
        var text = reply["choices"]?[0]?["message"]?["content"]?.GetValue<string>()
            ?? throw new InvalidDataException("LLM の応答に本文がありません。");
        var usage = reply["usage"];
        // The text is trimmed; each token count stays null when usage or that field is missing.
        return new LlmCompletionResult(
            text.Trim(),
            usage?["prompt_tokens"]?.GetValue<int>(),
            usage?["completion_tokens"]?.GetValue<int>(),
            elapsed);
    }
}
