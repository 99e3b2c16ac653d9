/*
 * Defines the JSON shape of one battle drop: the map, node, difficulty, rank, enemy formation and
 * fleets, and the ship received, with each key named in snake_case.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace KantaiCommsRoom.Core.Statistics;

public sealed record DropStatisticsData(
    [property: JsonPropertyName("map_area_id")] int MapAreaId,
    [property: JsonPropertyName("map_info_no")] int MapInfoNo,
    [property: JsonPropertyName("node_no")] int NodeNo,
    [property: JsonPropertyName("difficulty")] int Difficulty,
    [property: JsonPropertyName("battle_rank")] string BattleRank,
    [property: JsonPropertyName("enemy_formation")] int EnemyFormation,
    [property: JsonPropertyName("enemy_ship_ids_main")] IReadOnlyList<int> EnemyShipIdsMain,
    [property: JsonPropertyName("enemy_ship_ids_escort")] IReadOnlyList<int> EnemyShipIdsEscort,
    [property: JsonPropertyName("result_ship_id")] int? ResultShipId,
    [property: JsonPropertyName("owned_same_name_count_before")] int? OwnedSameNameCountBefore);
