using System.Net.Http;
using System.Net.Http.Json;
using KantaiCommsRoom.Windows.Services;

namespace KantaiCommsRoom.Windows.BattleVoice;

/// <summary>
/// Writes battle lines with the LLM (through the generation gateway) and turns text into speech with
/// the local ONNX voice server's HTTP API. When the LLM is off, a line request starts it once through
/// ensureLlmStartedAsync and tries again. The voice server is the one KCR_BATTLE_VOICE_URL names, or
/// the local one the service manager starts on the default port.
/// </summary>
internal sealed class OnnxHttpBattleVoiceBackend
{
    public const string ServerUrlEnvironmentVariable = "KCR_BATTLE_VOICE_URL";
    public const int DefaultPort = 18765;

    private static readonly string? ExternalServerUrl = Environment.GetEnvironmentVariable(ServerUrlEnvironmentVariable);

    internal const string LineSystemPrompt = "艦隊の女性士官のセリフ本文だけを日本語1文で出力してください。25文字程度。説明・引用符・絵文字・改行は禁止。";

    private readonly LlmGenerationGateway generationGateway;
    private readonly Uri serverAddress;
    private readonly Func<CancellationToken, Task<bool>> ensureLlmStartedAsync;
    private readonly HttpClient httpClient = new();

    public OnnxHttpBattleVoiceBackend(
        LlmGenerationGateway generationGateway,
        Uri? serverAddress,
        Func<CancellationToken, Task<bool>> ensureLlmStartedAsync)
    {
        this.generationGateway = generationGateway;
        this.serverAddress = serverAddress ?? DefaultServerAddress;
        this.ensureLlmStartedAsync = ensureLlmStartedAsync;
    }

    public static Uri DefaultServerAddress { get; } = string.IsNullOrWhiteSpace(ExternalServerUrl)
        ? new Uri($"http://127.0.0.1:{DefaultPort}/")
        : new Uri(ExternalServerUrl);

    public static bool UsesExternalServer => !string.IsNullOrWhiteSpace(ExternalServerUrl);

    /// <summary>
    /// A spoken line for the situation, or null when the LLM gave none in time.
    /// </summary>
    public async Task<string?> GenerateLineAsync(string situation, string tone, CancellationToken cancellationToken)
    {
        var request = new LlmGatewayRequest(
            "battle-voice",
            $"戦況：{situation}\n口調：{tone}\nセリフ:")
        {
            SystemPrompt = LineSystemPrompt,
            Temperature = 0.9,
            MaxTokens = 48,
            RequestTimeout = TimeSpan.FromSeconds(10),
            Priority = LlmGatewayPriority.High,
            MaxQueuedOrRunning = 4
        };
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var generated = await generationGateway.CompleteAsync(request, cancellationToken).ConfigureAwait(false);
            if (generated.Succeeded)
            {
                var line = VoiceLineSanitizer.Sanitize(generated.Value, false);
                return string.IsNullOrWhiteSpace(line) ? null : line;
            }

            if (generated.Status != LlmGatewayStatus.NoClient ||
                attempt > 0 ||
                !await ensureLlmStartedAsync(cancellationToken).ConfigureAwait(false))
            {
                return null;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the WAV bytes. The tone picks the voice style; effect "none" asks for a clean voice
    /// instead of the radio filter.
    /// </summary>
    public async Task<byte[]> SynthesizeAsync(string text, string tone, string? effect, CancellationToken cancellationToken)
    {
        using var response = await httpClient.PostAsJsonAsync(
            new Uri(serverAddress, "v1/audio/speech"),
            new
            {
                model = "irodori-tts",
                input = text,
                voice = tone,
                effect = effect ?? "radio",
                response_format = "wav"
            },
            cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
    }
}
