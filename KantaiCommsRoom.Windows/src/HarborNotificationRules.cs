/*
 * Decides when to post completion notices for repair docks, construction docks, expeditions and
 * fleet condition recovery, and sends each notice to both the log callback and the toast callback.
 * Settings and the harbor snapshot are read through delegates on each call, so the values are
 * always current. Each notice is identified by a key made of category, id and target time in Unix
 * seconds. The set of fired keys is shared by every category and suppresses repeats. The per-fleet
 * recovery targets are only stored here for callers to set, read and save;
 * NotifyConditionRecovered does not look them up itself.
 */
using System.Linq;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Windows.Services;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// ハーバーの完了系通知ルール。
/// 条件回復ターゲットの追跡と、入渠/建造/遠征の「もうすぐ完了」通知を提案する。
/// 通知本文・見出し・発火キーはこのクラスに集約するが、永続化は行わずメモリ内に留める。
/// </summary>
internal sealed class HarborNotificationRules
{
    /// <summary>
    /// Once an add pushes the set past 256 keys, it is emptied, and keys fired earlier can then
    /// fire again.
    /// </summary>
    private const int MaxFiredCompletionKeys = 256;

    private readonly Func<AppSettings> currentSettings;
    private readonly Func<HarborSnapshot> currentHarborSnapshot;
    private readonly Action<string> addNotification;
    private readonly Action<string, string> showToast;
    private readonly Func<DateTimeOffset> nowProvider;
    private readonly HashSet<string> firedCompletionKeys = new();
    /// <summary>
    /// Maps fleet id to its condition recovery time; there is at most one target per fleet.
    /// </summary>
    private readonly Dictionary<int, DateTimeOffset> conditionRecoveryTargets = new();

    public HarborNotificationRules(
        Func<AppSettings> currentSettings,
        Func<HarborSnapshot> currentHarborSnapshot,
        Action<string> addNotification,
        Action<string, string> showToast)
        : this(currentSettings, currentHarborSnapshot, addNotification, showToast, null)
    {
    }

    /// <summary>
    /// The public constructor passes null for the clock, so it uses the local system time.
    /// </summary>
    internal HarborNotificationRules(
        Func<AppSettings> currentSettings,
        Func<HarborSnapshot> currentHarborSnapshot,
        Action<string> addNotification,
        Action<string, string> showToast,
        Func<DateTimeOffset>? nowProvider)
    {
        this.currentSettings = currentSettings;
        this.currentHarborSnapshot = currentHarborSnapshot;
        this.addNotification = addNotification;
        this.showToast = showToast;
        this.nowProvider = nowProvider ?? (() => DateTimeOffset.Now);
    }

    internal int FiredCompletionKeyCount => firedCompletionKeys.Count;

    public bool HasConditionRecoveryTargets => conditionRecoveryTargets.Count > 0;

    public void SetConditionRecoveryTarget(int fleetId, DateTimeOffset target)
    {
        // Setting a target again for the same fleet replaces the earlier one.
        conditionRecoveryTargets[fleetId] = target;
    }

    public void ClearConditionRecoveryTarget(int fleetId)
    {
        conditionRecoveryTargets.Remove(fleetId);
    }

    public bool TryGetConditionRecoveryTarget(int fleetId, out DateTimeOffset target)
    {
        return conditionRecoveryTargets.TryGetValue(fleetId, out target);
    }

    // 艦隊 ID が 1〜maxFleetId の範囲内のターゲットだけを、永続化用の状態として返す
    public IReadOnlyList<ConditionRecoveryTargetState> GetConditionRecoveryTargets(int maxFleetId)
    {
        // Returns the shared empty array and skips the LINQ work when nothing is stored; for
        // example, with maxFleetId 4, ids 0 or 5 are dropped and ids 1 to 4 are kept.
        if (conditionRecoveryTargets.Count == 0)
        {
            return Array.Empty<ConditionRecoveryTargetState>();
        }

        return conditionRecoveryTargets
            .Where(pair => pair.Key >= 1 && pair.Key <= maxFleetId)
            .Select(pair => new ConditionRecoveryTargetState(pair.Key, pair.Value))
            .ToArray();
    }

