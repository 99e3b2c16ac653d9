using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Tests.Voyages;

/// <summary>
/// Small journal records for the view-model tests.
/// </summary>
internal static class VoyageTestData
{
    public static VoyageRecord Voyage(string id, DateTimeOffset startedAt, string map, params VoyageBattleRecord[] battles)
    {
        var parts = map.Split('-');
        var nodes = battles.Length == 0
            ? [Node(1, startedAt, null, isBoss: false)]
            : battles.Select(battle => Node(battle.NodeSequence, battle.StartedAt, battle.BattleId, battle.IsBoss)).ToArray();
        return new VoyageRecord(id, startedAt, startedAt.AddMinutes(10), int.Parse(parts[0]), int.Parse(parts[1]), map, 1, "帰投",
            battles.LastOrDefault()?.ResultRank, null, string.Empty, [], [], null, null, nodes, battles);
    }

    public static VoyageBattleRecord BattleRecord(
        string id,
        int sequence,
        DateTimeOffset at,
        string? rank,
        bool isBoss = false,
        string? drop = null,
        int experience = 0,
        int extraOperation = 0) =>
        new(id, sequence, at, at.AddMinutes(1), isBoss, "敵艦隊", "単縦陣", rank, drop, null, null, null, string.Empty,
            experience, extraOperation, [], []);

    private static VoyageNodeRecord Node(int sequence, DateTimeOffset at, string? battleId, bool isBoss) =>
        new(sequence, at, sequence + 1, null, battleId is null ? "資源獲得" : "通常戦闘", battleId is null ? 2 : 4, 1, 4, isBoss, 1, battleId, null, null);
}
