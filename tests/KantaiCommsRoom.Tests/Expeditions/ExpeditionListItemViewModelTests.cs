/*
 * Checks that ExpeditionListItemViewModel.CreateItems merges expedition master records with the
 * game's mission list into rows ordered by id. Game values override master values, and the master
 * fills in what the game list lacks.
 */
using KantaiCommsRoom.Core.Expeditions;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Windows;

namespace KantaiCommsRoom.Tests.Expeditions;

public sealed class ExpeditionListItemViewModelTests
{
    [Fact]
    public void MasterAndGameMissionListMergeIntoOneRowPerExpedition()
    {
        // Id 2 is in both lists, 37 is only in the masters, and 5 and 101 are only in the game
        // list. Master 500 yields no row, while 37 does.
        ExpeditionMasterRecord[] masters =
        [
            new() { Id = 2, Mission = new() { MapAreaId = 1, DisplayNo = "02", Name = "旧名" }, ResourceRewards = new(30, 30, 0, 0) },
            new() { Id = 37, Mission = new() { MapAreaId = 5, DisplayNo = "37", Name = "東京急行", TimeMinutes = 165 } },
            new() { Id = 500, Mission = new() { MapAreaId = 60, DisplayNo = "S1", Name = "前衛支援" } },
        ];
        MissionMasterSnapshot[] missions =
        [
            new(2, 1, "02", "長距離練習航海", 30, "練習<br>航海", [new MissionRewardItemSnapshot(10, 1, "家具箱（小）")]),
            new(5, 1, "05", "海上護衛任務", 90, null, []),
            new(101, 60, "S1", "前衛支援任務", 15, null, []),
        ];

        var items = ExpeditionListItemViewModel.CreateItems(
            masters,
            missions,
            new Dictionary<int, string> { [1] = "鎮守府海域", [5] = "南方海域" },
            hasMissionMasterList: true,
            new Dictionary<int, string> { [60] = "発動！新作戦" });

        Assert.Equal([2, 5, 37, 101], items.Select(item => item.Id));
        var practice = items[0];
        // The game name replaces the master's 旧名, 30 minutes formats as 00:30, and <br> becomes a
        // space.
        Assert.Equal(("長距離練習航海", "鎮守府海域", "00:30", "練習 航海"), (practice.Name, practice.AreaName, practice.DurationText, practice.Description));
        // The master's fuel and ammo of 30 combine with the game's use-item reward.
        Assert.Equal("燃30 弾30 家具箱（小）x1", practice.RewardSummary);
        Assert.False(items[2].IsAvailableInGameList);
        // 37 is flagged as absent from the game list; its 165 minutes show as 02:45.
        Assert.Equal(("南方海域", "02:45"), (items[2].AreaName, items[2].DurationText));
        // Area 60 is missing from the regular names, so the event name is used, wrapped in イベント「」,
        // with sort order 8.
        Assert.Equal(("イベント「発動！新作戦」", 8), (items[3].AreaName, items[3].AreaSortOrder));
    }
}
