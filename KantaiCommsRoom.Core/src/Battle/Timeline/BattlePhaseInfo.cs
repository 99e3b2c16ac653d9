using KantaiCommsRoom.Core.Battle.Events;

namespace KantaiCommsRoom.Core.Battle.Timeline;

/// <summary>
/// Display rank and label of a phase. Opening and closing torpedo share the Torpedo phase name in
/// the game's terms but not their place, so the source decides between them; the response kind
/// places the closing torpedo among the shelling rounds and a night battle's engagement in the night.
/// </summary>
public static class BattlePhaseInfo
{
    /// <summary>
    /// Shelling takes one more rank after the closing torpedo. By default api_hougeki1 to 3 give 6,
    /// 7 and 8, and the torpedo 9. For api_req_combined_battle/battle the ranks are hougeki1 6,
    /// torpedo 7, hougeki2 8, hougeki3 9. Any response kind containing "midnight" puts Engagement
    /// at night rank 11.
    /// </summary>
    public static (int Rank, string Label) Describe(BattlePhase phase, string source, string responseKind = "") => phase switch
    {
        BattlePhase.Engagement when responseKind.Contains("midnight", StringComparison.Ordinal) => (11, "夜戦"),
        BattlePhase.Engagement => (0, "交戦"),
        BattlePhase.AirBase => (1, "基地航空隊"),
        BattlePhase.AirBattle => (2, "航空戦"),
        BattlePhase.SupportAttack => (3, "支援攻撃"),
        BattlePhase.OpeningAsw => (4, "先制対潜"),
        BattlePhase.OpeningTorpedo => (5, "開幕雷撃"),
        BattlePhase.Shelling => (6 + ShellingRound(source) + (ShellingRound(source) < ShellingRoundsBeforeClosingTorpedo(responseKind) ? 0 : 1), "砲撃戦"),
        BattlePhase.Torpedo => (6 + ShellingRoundsBeforeClosingTorpedo(responseKind), "雷撃戦"),
        BattlePhase.NightAttack => (11, "夜戦"),
        BattlePhase.Result => (12, "戦闘結果"),
        _ => (13, phase.ToString()),
    };

    /// <summary>
    /// How many shelling rounds the game plays before the closing torpedo: one for a carrier task
    /// force or transport escort against a single fleet and for a single fleet against a combined
    /// one, two for those task forces against a combined fleet, and all three otherwise.
    /// </summary>
    public static int ShellingRoundsBeforeClosingTorpedo(string responseKind) => responseKind switch
    {
        "api_req_combined_battle/battle" or "api_req_combined_battle/ec_battle" => 1,
        "api_req_combined_battle/each_battle" => 2,
        _ => 3,
    };

    /// <summary>
    /// An unknown or empty source counts as the first shelling round.
    /// </summary>
    private static int ShellingRound(string source) => source switch
    {
        "api_hougeki2" => 1,
        "api_hougeki3" => 2,
        _ => 0,
    };
}
