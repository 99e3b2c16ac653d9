/*
 * Defines the JSON shape of one construction result, mapping each property to a snake_case key
 * through System.Text.Json attributes.
 */
using System.Text.Json.Serialization;

namespace KantaiCommsRoom.Core.Statistics;

/// <summary>
/// Keeps the resource and result fields of the candidate record but carries no record id,
/// observation time or headquarters level; SecretaryShipId may be null.
/// </summary>
public sealed record ConstructionStatisticsData(
    [property: JsonPropertyName("fuel")] int Fuel,
    [property: JsonPropertyName("ammo")] int Ammo,
    [property: JsonPropertyName("steel")] int Steel,
    [property: JsonPropertyName("bauxite")] int Bauxite,
    [property: JsonPropertyName("development_material")] int DevelopmentMaterial,
    [property: JsonPropertyName("large_construction")] bool LargeConstruction,
    [property: JsonPropertyName("secretary_ship_id")] int? SecretaryShipId,
    [property: JsonPropertyName("result_ship_id")] int ResultShipId,
    [property: JsonPropertyName("owned_same_name_count_before")] int OwnedSameNameCountBefore);
