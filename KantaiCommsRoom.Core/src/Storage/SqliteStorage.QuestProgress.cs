using System.Text.Json;
using KantaiCommsRoom.Core.QuestTracking;

namespace KantaiCommsRoom.Core.Storage;

public sealed partial class SqliteStorage
{
    private const int QuestProgressStateRowId = 1;

    /// <summary>
    /// Null before any quest progress was saved.
    /// </summary>
    public async Task<QuestProgressTrackerState?> GetQuestProgressStateAsync()
    {
        await using var connection = await OpenAsync(default);
        await using var command = CreateCommand(connection, null,
            "SELECT json FROM quest_progress_state WHERE id = $id",
            ("$id", QuestProgressStateRowId));
        return await command.ExecuteScalarAsync() is string json
            ? JsonSerializer.Deserialize<QuestProgressTrackerState>(json, JsonOptions)
            : null;
    }

    public async Task SaveQuestProgressStateAsync(QuestProgressTrackerState state)
    {
        await using var connection = await OpenAsync(default);
        await ExecuteAsync(connection, null,
            "INSERT OR REPLACE INTO quest_progress_state (id, json) VALUES ($id, $json)",
            ("$id", QuestProgressStateRowId),
            ("$json", JsonSerializer.Serialize(state, JsonOptions)));
    }
}
