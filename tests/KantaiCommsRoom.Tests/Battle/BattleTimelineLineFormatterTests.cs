/*
 * Exercises BattleTimelineLineFormatter on single shelling hits. Format builds the display line
 * from the damage, the miss, critical and sink flags, and the damage state. The tag readers
 * rebuild combatants from the string tags the parser writes. In the theory rows, the line kind
 * comes from ResolveLineKind on the same tag dictionary that is passed to Format.
 */
using KantaiCommsRoom.Core.Battle.Events;
using KantaiCommsRoom.Core.Narration.Prompts;

namespace KantaiCommsRoom.Tests.Battle;

public sealed class BattleTimelineLineFormatterTests
{
    /// <summary>
    /// The damage state is appended only when DamageStateChanged is true, a miss shows no damage
    /// amount, and a critical hit adds its note after the damage.
    /// </summary>
    [Theory]
    [InlineData(12, false, true, false, "中破", true, "睦月 → 駆逐イ級 12ダメージ（クリティカル） 中破")]
    [InlineData(0, true, false, false, "無傷", false, "睦月 → 駆逐イ級 ミス")]
    [InlineData(20, false, false, true, "撃沈", true, "睦月 → 駆逐イ級 20ダメージ 撃沈")]
    [InlineData(3, false, false, false, "小破", false, "睦月 → 駆逐イ級 3ダメージ")]
    public void HitMissAndSinkingLines(int damage, bool miss, bool critical, bool sunk, string state, bool changed, string expected)
    {
        // ResolveLineKind is given only this targetSide tag.
        var tags = new Dictionary<string, string> { ["targetSide"] = "enemy" };

        var display = BattleTimelineLineFormatter.Format(new BattleTimelineLineInput(
            BattlePhase.Shelling,
            damage,
            miss,
            critical,
            sunk,
            BattleTimelineLineFormatter.ResolveLineKind(tags),
            tags,
            "睦月",
            "駆逐イ級",
            DamageState: state,
            DamageStateChanged: changed));

        Assert.Equal(expected, display.Line);
    }

    [Fact]
    public void CombatantsAreReadBackFromTheParsersTags()
    {
        var tags = new Dictionary<string, string>
        {
            ["attackerSide"] = "friendly", ["attackerFleet"] = "escort", ["attackerSlot"] = "2", ["attackerMasterShipId"] = "21",
            ["attackers"] = "friendly:main:1:1,enemy:main:3:1501",
        };

        // The prefix picks which tag group is read. The attacker tags yield the side, fleet, slot
        // and master id, with the numbers parsed from strings. There are no target tags, so that
        // lookup gives null.
        Assert.Equal(new BattleTimelineLineCombatant("friendly", "escort", 2, 21), BattleTimelineLineFormatter.CombatantFromTags(tags, "attacker"));
        Assert.Null(BattleTimelineLineFormatter.CombatantFromTags(tags, "target"));
        // The attackers tag is a comma-separated list of entries with four colon-separated parts
        // each; only the side and slot of each entry are compared.
        Assert.Equal([("friendly", 1), ("enemy", 3)], BattleTimelineLineFormatter.AttackerRefsFromVariables(tags).Select(c => (c.Side, c.Slot)));
    }

    [Fact]
    public void AnEventWithoutSpecialOrInfoStillFormats()
    {
        // Special and Info are forced to null past their non-nullable type, and Format must still
        // produce the plain damage line.
        var display = BattleTimelineLineFormatter.Format(new BattleTimelineLineInput(
            BattlePhase.Shelling, 7, false, false, false, BattleTimelineLineFormatter.AttackLine, new Dictionary<string, string>(),
            "睦月", "駆逐イ級", Special: null!, Info: null!));

        Assert.Equal("睦月 → 駆逐イ級 7ダメージ", display.Line);
    }
}
