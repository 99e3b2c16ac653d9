using System.Text.Json.Serialization;

namespace KantaiCommsRoom.Core.Statistics;

/// <summary>
/// One equipment development; ResultName is null for a failure.
/// </summary>
public sealed record DevelopmentStatisticsData(
    [property: JsonPropertyName("fuel")] int Fuel,
    [property: JsonPropertyName("ammo")] int Ammo,
    [property: JsonPropertyName("steel")] int Steel,
    [property: JsonPropertyName("bauxite")] int Bauxite,
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("result_name")] string? ResultName);
