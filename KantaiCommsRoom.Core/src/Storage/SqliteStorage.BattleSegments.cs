using System.Text.Json;
using KantaiCommsRoom.Core.Battle.Events;

namespace KantaiCommsRoom.Core.Storage;

public sealed partial class SqliteStorage
{
    /// <summary>
    /// Archives a parsed battle segment as JSON; a segment seen again replaces the stored one.
    /// </summary>
    public async Task AppendBattleSegmentAsync(BattleSegment segment)
    {
        await using var connection = await OpenAsync(default);
        await ExecuteAsync(connection, null,
            "INSERT OR REPLACE INTO battle_segments (segment_id, stored_at, json) VALUES ($id, $stored, $json)",
            ("$id", segment.SegmentId),
            ("$stored", FormatTime(DateTimeOffset.Now)),
            ("$json", JsonSerializer.Serialize(segment, JsonOptions)));
    }
}
