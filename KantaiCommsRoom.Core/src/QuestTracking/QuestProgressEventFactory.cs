/*
 * Turns three kinds of observations into quest progress events: harbor updates, sortie voyage
 * journal updates and practice battle result responses. Each event gets a key built from what
 * identifies the occurrence. That is a workshop or remodel record id, a voyage and battle id, or a
 * route name joined to a millisecond timestamp. Repeated sightings of one occurrence therefore
 * produce equal keys. Each method returns a fresh list, which is empty when nothing in the input
 * counts.
 */
using System.Globalization;
using System.Text.Json;
using KantaiCommsRoom.Core.Browser;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.Kancolle.Parsers;

namespace KantaiCommsRoom.Core.QuestTracking;

/// <summary>
/// Turns what the harbor state and the sortie journal saw into quest events.
/// </summary>
public static class QuestProgressEventFactory
{
    private const string ResponsePrefix = "svdata=";

    public static IReadOnlyList<QuestProgressEvent> FromHarborUpdate(HarborUpdate update)
    {
        var at = update.Roster.ObservedAt;
        // One key serves the modernization, expedition and route events of this update, for
        // example "api_req_hokyu/charge:1234"; those events still differ because each has its own
        // Kind.
        var key = update.SourcePath + ":" + at.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
        var events = new List<QuestProgressEvent>();
        foreach (var record in update.WorkshopRecords)
        {
            // Any workshop record type other than "construction" is counted as a development.
            var kind = record.Type == "construction" ? QuestProgressEvent.Construction : QuestProgressEvent.Development;
            // Workshop and remodel events take their own record id and time, not the update's, so
            // they stay distinct when one update carries several records.
            events.Add(new QuestProgressEvent(kind, record.ObservedAt, record.RecordId));
        }
        foreach (var record in update.RemodelRecords)
        {
            events.Add(new QuestProgressEvent(QuestProgressEvent.Improvement, record.ObservedAt, record.RecordId));
        }
        if (update.ModernizationResult is { } modernization)
        {
            events.Add(new QuestProgressEvent(QuestProgressEvent.Modernization, modernization.ObservedAt, key));
        }
        // An expedition counts only on the update that reveals its result and carries a clear
        // value. The value 2 and the value 1 each map to their own rank string, and anything else
        // maps to a third.
        if (update.Kind == HarborUpdateKind.ExpeditionResultRevealed && update.ExpeditionClearResult is { } clear)
        {
            events.Add(new QuestProgressEvent(
                QuestProgressEvent.Expedition,
                at,
                key,
                Rank: clear switch { 2 => "大成功", 1 => "成功", _ => "失敗" },
                MissionId: update.ExpeditionResultMissionId));
        }
        // These routes yield at most one event per update, whatever the request contained; any
        // other path yields none.
        var routeKind = update.SourcePath switch
        {
            "api_req_hokyu/charge" => QuestProgressEvent.Supply,
            "api_req_nyukyo/start" => QuestProgressEvent.Repair,
            "api_req_kousyou/destroyship" => QuestProgressEvent.ScrapShip,
            "api_req_kousyou/destroyitem2" => QuestProgressEvent.ScrapEquipment,
            _ => null,
        };
        if (routeKind is not null)
        {
            events.Add(new QuestProgressEvent(routeKind, at, key));
        }
        return events;
    }

    /// <summary>
    /// The sortie start and every battle with a result of the voyage under way and of the one that
    /// just ended. The keys name the voyage and the battle, so a voyage seen again in later updates
    /// yields the same events and each counts once.
    /// </summary>
    public static IReadOnlyList<QuestProgressEvent> FromVoyageUpdate(VoyageJournalUpdate update)
    {
        var events = new List<QuestProgressEvent>();
        // The completed voyage comes first, then the active one. Either may be null and both may
        // be present in one update.
        foreach (var voyage in new[] { update.CompletedVoyage, update.ActiveVoyage })
        {
            if (voyage is null)
            {
                continue;
            }
            // Built as area and map number, for example area 1, map 5 gives "1-5". This is the
            // form that counter Maps lists are compared against.
            var mapLabel = $"{voyage.MapAreaId}-{voyage.MapInfoNo}";
            events.Add(new QuestProgressEvent(QuestProgressEvent.Sortie, voyage.StartedAt, voyage.VoyageId, MapLabel: mapLabel));
            // Battles with no rank yet are skipped. A later update that carries the rank yields
            // the event under the same voyage and battle key.
            foreach (var battle in voyage.Battles.Where(battle => !string.IsNullOrWhiteSpace(battle.ResultRank)))
            {
                events.Add(new QuestProgressEvent(
                    QuestProgressEvent.Battle,
                    battle.EndedAt ?? battle.StartedAt,
                    voyage.VoyageId + ":" + battle.BattleId,
                    MapLabel: mapLabel,
                    Rank: battle.ResultRank,
                    IsBoss: battle.IsBoss));
            }
        }
        return events;
    }

    /// <summary>
    /// A practice battle's rank from its result response; nothing for any other response.
    /// </summary>
    public static IReadOnlyList<QuestProgressEvent> FromPracticeBattleResult(
        ResponseClassification classification,
        string body,
        DateTimeOffset receivedAt,
        HarborSnapshot? snapshot)
    {
        if (classification.Kind != KancolleResponseKind.PracticeBattleResult)
        {
            return [];
        }
        // The body may begin with the "svdata=" prefix before the JSON, so the prefix is cut off
        // first.
        var json = body.StartsWith(ResponsePrefix, StringComparison.Ordinal) ? body[ResponsePrefix.Length..] : body;
        try
        {
            using var document = JsonDocument.Parse(json);
            // A missing "api_data" or "api_win_rank", or a rank that is not a string, yields no
            // event.
            if (!document.RootElement.TryGetProperty("api_data", out var data)
                || !data.TryGetProperty("api_win_rank", out var rank)
                || rank.ValueKind != JsonValueKind.String)
            {
                return [];
            }
            return
            [
                new QuestProgressEvent(
                    QuestProgressEvent.Practice,
                    receivedAt,
                    classification.RouteName + ":" + receivedAt.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture),
                    Rank: rank.GetString()),
            ];
        }
        catch (JsonException)
        {
            // A body that is not valid JSON yields no event rather than throwing.
            return [];
        }
    }
}
