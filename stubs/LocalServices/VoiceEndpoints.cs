// Stand-in for the battle voice (TTS) server: a WAV whose length follows the text.
using System.Text;
using System.Text.Json.Nodes;

namespace KantaiCommsRoom.LocalServices;

/// <summary>
/// The voice server's speech endpoint: a 16 kHz mono 16-bit WAV of a soft tone, 80 ms per character of
/// the input.
/// </summary>
internal static class VoiceEndpoints
{
    public const int SampleRate = 16000;

    public static void Map(WebApplication app)
    {
        app.MapPost("/v1/audio/speech", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body) ?? new JsonObject();
            var text = body["input"]?.GetValue<string>() ?? string.Empty;
            return Results.Bytes(BuildWav(text), "audio/wav");
        });
    }

    internal static byte[] BuildWav(string text)
    {
        var milliseconds = text.Length * 80;
        var sampleCount = SampleRate * milliseconds / 1000;
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream, Encoding.ASCII);
        writer.Write("RIFF"u8);
        writer.Write(36 + sampleCount * 2);
        writer.Write("WAVE"u8);
        writer.Write("fmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(SampleRate);
        writer.Write(SampleRate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(sampleCount * 2);
        for (var index = 0; index < sampleCount; index++)
        {
            writer.Write((short)(Math.Sin(2 * Math.PI * 440 * index / SampleRate) * 3000));
        }

        writer.Flush();
        return stream.ToArray();
    }
}
