/*
 * Checks ExpeditionRequirementEvaluator.Evaluate on a fleet snapshot with an optional roster. It
 * covers availability, readiness for success and great success, and the message listed for each
 * unmet condition. It also covers the status text from ExpeditionFleetStatusViewModel and
 * FormatGreatSuccessConditions.
 */
using KantaiCommsRoom.Core.Expeditions;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Windows;

namespace KantaiCommsRoom.Tests.Expeditions;

public sealed class ExpeditionRequirementEvaluatorTests
{
    private const int Destroyer = 2;
    private const int LightCruiser = 3;
    private const int HeavyCruiser = 5;

    /// <summary>
    /// Success needs a flagship at level 50, a level total of 200, six ships including one light
    /// cruiser and five destroyers, and four drums across three ships. Great success needs every
    /// ship sparkled.
    /// </summary>
    private static readonly ExpeditionMasterRecord TokyoExpress = new()
    {
        Id = 37,
        Success = new ExpeditionRequirements
        {
            FlagshipLevel = 50,
            TotalLevel = 200,
            ShipCount = 6,
            ShipTypes =
            [
                new ExpeditionShipTypeRequirement("軽巡洋艦", [LightCruiser], 1),
                new ExpeditionShipTypeRequirement("駆逐艦", [Destroyer], 5),
            ],
            DrumCount = 4,
            DrumShipCount = 3,
        },
        GreatSuccess = new ExpeditionRequirements { AllShipsSparkled = true },
    };

    [Fact]
    public void FleetMeetingEveryConditionIsReadyForSuccessAndGreatSuccess()
    {
        // Flagship level 60, total 60 + 5 × 40 = 260, and 2 + 1 + 1 = 4 drums on three ships.
        // Condition 53 on every ship meets AllShipsSparkled.
        var fleet = Fleet(
            Ship(1, LightCruiser, level: 60, condition: 53, drums: 0),
            Ship(2, Destroyer, level: 40, condition: 53, drums: 2),
            Ship(3, Destroyer, level: 40, condition: 53, drums: 1),
            Ship(4, Destroyer, level: 40, condition: 53, drums: 1),
            Ship(5, Destroyer, level: 40, condition: 53, drums: 0),
            Ship(6, Destroyer, level: 40, condition: 53, drums: 0));

        var evaluation = ExpeditionRequirementEvaluator.Evaluate(TokyoExpress, fleet, null);
        var status = ExpeditionFleetStatusViewModel.FromEvaluation(2, evaluation);

        Assert.True(evaluation.IsAvailable);
        Assert.True(evaluation.IsSuccessReady);
        Assert.True(evaluation.IsGreatSuccessReady);
        Assert.Empty(evaluation.MissingSuccess);
        Assert.Equal("第2艦隊: 成功条件OK / 大成功条件OK", status.ToString());
    }

    [Fact]
    public void FleetOneDestroyerShortMissesOnlyThatShipType()
    {
        // A heavy cruiser replaces one destroyer, leaving four destroyers. The drums are 5 on four
        // ships, which still passes.
        var fleet = Fleet(
            Ship(1, LightCruiser, level: 60, condition: 53, drums: 1),
            Ship(2, Destroyer, level: 40, condition: 53, drums: 2),
            Ship(3, Destroyer, level: 40, condition: 53, drums: 1),
            Ship(4, Destroyer, level: 40, condition: 53, drums: 1),
            Ship(5, Destroyer, level: 40, condition: 53, drums: 0),
            Ship(6, HeavyCruiser, level: 40, condition: 53, drums: 0));

        var evaluation = ExpeditionRequirementEvaluator.Evaluate(TokyoExpress, fleet, null);

        Assert.True(evaluation.IsAvailable);
        Assert.False(evaluation.IsSuccessReady);
        // The only failure is a success condition, yet great success is not ready even though
        // MissingGreatSuccess is empty.
        Assert.False(evaluation.IsGreatSuccessReady);
        Assert.Equal(["駆逐艦5隻以上 (現在 4隻)"], evaluation.MissingSuccess);
        Assert.Empty(evaluation.MissingGreatSuccess);
    }

