using KantaiCommsRoom.Core.Browser;
using KantaiCommsRoom.Tests.Voyages;
using KantaiCommsRoom.Windows;

namespace KantaiCommsRoom.Tests.Windows;

public sealed class BattleResultRetreatAdvisoryTests
{
    private const string Host = "https://game.example/kcsapi/";
    private static readonly DateTimeOffset At = new(2026, 12, 13, 21, 0, 0, TimeSpan.FromHours(9));

    [Theory]
    [InlineData("api_req_sortie/battleresult", false, true, true)]
    [InlineData("api_req_sortie/battleresult", true, true, false)]
    [InlineData("api_req_combined_battle/battleresult", false, true, true)]
    [InlineData("api_req_practice/battle_result", false, true, false)]
    [InlineData("api_req_sortie/battleresult", false, false, false)]
    public void PlaysOnlyAfterANonBossSortieBattleWithAHeavilyDamagedShip(
        string route,
        bool bossBattle,
        bool heavilyDamaged,
        bool expected)
    {
        var classification = new ResponseClassifier().Classify(Host + route);
        var voyage = VoyageTestData.Voyage(
            "voyage-1",
            At,
            "1-4",
            VoyageTestData.BattleRecord("battle-1", 1, At, "A"),
            VoyageTestData.BattleRecord("battle-2", 2, At.AddMinutes(3), "B", isBoss: bossBattle));
        string[] damaged = heavilyDamaged ? ["睦月"] : [];

        Assert.Equal(expected, BattleResultRetreatAdvisory.ShouldPlay(classification, damaged, voyage));
    }
}
