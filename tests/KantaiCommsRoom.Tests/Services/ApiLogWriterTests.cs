using System.Text.Json;
using KantaiCommsRoom.Windows.Services;

namespace KantaiCommsRoom.Tests.Services;

public sealed class ApiLogWriterTests : IDisposable
{
    private static readonly DateTimeOffset At = new(2026, 12, 13, 12, 0, 0, TimeSpan.FromHours(9));
    private readonly string directory = Path.Combine(Path.GetTempPath(), "kcr-api-log-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(directory, recursive: true);

    [Fact]
    public async Task EachResponseIsOneLineInTheFileOfItsDay()
    {
        await using (var writer = new ApiLogWriter(directory))
        {
            writer.Write(At, "https://game.example/kcsapi/api_port/port?api_token=x", "api_verno=1", "svdata={\"api_result\":1}");
            writer.Enqueue(At.AddMinutes(1), "https://game.example/kcsapi/api_get_member/deck", string.Empty, () => "svdata={}");
            writer.Write(At.AddDays(1), "https://game.example/kcsapi/api_req_map/start", string.Empty, "svdata={\"api_data\":{}}");
            await writer.FlushAsync();
        }

        var firstDay = ReadLines(At);
        var nextDay = ReadLines(At.AddDays(1));

        Assert.Equal(new[] { "api_port_port", "api_get_member_deck" }, firstDay.Select(line => line.GetProperty("Route").GetString()));
        Assert.Equal("api_verno=1", firstDay[0].GetProperty("RequestBody").GetString());
        Assert.Equal(JsonValueKind.Null, firstDay[1].GetProperty("RequestBody").ValueKind);
        Assert.Equal("svdata={}", firstDay[1].GetProperty("ResponseBody").GetString());
        var route = Assert.Single(nextDay).GetProperty("Route").GetString();
        Assert.Equal("api_req_map_start", route);
        Assert.True(firstDay[0].GetProperty("Sequence").GetInt32() < firstDay[1].GetProperty("Sequence").GetInt32());
        Assert.True(firstDay[1].GetProperty("Sequence").GetInt32() < nextDay[0].GetProperty("Sequence").GetInt32());
    }

    private JsonElement[] ReadLines(DateTimeOffset day) =>
        File.ReadAllLines(Path.Combine(directory, $"api-{day.ToLocalTime():yyyyMMdd}.jsonl"))
            .Select(line => JsonDocument.Parse(line).RootElement)
            .ToArray();
}
