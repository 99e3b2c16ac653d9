/*
 * Fills the bound row collections from a harbor snapshot: four repair docks, four construction
 * docks and one expedition row each for fleets 2 to 4. Rows are created once and then rewritten in
 * place on every Update, so the UI keeps binding to the same row objects. Docks are matched by id,
 * and a dock missing from the snapshot shows "未受信". The completed-expedition dictionary is shared
 * with the caller. This class only reads it, to keep showing a finished expedition, and removes a
 * fleet's entry once that fleet has an active expedition again.
 */
using System.Collections.ObjectModel;
using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Windows;

public sealed class HarborTimersView
{
    private readonly ObservableCollection<DockRowViewModel> repairDocks;
    private readonly ObservableCollection<DockRowViewModel> constructionDocks;
    private readonly ObservableCollection<DockRowViewModel> expeditions;
    private readonly IDictionary<int, CompletedExpeditionDisplay> completedExpeditionDisplays;
    /// <summary>
    /// Evaluated on every Update, so a changed setting takes effect on the next refresh.
    /// </summary>
    private readonly Func<bool> showConstructionResultBeforeCompletion;

    public HarborTimersView(
        ObservableCollection<DockRowViewModel> repairDocks,
        ObservableCollection<DockRowViewModel> constructionDocks,
        ObservableCollection<DockRowViewModel> expeditions,
        IDictionary<int, CompletedExpeditionDisplay> completedExpeditionDisplays,
        Func<bool> showConstructionResultBeforeCompletion)
    {
        this.repairDocks = repairDocks;
        this.constructionDocks = constructionDocks;
        this.expeditions = expeditions;
        this.completedExpeditionDisplays = completedExpeditionDisplays;
        this.showConstructionResultBeforeCompletion = showConstructionResultBeforeCompletion;
    }

    /// <summary>
    /// combinedFleetType is only forwarded to FleetFormat.IsInCombinedFleet for the expedition
    /// rows.
    /// </summary>
    public void Update(HarborSnapshot snapshot, int combinedFleetType)
    {
        SetDockRows(repairDocks, snapshot.RepairDocks, 4, "ドック", "dock-bath");
        SetDockRows(
            constructionDocks,
            snapshot.ConstructionDocks,
            4,
            "建造",
            "dock-wrench",
            isConstructionDock: true,
            showConstructionResultBeforeCompletion: showConstructionResultBeforeCompletion());
        SetExpeditionRows(snapshot.Fleets, combinedFleetType);
    }

    private static void SetDockRows(
        ObservableCollection<DockRowViewModel> rows,
        IReadOnlyList<DockSnapshot> docks,
        int count,
        string labelPrefix,
        string labelIconKey = "",
        bool isConstructionDock = false,
        bool showConstructionResultBeforeCompletion = false)
    {
        // Rows must exist before they are indexed below; extra rows beyond count are never removed
        // or touched.
        EnsureRowCount(rows, count, labelPrefix, labelIconKey: labelIconKey);

        for (var index = 0; index < count; index++)
        {
            var dockId = index + 1;
            // Docks are matched by DockId, not by list position; when two docks share an id, the
            // first one wins.
            var dock = docks.FirstOrDefault(item => item.DockId == dockId);
            // True only for a construction dock whose State equals 2 and whose countdown has not
            // finished yet.
            var isPendingConstructionResult = isConstructionDock
                && dock is not null
                && dock.State == 2
                && !CountdownFormat.IsCountdownComplete(dock.CompleteAt);
            var label = $"{labelPrefix}{dockId}";
            rows[index].Label = label;
            // When an icon key is set, only the number shows: prefix "建造", key "dock-wrench" and
            // dock 3 give Label "建造3" and LabelText "3".
            rows[index].LabelText = string.IsNullOrWhiteSpace(labelIconKey) ? label : $"{dockId}";
            rows[index].LabelIconKey = labelIconKey;
            // The order of checks is: no dock gives "未受信"; a pending result that is hidden gives
            // "建造中"; otherwise the ship name is used, falling back to dock.Label when the name is
            // blank.
            rows[index].Value = dock is null
                ? "未受信"
                : isPendingConstructionResult && !showConstructionResultBeforeCompletion
                    ? "建造中"
                    : string.IsNullOrWhiteSpace(dock.ShipName) ? dock.Label : dock.ShipName;
            rows[index].Countdown = dock is null
                ? "--"
                : CountdownFormat.IsCountdownComplete(dock.CompleteAt) ? "完了" : CountdownFormat.FormatCountdown(dock.CompleteAt);
            rows[index].IsPendingConstructionResult = isPendingConstructionResult;
            rows[index].IsImminent = dock is not null && CountdownFormat.IsCountdownImminent(dock.CompleteAt);
            rows[index].IsCompleted = dock is not null && CountdownFormat.IsCountdownComplete(dock.CompleteAt);
        }
    }

