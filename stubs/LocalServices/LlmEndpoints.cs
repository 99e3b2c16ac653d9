// Stand-in for the local llama-server's OpenAI-style API: the chat reply is built from the prompt.
using System.Text.Json.Nodes;

namespace KantaiCommsRoom.LocalServices;

/// <summary>
/// llama-server's OpenAI-compatible chat API. The reply acknowledges the last line of the user's prompt
/// that says something, cut to max_tokens characters; usage counts one token per character.
/// </summary>
internal static class LlmEndpoints
{
    public const string ModelId = "local-stand-in";

    public static void Map(WebApplication app)
    {
        app.MapGet("/v1/models", () => Results.Json(new
        {
            @object = "list",
            data = new[] { new { id = ModelId, @object = "model" } }
        }));

        app.MapPost("/v1/chat/completions", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body) ?? new JsonObject();
            var messages = body["messages"]?.AsArray() ?? [];
            var promptLength = messages.Sum(message => message?["content"]?.GetValue<string>().Length ?? 0);
            var userText = messages.LastOrDefault(message => message?["role"]?.GetValue<string>() == "user")
                ?["content"]?.GetValue<string>() ?? string.Empty;
            var reply = BuildReply(userText, body["max_tokens"]?.GetValue<int>());
            return Results.Json(new
            {
                id = "chatcmpl-stand-in",
                @object = "chat.completion",
                model = ModelId,
                choices = new[]
                {
                    new { index = 0, finish_reason = "stop", message = new { role = "assistant", content = reply } }
                },
                usage = new
                {
                    prompt_tokens = promptLength,
                    completion_tokens = reply.Length,
                    total_tokens = promptLength + reply.Length
                }
            });
        });
    }

    internal static string BuildReply(string prompt, int? maxTokens)
    {
        // An empty cue such as "セリフ:" is skipped, and a "label：" in front of the line is dropped.
        var lastLine = prompt.Replace('\r', '\n')
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .LastOrDefault(line => !line.EndsWith(':') && !line.EndsWith('：')) ?? string.Empty;
        var labelEnd = lastLine.IndexOfAny([':', '：']);
        if (labelEnd is > 0 and <= 8)
        {
            lastLine = lastLine[(labelEnd + 1)..].Trim();
        }

        var reply = $"了解、{lastLine}";
        return maxTokens is > 0 && reply.Length > maxTokens.Value ? reply[..maxTokens.Value] : reply;
    }
}
