/*
 * Checks HarborNotificationRules on timer completions for repair docks, construction and
 * expeditions, and on condition-recovery notices per fleet. Settings, the snapshot source, the
 * notice and toast sinks and the clock are passed in as delegates. This lets each test fix the
 * time and capture the output.
 */
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Windows;
using KantaiCommsRoom.Windows.Services;

namespace KantaiCommsRoom.Tests;

public sealed class HarborNotificationRulesTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 13, 21, 0, 0, TimeSpan.FromHours(9));

    [Fact]
    public void RepairDockPastItsCompletionGivesOneNoticeNotOnePerTick()
    {
        var notices = new List<string>();
        var toasts = new List<(string Title, string Body)>();
        // Dock 1 finished 5 seconds ago. Dock 2 still has 10 minutes left.
        var snapshot = Harbor(
            repairDocks: [new DockSnapshot(1, 1, "空き", "長良", Now.AddSeconds(-5), 12), new DockSnapshot(2, 1, "空き", "", Now.AddMinutes(10), 13)]);
        var rules = new HarborNotificationRules(() => AppSettings.Default, () => snapshot, notices.Add, (title, body) => toasts.Add((title, body)), () => Now);

        rules.CheckTimerCompletions(snapshot);
        // A second check of the same snapshot adds nothing, so each finished dock is announced
        // once.
        rules.CheckTimerCompletions(snapshot);

        Assert.Equal("[入渠] まもなく完了: 長良", Assert.Single(notices));
        Assert.Equal(("入渠", "まもなく完了: 長良"), Assert.Single(toasts));
    }

    [Fact]
    public void ExpeditionUsesItsLeadTimeAndDisabledCategoriesStaySilent()
    {
        var notices = new List<string>();
        // With a lead of 120 seconds, the expedition 90 seconds away is announced. The
        // construction that finished a second ago stays silent because NotifyConstruction is off.
        var settings = AppSettings.Default with { ExpeditionNotifyLeadSeconds = 120, NotifyConstruction = false };
        var snapshot = Harbor(
            constructionDocks: [new DockSnapshot(1, 2, "空き", "長良", Now.AddSeconds(-1))],
            fleets: [new FleetSnapshot(2, "第2艦隊", [], new ExpeditionSnapshot(2, "02", "長距離練習航海", Now.AddSeconds(90)), 0, 0, 0, 0)]);
        var rules = new HarborNotificationRules(() => settings, () => snapshot, notices.Add, (_, _) => { }, () => Now);

        rules.CheckTimerCompletions(snapshot);

        Assert.Equal("[遠征] まもなく帰投: 第2艦隊 02 長距離練習航海", Assert.Single(notices));
    }

    [Fact]
    public void ConditionRecoveryIsAnnouncedOncePerTargetWithTheFleetName()
    {
        var notices = new List<string>();
        var snapshot = Harbor(fleets: [new FleetSnapshot(3, "水雷戦隊", [], null, 0, 0, 0, 0)]);
        var rules = new HarborNotificationRules(() => AppSettings.Default, () => snapshot, notices.Add, (_, _) => { }, () => Now);
        // Fleet 9 has no fleet in the snapshot; fleet 3 does.
        rules.SetConditionRecoveryTarget(3, Now);
        rules.SetConditionRecoveryTarget(9, Now);

        // Three calls give two notices, and the text combines fleet number 3 with its name.
        rules.NotifyConditionRecovered(3, Now);
        rules.NotifyConditionRecovered(3, Now);
        rules.NotifyConditionRecovered(3, Now.AddMinutes(3));

        Assert.Equal(2, notices.Count);
        Assert.Equal("[コンディション] 第3艦隊（水雷戦隊）のコンディションが回復しました", notices[0]);
        // Only fleet 3 remains in the list of targets.
        Assert.Equal(new[] { 3 }, rules.GetConditionRecoveryTargets(4).Select(target => target.FleetId));
    }

    /// <summary>
    /// The admiral is empty, and any list not given defaults to empty.
    /// </summary>
    private static HarborSnapshot Harbor(
        IReadOnlyList<DockSnapshot>? repairDocks = null,
        IReadOnlyList<DockSnapshot>? constructionDocks = null,
        IReadOnlyList<FleetSnapshot>? fleets = null) =>
        new(Now, new AdmiralSnapshot(null, null, null, null, 0, null, 0, null), null, fleets ?? [], repairDocks ?? [],
            constructionDocks ?? [], [], [], [], []);
}