    private void SetExpeditionRows(IReadOnlyList<FleetSnapshot> fleets, int combinedFleetType)
    {
        // startIndex 2 makes new rows start at fleet 2, so index = fleetId - 2 below.
        EnsureRowCount(expeditions, 3, "第", startIndex: 2);

        for (var fleetId = 2; fleetId <= 4; fleetId++)
        {
            var index = fleetId - 2;
            var fleet = fleets.GetFleet(fleetId);
            var expedition = fleet?.Expedition;
            var label = $"第{fleetId}";
            expeditions[index].Label = label;
            expeditions[index].LabelText = label;
            expeditions[index].LabelIconKey = string.Empty;
            expeditions[index].IsStrikingForce = FleetFormat.IsStrikingForce(fleetId, fleet);
            expeditions[index].IsCombinedFleet = FleetFormat.IsInCombinedFleet(fleetId, combinedFleetType);

            // An active expedition takes priority and drops any stored completed display. Without
            // one, a stored completion shows its name with "完了". Otherwise the row shows the
            // fleet's role or idle state.
            if (expedition is not null)
            {
                completedExpeditionDisplays.Remove(fleetId);
                expeditions[index].Value = CountdownFormat.FormatExpeditionName(expedition);
                expeditions[index].Countdown = CountdownFormat.FormatCountdown(expedition.CompleteAt);
                expeditions[index].IsImminent = CountdownFormat.IsCountdownImminent(expedition.CompleteAt);
                expeditions[index].IsCompleted = CountdownFormat.IsCountdownComplete(expedition.CompleteAt);
            }
            else if (completedExpeditionDisplays.TryGetValue(fleetId, out var completedExpedition))
            {
                expeditions[index].Value = completedExpedition.Name;
                expeditions[index].Countdown = "完了";
                expeditions[index].IsImminent = false;
                expeditions[index].IsCompleted = true;
            }
            else
            {
                // The striking force check comes before the combined fleet check, so a fleet that
                // is both shows "遊撃部隊".
                expeditions[index].Value = expeditions[index].IsStrikingForce
                    ? "遊撃部隊"
                    : expeditions[index].IsCombinedFleet
                        ? "連合艦隊"
                        : "待機";
                expeditions[index].Countdown = "--";
                expeditions[index].IsImminent = false;
                expeditions[index].IsCompleted = false;
            }
        }
    }

    private static void EnsureRowCount(ObservableCollection<DockRowViewModel> rows, int count, string labelPrefix, int startIndex = 1, string labelIconKey = "")
    {
        while (rows.Count < count)
        {
            // Ids continue from the current row count: with startIndex 2 and an empty collection,
            // the new rows get ids 2, 3 and 4.
            var id = startIndex + rows.Count;
            var label = labelPrefix == "第" ? $"第{id}" : $"{labelPrefix}{id}";
            rows.Add(new DockRowViewModel
            {
                Label = label,
                LabelText = string.IsNullOrWhiteSpace(labelIconKey) ? label : $"{id}",
                LabelIconKey = labelIconKey,
                Value = "未受信",
                Countdown = "--"
            });
        }
    }
}
