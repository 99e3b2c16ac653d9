/*
 * Turns each successful game response into a change to the sortie journal, held as immutable
 * records that are rebuilt with `with` and returned in a VoyageJournalUpdate. Apply parses the
 * body, then dispatches to Start or Next by route name, or otherwise to Battle, Result or Port by
 * response kind. Each of these reads and replaces the shared active voyage. State carried between
 * calls links them: Port stores the combined-fleet flag that a later Start uses to record an
 * escort, and the enemy formation and ship ids captured when a battle opens are reused by the
 * following Result. Battle needs an earlier node and Result an earlier battle; otherwise they
 * change nothing.
 */
using System.Globalization;
using System.Text.Json;
using KantaiCommsRoom.Core.Browser;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.Security.Sanitizer;
using KantaiCommsRoom.Core.Statistics;

namespace KantaiCommsRoom.Core.Kancolle.Parsers;

/// <summary>
/// Builds the sortie journal from the game's responses: map start opens a voyage with its first
/// node, next adds a node, a battle response adds the node's battle (or extends it with the night
/// part), the battle result fills in rank, drop, MVPs and experience, and the port closes the
/// voyage. It holds the voyage under way; call it from one thread at a time.
/// </summary>
public sealed partial class VoyageJournalBuilder
{
    /// <summary>
    /// Removed from the start of a body before parsing; a body without it is parsed as it is.
    /// </summary>
    private const string ResponsePrefix = "svdata=";
    private const string InProgressStatus = "出撃中";
    private const string ReturnedStatus = "帰投";
    private const string CutOffStatus = "中断";

    /// <summary>
    /// The open voyage, or null between a close and the next map start; Close is the only method
    /// that sets it back to null.
    /// </summary>
    private VoyageRecord? active;
    /// <summary>
    /// The last api_combined_flag seen at port; it stays zero until a port response arrives, so no
    /// escort is recorded before then.
    /// </summary>
    private int combinedFleetType;
    /// <summary>
    /// Set when a node's battle is opened and read again by Result for the drop candidate. They
    /// keep their values across nodes until the next battle opens.
    /// </summary>
    private int enemyFormation;
    private IReadOnlyList<int> enemyShipIdsMain = [];
    private IReadOnlyList<int> enemyShipIdsEscort = [];

    /// <summary>
    /// Applies one response with the battle segment it carried, as journal records (null and empty
    /// for a response without one).
    /// </summary>
    public VoyageJournalUpdate Apply(
        ResponseClassification classification,
        string body,
        DateTimeOffset receivedAt,
        SanitizedGameRequest? request,
        VoyageBattleSegmentRecord? segment,
        IReadOnlyList<VoyageBattleEventRecord> segmentEvents,
        HarborSnapshot? snapshot)
    {
        // The document is disposed when Apply returns, so every value is copied out as numbers and
        // strings first.
        using var document = TryParse(body);
        // Failed results, bodies that cannot be parsed, and a missing or non-object api_data all
        // leave the journal unchanged.
        if (document is null
            || !document.RootElement.TryGetProperty("api_data", out var data)
            || data.ValueKind != JsonValueKind.Object)
        {
            return VoyageJournalUpdate.None;
        }

        // Route names are matched first, so map start and next never reach the kind switch.
        return classification.RouteName switch
        {
            "api_req_map/start" => Start(data, receivedAt, request, snapshot),
            "api_req_map/next" => Next(data, receivedAt, request, snapshot),
            _ => classification.Kind switch
            {
                KancolleResponseKind.Battle or KancolleResponseKind.NightBattle or KancolleResponseKind.LdaStart =>
                    Battle(data, receivedAt, segment, segmentEvents),
                KancolleResponseKind.BattleResult => Result(data, receivedAt, snapshot),
                KancolleResponseKind.Port => Port(data, receivedAt, snapshot),
                _ => VoyageJournalUpdate.None,
            },
        };
    }