    [Fact]
    public void FleetOnAnExpeditionIsNeitherAvailableNorReady()
    {
        var master = new ExpeditionMasterRecord { Id = 2, Success = new ExpeditionRequirements { ShipCount = 1 } };
        // ShipCount 1 is met, but a fleet on an expedition is unavailable and its only success
        // miss is 遠征中.
        var fleet = Fleet(Ship(1, Destroyer, level: 10, condition: 49, drums: 0)) with
        {
            Expedition = new ExpeditionSnapshot(5, "05", "海上護衛任務", DateTimeOffset.Now.AddMinutes(30)),
        };

        var evaluation = ExpeditionRequirementEvaluator.Evaluate(master, fleet, null);

        Assert.False(evaluation.IsAvailable);
        Assert.False(evaluation.IsSuccessReady);
        Assert.Equal(["遠征中"], evaluation.MissingSuccess);
    }

    [Fact]
    public void GreatSuccessWithoutConditionsInTheMasterIsNeverReadyAndListsNothing()
    {
        var master = new ExpeditionMasterRecord { Id = 2, Success = new ExpeditionRequirements { ShipCount = 1 } };

        // The positional arguments are level 10, condition 53 and no drums.
        var evaluation = ExpeditionRequirementEvaluator.Evaluate(master, Fleet(Ship(1, Destroyer, 10, 53, 0)), null);

        Assert.True(evaluation.IsSuccessReady);
        // With no GreatSuccess in the master, great success is never ready and no missing
        // condition is listed.
        Assert.False(evaluation.IsGreatSuccessReady);
        Assert.Empty(evaluation.MissingGreatSuccess);
        Assert.Equal(["大成功条件 未登録"], ExpeditionRequirementEvaluator.FormatGreatSuccessConditions(master));
    }

    [Fact]
    public void StatTotalsComeFromTheRosterWhenItListsTheShip()
    {
        var master = new ExpeditionMasterRecord { Id = 100, Success = new ExpeditionRequirements { AntiSubmarine = 150 } };
        var fleet = Fleet(Ship(1, Destroyer, 40, 49, 0), Ship(2, Destroyer, 40, 49, 0));
        var roster = new RosterSnapshot(DateTimeOffset.Now, [RosterEntry(1, antiSubmarine: 80), RosterEntry(2, antiSubmarine: 75)], []);

        // Without a roster the reported anti-sub total is 0. The roster gives 80 + 75 = 155, which
        // meets 150.
        var withoutRoster = ExpeditionRequirementEvaluator.Evaluate(master, fleet, null);
        var withRoster = ExpeditionRequirementEvaluator.Evaluate(master, fleet, roster);

        Assert.Equal(["対潜合計150以上 (現在 0)"], withoutRoster.MissingSuccess);
        Assert.True(withRoster.IsSuccessReady);
    }

    /// <summary>
    /// A fleet with id 2 named 第2艦隊 and no expedition.
    /// </summary>
    private static FleetSnapshot Fleet(params ShipSnapshot[] ships) =>
        new(2, "第2艦隊", ships, null, 5, 0, 0, 0);

    /// <summary>
    /// Each drum becomes a slot with instance id rosterId × 10 + index, so ship 2 with two drums
    /// gets 21 and 22. The master id of each slot is DrumEquipmentId.
    /// </summary>
    private static ShipSnapshot Ship(int rosterId, int shipTypeId, int level, int condition, int drums)
    {
        var slots = Enumerable.Range(1, drums)
            .Select(index => new EquipmentSlotSnapshot(rosterId * 10 + index, ExpeditionRequirementEvaluator.DrumEquipmentId, "ドラム缶(輸送用)", 25, 0, 0, 0, false))
            .ToArray();
        return new ShipSnapshot(
            rosterId, 100 + rosterId, $"艦{rosterId}", level, 30, 30, condition, 15, 20, 15, 20, 10, "駆逐艦", 10, string.Empty,
            [], slots, false, false, ShipTypeId: shipTypeId);
    }

    /// <summary>
    /// A roster entry in fleet 2 where only the roster id and anti-sub vary.
    /// </summary>
    private static ShipRosterEntry RosterEntry(int rosterId, int antiSubmarine) =>
        new(rosterId, 100 + rosterId, $"艦{rosterId}", null, Destroyer, "駆逐艦", 40, 0, 0, null, 49, 30, 30, 15, 20, 15, 20,
            0, 0, 0, 0, 0, antiSubmarine, 0, 0, 10, 1, false, 0, false, false, false, 2, "第2艦隊", string.Empty, string.Empty);
}
