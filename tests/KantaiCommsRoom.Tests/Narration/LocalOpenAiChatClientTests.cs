using KantaiCommsRoom.Core.Narration.Clients;
using KantaiCommsRoom.Tests.LocalServices;

namespace KantaiCommsRoom.Tests.Narration;

public sealed class LocalOpenAiChatClientTests
{
    [Fact]
    public async Task ReturnsTheServersReplyWithItsTokenCounts()
    {
        await using var server = await LocalServicesHost.StartAsync();
        using var httpClient = new HttpClient();
        var client = new LocalOpenAiChatClient(httpClient, server.BaseAddress);
        const string systemPrompt = "一文で答えてください。";
        const string prompt = "状況：第1艦隊が帰投\nセリフ:第1艦隊、帰投しました";

        var result = await client.CompleteWithMetricsAsync(prompt, systemPrompt: systemPrompt, maxTokens: 100);

        Assert.Contains("第1艦隊、帰投しました", result.Text);
        Assert.Equal(systemPrompt.Length + prompt.Length, result.PromptTokens);
        Assert.Equal(result.Text.Length, result.CompletionTokens);
        Assert.NotNull(result.Elapsed);
    }
}