    private VoyageJournalUpdate Start(JsonElement data, DateTimeOffset receivedAt, SanitizedGameRequest? request, HarborSnapshot? snapshot)
    {
        // A new sortie while one is still open means its return to port was not seen.
        var cutOff = active is null ? null : Close(active, receivedAt, CutOffStatus, null);
        // The fleet defaults to 1 when there is no request, or when api_deck_id is missing or not
        // positive.
        var fleetId = request is not null && request.TryGetInt("api_deck_id", out var deckId) && deckId > 0 ? deckId : 1;
        var area = Int(data, "api_maparea_id");
        var map = Int(data, "api_mapinfo_no");
        // The escort is taken from fleet 2 only for a sortie of fleet 1 while the last port
        // reported a combined fleet.
        var escort = fleetId == 1 && combinedFleetType > 0 ? ShipsOf(snapshot, 2) : [];
        // The voyage id is the UTC receive time down to the millisecond, as 17 digits. The first
        // node is read from the start response itself.
        var voyage = new VoyageRecord(
            receivedAt.ToUniversalTime().ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture),
            receivedAt,
            null,
            area,
            map,
            $"{area}-{map}",
            fleetId,
            InProgressStatus,
            null,
            null,
            string.Empty,
            ShipsOf(snapshot, fleetId),
            escort,
            null,
            null,
            [ReadNode(data, 1, receivedAt, area, map)],
            []);
        active = WithSummary(voyage);
        // A voyage that was cut off is returned as the completed one next to the new active
        // voyage. It was closed without a snapshot, so its ending fleets are null.
        return new VoyageJournalUpdate(true, active, cutOff, null);
    }

    private VoyageJournalUpdate Next(JsonElement data, DateTimeOffset receivedAt, SanitizedGameRequest? request, HarborSnapshot? snapshot)
    {
        if (active is null)
        {
            // Started before the app saw the map start: the voyage is opened from this node on.
            return Start(data, receivedAt, request, snapshot);
        }

        // The new node is numbered one past the current count, e.g. a voyage with two nodes gets
        // node 3.
        var node = ReadNode(data, active.Nodes.Count + 1, receivedAt, active.MapAreaId, active.MapInfoNo);
        active = WithSummary(active with { Nodes = [.. active.Nodes, node] });
        return new VoyageJournalUpdate(true, active, null, null);
    }

    /// <summary>
    /// Attaches a battle response to the last node reached; it is ignored when no voyage or node is
    /// open.
    /// </summary>
    private VoyageJournalUpdate Battle(
        JsonElement data,
        DateTimeOffset receivedAt,
        VoyageBattleSegmentRecord? segment,
        IReadOnlyList<VoyageBattleEventRecord> segmentEvents)
    {
        var node = active?.Nodes.LastOrDefault();
        if (active is null || node is null)
        {
            return VoyageJournalUpdate.None;
        }

        // Looked up by the last node's sequence; null means no battle response has been seen at
        // this node yet.
        var battle = active.Battles.LastOrDefault(item => item.NodeSequence == node.Sequence);
        if (battle is null)
        {
            // The first battle response at a node opens its battle; a night battle that follows
            // extends it.
            enemyFormation = FormationAt(data, 1);
            enemyShipIdsMain = EnemyShipIds(data, "api_ship_ke");
            enemyShipIdsEscort = EnemyShipIds(data, "api_ship_ke_combined");
            var formation = FormationName(enemyFormation);
            // The battle id is the voyage id plus "-" and the node sequence, e.g. "-3" for the
            // third node, so it is unique within one voyage.
            battle = new VoyageBattleRecord(
                $"{active.VoyageId}-{node.Sequence}",
                node.Sequence,
                receivedAt,
                null,
                node.IsBoss,
                null,
                formation,
                null,
                null,
                null,
                null,
                null,
                AirBaseSummary(data),
                0,
                0,
                [],
                []);
            // The node is updated in step so it points to its battle and shows the enemy
            // formation; it is written back into Nodes below.
            node = node with { BattleId = battle.BattleId, FormationText = formation };
        }

        // A segment replaces any earlier one with the same SegmentId, events included, so a
        // segment that arrives twice is not counted twice.
        if (segment is not null)
        {
            battle = battle with
            {
                Segments = [.. battle.Segments.Where(item => item.SegmentId != segment.SegmentId), segment],
                Events = [.. battle.Events.Where(item => item.SegmentId != segment.SegmentId), .. segmentEvents],
            };
        }

        // Both lists drop the old entry and append the new one. This keeps the current node and
        // battle last, where Battle and Result look them up.
        active = WithSummary(active with
        {
            Nodes = [.. active.Nodes.Where(item => item.Sequence != node.Sequence), node],
            Battles = [.. active.Battles.Where(item => item.BattleId != battle.BattleId), battle],
        });
        return new VoyageJournalUpdate(true, active, null, null);
    }

    /// <summary>
    /// Completes the last battle of the voyage with the result; nothing changes when no battle has
    /// been opened.
    /// </summary>
    private VoyageJournalUpdate Result(JsonElement data, DateTimeOffset receivedAt, HarborSnapshot? snapshot)
    {
        var battle = active?.Battles.LastOrDefault();
        if (active is null || battle is null)
        {
            return VoyageJournalUpdate.None;
        }

        var rank = Text(data, "api_win_rank");
        int? dropShipId = null;
        string? dropName = null;
        // A drop is read only when api_get_ship is an object; otherwise both drop fields stay
        // null.
        if (data.TryGetProperty("api_get_ship", out var ship) && ship.ValueKind == JsonValueKind.Object)
        {
            dropShipId = Int(ship, "api_ship_id");
            dropName = Text(ship, "api_ship_name");
        }

        // EnemyFleetName keeps its earlier value only when api_enemy_info is absent. MVPs are
        // matched by slot in the starting fleets, so a value with no ship in that slot, such as
        // -1, gives null.
        battle = battle with
        {
            EndedAt = receivedAt,
            ResultRank = rank,
            DropName = dropName,
            EnemyFleetName = data.TryGetProperty("api_enemy_info", out var enemy) ? Text(enemy, "api_deck_name") : battle.EnemyFleetName,
            MvpShipName = SlotName(active.StartingFleet, Int(data, "api_mvp")),
            MvpEscortShipName = SlotName(active.StartingEscortFleet, Int(data, "api_mvp_combined")),
            HeadquartersExperienceGained = Int(data, "api_get_exp"),
            ExtraOperationSenka = Int(data, "api_get_exmap_rate"),
        };
        var battles = active.Battles.Select(item => item.BattleId == battle.BattleId ? battle : item).ToArray();
        // The voyage's DropName lists every battle's drop so far in battle order, joined with "、",
        // or is null when there is none. ResultRank below is overwritten, so it holds the latest
        // rank.
        var drops = battles.Select(item => item.DropName).Where(name => !string.IsNullOrWhiteSpace(name)).ToArray();
        active = WithSummary(active with
        {
            Battles = battles,
            ResultRank = rank,
            DropName = drops.Length == 0 ? null : string.Join("、", drops),
        });

        var node = active.Nodes.FirstOrDefault(item => item.Sequence == battle.NodeSequence);
        var headquartersLevel = Int(data, "api_member_lv");
        // The candidate id is "drop:" plus the Unix milliseconds of the receive time. The
        // headquarters level falls back to the snapshot when the response gives zero or none. The
        // gauge rank is 0 when the snapshot has no gauge for this map.
        var candidate = new DropStatisticsCandidate(
            $"drop:{receivedAt.ToUnixTimeMilliseconds()}",
            receivedAt,
            headquartersLevel > 0 ? headquartersLevel : snapshot?.Admiral.Level,
            active.MapAreaId,
            active.MapInfoNo,
            node?.NodeNo ?? 0,
            snapshot?.MapGauges.FirstOrDefault(gauge => gauge.AreaId == active.MapAreaId && gauge.MapNo == active.MapInfoNo)?.SelectedRank ?? 0,
            rank ?? string.Empty,
            enemyFormation,
            enemyShipIdsMain,
            enemyShipIdsEscort,
            dropShipId,
            dropName);
        return new VoyageJournalUpdate(true, active, null, candidate);
    }

    private VoyageJournalUpdate Port(JsonElement data, DateTimeOffset receivedAt, HarborSnapshot? snapshot)
    {
        // The flag is stored before the active check, so a port response seen outside a sortie
        // still prepares the next Start.
        combinedFleetType = Int(data, "api_combined_flag");
        if (active is null)
        {
            return VoyageJournalUpdate.None;
        }

        // Returning to port records the snapshot's fleets as the ending state and leaves no active
        // voyage.
        var completed = Close(active, receivedAt, ReturnedStatus, snapshot);
        return new VoyageJournalUpdate(true, null, completed, null);
    }

    /// <summary>
    /// Clears the active voyage and returns the closed copy. Ending fleets are null without a
    /// snapshot, and the ending escort is read only if the voyage started with one.
    /// </summary>
    private VoyageRecord Close(VoyageRecord voyage, DateTimeOffset endedAt, string status, HarborSnapshot? snapshot)
    {
        active = null;
        return WithSummary(voyage with
        {
            EndedAt = endedAt,
            Status = status,
            EndingFleet = snapshot is null ? null : ShipsOf(snapshot, voyage.FleetId),
            EndingEscortFleet = snapshot is null || voyage.StartingEscortFleet.Count == 0 ? null : ShipsOf(snapshot, 2),
        });
    }

    /// <summary>
    /// For example "2戦 S/A ボス到達 ドロップ: 雪風", or "戦闘なし".
    /// </summary>
    private static VoyageRecord WithSummary(VoyageRecord voyage)
    {
        if (voyage.Battles.Count == 0)
        {
            return voyage with { Summary = "戦闘なし" };
        }

        var parts = new List<string> { $"{voyage.Battles.Count}戦" };
        // Only battles that already have a result add a rank, so a voyage with one unfinished
        // battle reads "1戦".
        var ranks = voyage.Battles.Select(battle => battle.ResultRank).Where(rank => !string.IsNullOrWhiteSpace(rank)).ToArray();
        if (ranks.Length > 0)
        {
            parts.Add(string.Join("/", ranks));
        }
        if (voyage.Battles.Any(battle => battle.IsBoss))
        {
            parts.Add("ボス到達");
        }
        if (!string.IsNullOrWhiteSpace(voyage.DropName))
        {
            parts.Add($"ドロップ: {voyage.DropName}");
        }
        return voyage with { Summary = string.Join(" ", parts) };
    }

    private static VoyageNodeRecord ReadNode(JsonElement data, int sequence, DateTimeOffset observedAt, int area, int map)
    {
        var nodeNo = Int(data, "api_no");
        var eventId = Int(data, "api_event_id");
        var eventKindId = Int(data, "api_event_kind");
        var bossCell = Int(data, "api_bosscell_no");
        // The letter comes from the catalog; a node missing from it shows its number, e.g. node 7
        // becomes "7", and a node number of 0 or less has no letter. A node counts as the boss
        // when api_event_id is 5 or when the node matches a positive api_bosscell_no.
        return new VoyageNodeRecord(
            sequence,
            observedAt,
            nodeNo,
            nodeNo <= 0 ? null : MapNodeLetterCatalog.Current.Resolve(area, map, nodeNo) ?? nodeNo.ToString(CultureInfo.InvariantCulture),
            EventKindText(eventId, eventKindId),
            eventId,
            eventKindId,
            Int(data, "api_color_no"),
            eventId == 5 || (bossCell > 0 && bossCell == nodeNo),
            Int(data, "api_next"),
            null,
            null,
            ResourceText(data));
    }

    /// <summary>
    /// The node event as text; events the journal does not name show as "event id/kind".
    /// </summary>
    private static string EventKindText(int eventId, int eventKindId) => eventId switch
    {
        4 or 5 when eventKindId == 4 => "航空戦",
        4 or 5 when eventKindId == 6 => "長距離空襲戦",
        4 => "通常戦闘",
        5 => "ボス戦闘",
        2 => "資源獲得",
        3 => "渦潮",
        6 when eventKindId == 2 => "能動分岐",
        7 when eventKindId == 0 => "航空偵察",
        7 => "航空戦",
        8 => "船団護衛成功",
        9 => "揚陸地点",
        10 => "長距離空襲戦",
        _ => $"event {eventId}/{eventKindId}",
    };

    /// <summary>
    /// Materials picked up (api_itemget) and lost to a maelstrom (api_happening), e.g. "燃料 +40".
    /// </summary>
    private static string? ResourceText(JsonElement data)
    {
        var parts = new List<string>();
        if (data.TryGetProperty("api_itemget", out var itemGet))
        {
            // api_itemget may be an array or a single object. Both are handled as a list, and
            // entries that are not objects are skipped.
            var items = itemGet.ValueKind == JsonValueKind.Array ? itemGet.EnumerateArray().ToArray() : [itemGet];
            foreach (var item in items.Where(item => item.ValueKind == JsonValueKind.Object))
            {
                var name = Text(item, "api_name");
                // A missing or blank name falls back to the material name looked up by api_id.
                parts.Add($"{(string.IsNullOrWhiteSpace(name) ? MaterialName(Int(item, "api_id")) : name)} +{Int(item, "api_getcount")}");
            }
        }
        if (data.TryGetProperty("api_happening", out var happening) && happening.ValueKind == JsonValueKind.Object)
        {
            // Maelstrom losses carry a minus sign, e.g. api_mst_id 2 with api_count 10 gives "弾薬
            // -10".
            parts.Add($"{MaterialName(Int(happening, "api_mst_id"))} -{Int(happening, "api_count")}");
        }
        return parts.Count == 0 ? null : string.Join(" / ", parts);
    }

    /// <summary>
    /// An id outside the table shows as "資源" plus the id, e.g. 9 gives "資源9".
    /// </summary>
    private static string MaterialName(int id) => id switch
    {
        1 => "燃料",
        2 => "弾薬",
        3 => "鋼材",
        4 => "ボーキサイト",
        5 => "高速建造材",
        6 => "高速修復材",
        7 => "開発資材",
        8 => "改修資材",
        _ => $"資源{id}",
    };

    /// <summary>
    /// Numbers outside the table, including the 0 that FormationAt returns for missing data, give
    /// null.
    /// </summary>
    private static string? FormationName(int formation) => formation switch
    {
        1 => "単縦陣",
        2 => "複縦陣",
        3 => "輪形陣",
        4 => "梯形陣",
        5 => "単横陣",
        6 => "警戒陣",
        11 => "第一警戒航行序列",
        12 => "第二警戒航行序列",
        13 => "第三警戒航行序列",
        14 => "第四警戒航行序列",
        _ => null,
    };

    /// <summary>
    /// api_formation is [own, enemy, engagement]; the game sends the formations as numbers or as
    /// numeric strings.
    /// </summary>
    private static int FormationAt(JsonElement data, int index)
    {
        // A missing, non-array or too-short api_formation gives 0.
        if (!data.TryGetProperty("api_formation", out var formation)
            || formation.ValueKind != JsonValueKind.Array
            || formation.GetArrayLength() <= index)
        {
            return 0;
        }
        return AsInt(formation[index]);
    }

    /// <summary>
    /// Entries are read with AsInt and only positive ids are kept; a missing or non-array field
    /// gives an empty list.
    /// </summary>
    private static IReadOnlyList<int> EnemyShipIds(JsonElement data, string name) =>
        data.TryGetProperty(name, out var ids) && ids.ValueKind == JsonValueKind.Array
            ? ids.EnumerateArray().Select(AsInt).Where(id => id > 0).ToArray()
            : [];

    /// <summary>
    /// For example "基地航空隊 2波 / 与ダメージ 85"; empty when no land-based air squadron attacked.
    /// </summary>
    private static string AirBaseSummary(JsonElement data)
    {
        // The injection counts as one wave and each entry of api_air_base_attack as another, e.g.
        // an injection plus two attacks gives "3波".
        var waves = new List<JsonElement>();
        if (data.TryGetProperty("api_air_base_injection", out var injection) && injection.ValueKind == JsonValueKind.Object)
        {
            waves.Add(injection);
        }
        if (data.TryGetProperty("api_air_base_attack", out var attacks) && attacks.ValueKind == JsonValueKind.Array)
        {
            waves.AddRange(attacks.EnumerateArray());
        }
        if (waves.Count == 0)
        {
            return string.Empty;
        }

        var damage = waves.Sum(wave =>
            EnemyDamage(wave, "api_stage3") + EnemyDamage(wave, "api_stage3_combined"));
        return $"基地航空隊 {waves.Count}波 / 与ダメージ {damage}";
    }

    /// <summary>
    /// Each api_edam value is floored and negatives count as 0, e.g. [0, 12.6, -1] adds up to 12. A
    /// wave without stage3 data adds 0.
    /// </summary>
    private static int EnemyDamage(JsonElement wave, string stage) =>
        wave.ValueKind == JsonValueKind.Object
        && wave.TryGetProperty(stage, out var stage3)
        && stage3.ValueKind == JsonValueKind.Object
        && stage3.TryGetProperty("api_edam", out var damages)
        && damages.ValueKind == JsonValueKind.Array
            ? damages.EnumerateArray().Sum(value => Math.Max(0, (int)Math.Floor(AsDouble(value))))
            : 0;

    /// <summary>
    /// Ships are numbered by position from 1, which SlotName later matches against api_mvp, and a
    /// null fleet from GetFleet gives an empty list. The condition text takes the first case that
    /// applies: heavy damage, moderate damage, fatigue, then low supply.
    /// </summary>
    private static IReadOnlyList<VoyageShipRecord> ShipsOf(HarborSnapshot? snapshot, int fleetId) =>
        snapshot.GetFleet(fleetId)?.Ships.Select((ship, index) => new VoyageShipRecord(
            index + 1,
            ship.RosterId,
            ship.ShipId,
            ship.Name,
            ship.Level,
            ship.CurrentHp,
            ship.MaxHp,
            ship.Condition,
            ship.Fuel,
            ship.Ammo,
            ship.FuelCapacity,
            ship.AmmoCapacity,
            ship.IsHeavilyDamaged() ? "大破"
                : ship.IsModeratelyDamaged() ? "中破"
                : ship.IsTired() ? "疲労"
                : ship.NeedsSupply() ? "補給不足"
                : null)).ToArray() ?? [];

    /// <summary>
    /// api_mvp is the 1-based slot, -1 when there is none.
    /// </summary>
    private static string? SlotName(IReadOnlyList<VoyageShipRecord> fleet, int slot) =>
        fleet.FirstOrDefault(ship => ship.Slot == slot)?.Name;

    /// <summary>
    /// Returns the document only when api_result is the number 1. A document with any other result
    /// is disposed, and malformed JSON is caught; both cases give null.
    /// </summary>
    private static JsonDocument? TryParse(string body)
    {
        var json = body.StartsWith(ResponsePrefix, StringComparison.Ordinal) ? body[ResponsePrefix.Length..] : body;
        try
        {
            var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("api_result", out var result)
                && result.ValueKind == JsonValueKind.Number
                && result.GetInt32() == 1)
            {
                return document;
            }
            document.Dispose();
        }
        catch (JsonException)
        {
        }
        return null;
    }

    /// <summary>
    /// Missing fields and non-object elements read as 0, so an absent value looks the same as a
    /// real zero.
    /// </summary>
    private static int Int(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) ? AsInt(value) : 0;

    /// <summary>
    /// Only JSON strings are returned; numbers and every other kind read as null.
    /// </summary>
    private static string? Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Floors rather than truncates, e.g. 2.7 gives 2 and -0.5 gives -1.
    /// </summary>
    private static int AsInt(JsonElement value) => (int)Math.Floor(AsDouble(value));

    /// <summary>
    /// Numbers and numeric strings in invariant culture are read. Everything else, including
    /// strings that do not parse, booleans and null, becomes 0.
    /// </summary>
    private static double AsDouble(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Number => value.GetDouble(),
        JsonValueKind.String when double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) => parsed,
        _ => 0,
    };
}
