using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Windows;

namespace KantaiCommsRoom.Tests;

public sealed class NonCombatVoiceNarrationRulesTests
{
    private static readonly DateTimeOffset PortAt = new(2026, 12, 13, 21, 0, 0, TimeSpan.FromHours(9));

    [Fact]
    public void AnnouncesFleetOneReadyOnceAndAgainOnlyAfterItChanges()
    {
        // The rules keep state between Evaluate calls, so the order of the calls below matters.
        var rules = new NonCombatVoiceNarrationRules();
        var yomi = new Dictionary<int, string> { [11] = "ながと" };
        var ready = Harbor(Ship(11, "長門", fuel: 100));
        var unsupplied = Harbor(Ship(11, "長門", fuel: 40));

        var atPort = rules.Evaluate(Context(unsupplied, yomi, PortAt));
        // 61 seconds after the first port the one-minute quiet period is over, and fuel is full.
        var becameReady = rules.Evaluate(Context(ready, yomi, PortAt.AddSeconds(61)));
        var stillReady = rules.Evaluate(Context(ready, yomi, PortAt.AddSeconds(90)));
        // Dropping back to 40 fuel counts as a change, so readiness at 150 seconds is announced
        // again.
        var sortied = rules.Evaluate(Context(unsupplied, yomi, PortAt.AddSeconds(120)));
        var readyAgain = rules.Evaluate(Context(ready, yomi, PortAt.AddSeconds(150)));

        Assert.Empty(atPort);
        var request = Assert.Single(becameReady);
        Assert.Equal("出撃準備", request.Badge);
        // The reading "ながと" appears in katakana in the subject.
        Assert.Equal("旗艦ナガトの第1艦隊", request.Subject);
        Assert.Empty(stillReady);
        Assert.Empty(sortied);
        Assert.Equal("出撃準備", Assert.Single(readyAgain).Badge);
    }

    [Fact]
    public void StaysSilentWithinAMinuteOfTheFirstPort()
    {
        var rules = new NonCombatVoiceNarrationRules();
        var yomi = new Dictionary<int, string>();

        rules.Evaluate(Context(Harbor(Ship(11, "長門", fuel: 40)), yomi, PortAt));
        // Readiness 30 seconds after the first port falls inside the quiet minute.
        var readyTooSoon = rules.Evaluate(Context(Harbor(Ship(11, "長門", fuel: 100)), yomi, PortAt.AddSeconds(30)));

        Assert.Empty(readyTooSoon);
    }

    private static NonCombatVoiceNarrationContext Context(HarborSnapshot snapshot, IReadOnlyDictionary<int, string> yomi, DateTimeOffset now) =>
        new(snapshot, Enabled: true, Suppress: false, FirstFleetConditionRecoveryPending: false,
            FirstFleetConditionRecoveryCompleted: false, AllowExpeditionIdleNarration: true, PlayerCombinedFleetType: 0, yomi, now);

    private static HarborSnapshot Harbor(ShipSnapshot flagship) =>
        new(PortAt, new AdmiralSnapshot(null, null, null, null, 0, null, 0, null), null,
            [new FleetSnapshot(1, "第1艦隊", [flagship], null, 0, 0, 0, 0)], [], [], [], [], [], []);

    /// <summary>
    /// Maximum fuel is 100, so a fuel of 40 leaves the flagship unsupplied.
    /// </summary>
    private static ShipSnapshot Ship(int rosterId, string name, int fuel) =>
        new(rosterId, 80, name, 90, 80, 80, 49, fuel, 100, 100, 100, 5, "戦艦", 10, string.Empty, [], [], false, false);
}
