using KantaiCommsRoom.Core.Battle.Events;

namespace KantaiCommsRoom.Core.Battle.Timeline;

/// <summary>
/// Display rank and label of a phase. Opening and closing torpedo share the Torpedo phase name in
/// the game's terms but not their place, so the source decides between them.
/// </summary>
public static class BattlePhaseInfo
{
    public static (int Rank, string Label) Describe(BattlePhase phase, string source) => phase switch
    {
        BattlePhase.Engagement => (0, "交戦"),
        BattlePhase.AirBase => (1, "基地航空隊"),
        BattlePhase.AirBattle => (2, "航空戦"),
        BattlePhase.SupportAttack => (3, "支援攻撃"),
        BattlePhase.OpeningAsw => (4, "先制対潜"),
        BattlePhase.OpeningTorpedo => (5, "開幕雷撃"),
        BattlePhase.Shelling => (6 + ShellingRound(source), "砲撃戦"),
        BattlePhase.Torpedo => (10, "雷撃戦"),
        BattlePhase.NightAttack => (11, "夜戦"),
        BattlePhase.Result => (12, "戦闘結果"),
        _ => (13, phase.ToString()),
    };

    private static int ShellingRound(string source) => source switch
    {
        "api_hougeki2" => 1,
        "api_hougeki3" => 2,
        _ => 0,
    };
}
