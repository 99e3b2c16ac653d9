using System.Text.Json;
using System.Text.Json.Nodes;

namespace KantaiCommsRoom.Core.Statistics;

/// <summary>
/// The wire format: each event is one JSON object, and a send wraps the stored objects in an
/// envelope with the schema version.
/// </summary>
public static class StatisticsJson
{
    public static string SerializeEvent(StatisticsEvent statisticsEvent)
    {
        var node = new JsonObject
        {
            ["event_id"] = statisticsEvent.EventId,
            ["kind"] = statisticsEvent.Kind,
            ["occurred_at"] = statisticsEvent.OccurredAt,
            ["payload"] = JsonSerializer.SerializeToNode(statisticsEvent.Payload, statisticsEvent.Payload.GetType()),
        };
        return node.ToJsonString();
    }

    /// <summary>
    /// The payloads are stored event objects and are embedded as they are.
    /// </summary>
    public static string BuildEnvelopeJson(int schemaVersion, string[] payloadJsons)
    {
        var events = new JsonArray();
        foreach (var payload in payloadJsons)
        {
            events.Add(JsonNode.Parse(payload));
        }

        return new JsonObject
        {
            ["schema_version"] = schemaVersion,
            ["events"] = events,
        }.ToJsonString();
    }
}
