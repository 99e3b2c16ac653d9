using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.Narration.Prompts;
using static KantaiCommsRoom.Tests.Voyages.VoyageTestData;

namespace KantaiCommsRoom.Tests.Narration;

/// <summary>
/// The 戦果報告 and 出撃詳報 prompts for a sortie with one boss battle at 1-4.
/// </summary>
public sealed class ReportPromptBuilderTests
{
    private static readonly DateTimeOffset At = new(2026, 12, 13, 21, 0, 0, TimeSpan.FromHours(9));

    /// <summary>
    /// A boss battle at rank A with one enemy sunk, one friendly ship heavily damaged, and 雪風
    /// dropped.
    /// </summary>
    private static readonly VoyageBattleRecord Battle = BattleRecord("b1", 1, At, "A", isBoss: true, drop: "雪風") with
    {
        MvpShipName = "睦月",
        Events =
        [
            Hit(1, "睦月", "軽巡ホ級", "enemy", "撃沈", sunk: true),
            Hit(2, "軽巡ホ級", "長良", "friendly", "大破", sunk: false),
        ],
    };

    private static readonly VoyageRecord Sortie = Voyage("v1", At, "1-4", Battle) with
    {
        StartingFleet = [Ship(1, "睦月", 20), Ship(2, "長良", 35)],
    };

    [Fact]
    public void BattleReportNamesTheFleetTheHitsAndTheRank()
    {
        // The rank and the MVP are passed in separately from the battle record.
        var prompt = new BattleReportPromptBuilder().Build(Sortie, Battle, "A", "睦月");

        Assert.Contains("海域：1-4", prompt);
        Assert.Contains("(ボス戦)", prompt);
        Assert.Contains("出撃艦隊：睦月、長良", prompt);
        Assert.Contains("睦月の攻撃で軽巡ホ級(敵)が撃沈", prompt);
        Assert.Contains("軽巡ホ級の攻撃で長良(味方)が大破", prompt);
        Assert.Contains("戦闘結果：A勝利判定", prompt);
        Assert.Contains("ドロップ：雪風", prompt);
    }

    [Fact]
    public void SortieReportNamesTheFleetTheDamageAndTheRankOfEachBattle()
    {
        var prompt = new SortieReportPromptBuilder().Build(Sortie);

        // Only the sortie report shows levels.
        Assert.Contains("出撃艦隊：睦月(Lv20)、長良(Lv35)", prompt);
        Assert.Contains("第1戦", prompt);
        // Damage lists friendly ships only. Sunk enemies appear as a count.
        Assert.Contains("被害：長良大破", prompt);
        Assert.Contains("撃沈した敵艦：1隻", prompt);
        Assert.Contains("戦闘結果：A", prompt);
        Assert.Contains("邂逅：雪風", prompt);
    }

    private static VoyageShipRecord Ship(int slot, string name, int level) =>
        new(slot, slot, slot, name, level, 30, 30, 49, 15, 20, 15, 20, null);

    private static VoyageBattleEventRecord Hit(int seq, string attacker, string target, string side, string state, bool sunk) =>
        new("seg-1", seq, "attack", new Dictionary<string, string>(), attacker, target, null, null, null,
            side, 1, 40, false, false, sunk, null, null, state, sunk ? "sunk" : "heavy", !sunk, false, 40, 0);
}