    public void NotifyConditionRecovered(int fleetId, DateTimeOffset target)
    {
        var settings = currentSettings();
        if (!settings.NotifyConditionRecovery)
        {
            return;
        }

        // Sub-second parts are dropped from the key, so targets in the same second collapse into
        // one key, e.g. fleet 2 at Unix 1000 gives "cond:2:1000".
        var key = $"cond:{fleetId}:{target.ToUnixTimeSeconds()}";
        // The settings check comes before key registration, so a notice suppressed because the
        // setting is off does not use up its key.
        if (!TryRegisterCompletionKey(key))
        {
            return;
        }

        // When the fleet is missing from the snapshot or its name is blank, the parenthesised name
        // is left out.
        var fleet = currentHarborSnapshot().GetFleet(fleetId);
        var name = fleet?.Name;
        var nameSuffix = string.IsNullOrWhiteSpace(name) ? string.Empty : $"（{name}）";
        var message = $"{FleetFormat.ToFleetHeader(fleetId)}{nameSuffix}のコンディションが回復しました";
        addNotification($"[コンディション] {message}");
        showToast("コンディション回復", message);
    }

    /// <summary>
    /// Uses the snapshot passed in, not the snapshot delegate; repairs and construction warn 60
    /// seconds ahead, while expeditions use the lead time from the settings.
    /// </summary>
    public void CheckTimerCompletions(HarborSnapshot snapshot)
    {
        var settings = currentSettings();

        foreach (var dock in snapshot.RepairDocks)
        {
            // A blank ship name falls back to a dock label such as "ドック3".
            var targetName = string.IsNullOrWhiteSpace(dock.ShipName) ? $"ドック{dock.DockId}" : dock.ShipName;
            MaybeNotifyCompletion(
                "入渠",
                dock.DockId,
                dock.CompleteAt,
                $"まもなく完了: {targetName}",
                settings.NotifyRepair,
                60);
        }

        foreach (var dock in snapshot.ConstructionDocks)
        {
            MaybeNotifyCompletion(
                "建造",
                dock.DockId,
                dock.CompleteAt,
                $"まもなく完了: ドック{dock.DockId}",
                settings.NotifyConstruction,
                60);
        }

        foreach (var fleet in snapshot.Fleets)
        {
            if (fleet.Expedition is not null)
            {
                MaybeNotifyCompletion(
                    "遠征",
                    fleet.FleetId,
                    fleet.Expedition.CompleteAt,
                    $"まもなく帰投: 第{fleet.FleetId}艦隊 {CountdownFormat.FormatExpeditionName(fleet.Expedition)}",
                    settings.NotifyExpedition,
                    settings.ExpeditionNotifyLeadSeconds);
            }
        }
    }

    /// <summary>
    /// Returns true only when the key is new. If adding it makes 257 keys, the set is cleared and
    /// this key is put back, so the count becomes 1 and this key still blocks a repeat.
    /// </summary>
    internal bool TryRegisterCompletionKey(string key)
    {
        if (!firedCompletionKeys.Add(key))
        {
            return false;
        }

        // 発火済み時刻キーの集合は入渠・建造・遠征・条件回復で共用。
        // 上限を超えたら一度クリアして、無限に増えないようにする。
        if (firedCompletionKeys.Count > MaxFiredCompletionKeys)
        {
            firedCompletionKeys.Clear();
            firedCompletionKeys.Add(key);
        }

        return true;
    }

    private void MaybeNotifyCompletion(
        string category,
        int id,
        DateTimeOffset? completeAt,
        string message,
        bool enabled,
        int leadSeconds)
    {
        // Passes when the remaining time is at most the lead. With a lead of 60, a completion 45 s
        // away fires but one 90 s away waits. A time already past gives a negative span, so a
        // completion first seen late still fires once.
        if (!enabled || completeAt is null || completeAt.Value - nowProvider() > TimeSpan.FromSeconds(leadSeconds))
        {
            return;
        }

        // A changed CompleteAt gives a new key, e.g. "入渠:1:1000", so a rescheduled timer can
        // notify again.
        var key = $"{category}:{id}:{completeAt.Value.ToUnixTimeSeconds()}";
        if (!TryRegisterCompletionKey(key))
        {
            return;
        }

        addNotification($"[{category}] {message}");
        showToast(category, message);
    }
}
