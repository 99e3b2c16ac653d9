using System;
using System.Collections.Generic;
using System.Linq;
using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Windows;

public sealed class VoyageFleetEvaluationSortieViewModel
{
    public string StartedText { get; init; } = string.Empty;
    public string MapText { get; init; } = string.Empty;
    public string BattleCountText { get; init; } = string.Empty;
    public string DamageText { get; init; } = string.Empty;
    public string HitRateText { get; init; } = string.Empty;
    public string EvasionRateText { get; init; } = string.Empty;
    public string DamageStateText { get; init; } = string.Empty;
    public double DamageBarValue { get; init; }
    public bool HasModerateDamage { get; init; }
    public bool HasHeavyDamage { get; init; }
}

public sealed class VoyageFleetRankSummaryViewModel
{
    public string Rank { get; init; } = string.Empty;
    public int Count { get; init; }
    public double SharePercent { get; init; }
    /// <summary>
    /// Rank rows are shown as counts and shares with one decimal.
    /// </summary>
    public string CountText => $"{Count} 戦";
    public string ShareText => $"{SharePercent:F1}%";
}

public sealed class VoyageShipAppraisalSummaryViewModel
{
    private sealed class ShipAppraisalCounter(string name)
    {
        /// <summary>
        /// Damage states are kept as sets of voyage ids, so several hits in one sortie count that
        /// sortie once. Rates then divide by SortieCount.
        /// </summary>
        private readonly HashSet<string> moderateDamageSorties = new(StringComparer.Ordinal);
        private readonly HashSet<string> heavyDamageSorties = new(StringComparer.Ordinal);
        private readonly HashSet<string> heavyDamageReturns = new(StringComparer.Ordinal);

        public string Name { get; } = name;
        public int ShipId { get; private set; }
        public int SortieCount { get; set; }
        public int AttackCount { get; set; }
        public int HitCount { get; set; }
        public int TargetedCount { get; set; }
        public int EvadedCount { get; set; }
        public int TotalDamage { get; set; }
        public int MvpCount { get; set; }
        public int SpecialAttackCount { get; set; }
        public int RouteFlagshipAttackCount { get; private set; }
        public int RouteFlagshipSunkCount { get; private set; }
        public int BossFlagshipAttackCount { get; private set; }
        public int BossFlagshipSunkCount { get; private set; }
        public int FuelConsumed { get; private set; }
        public int AmmoConsumed { get; private set; }
        public int SupplyObservationCount { get; private set; }
        public void RecordShipId(int shipId)
        {
            // Only the first positive ship id is kept. Later sorties of the same name never
            // overwrite it, and zero or negative ids are ignored.
            if ((ShipId <= 0) && (shipId > 0))
                ShipId = shipId;
        }

        public void RecordSupply(VoyageShipRecord startingShip, VoyageShipRecord? endingShip)
        {
            // A supply sample needs an ending ship and positive fuel and ammo capacity. Otherwise
            // nothing is counted and SupplyObservationCount stays unchanged.
            if ((endingShip is null) || (startingShip.FuelCapacity <= 0) || (startingShip.AmmoCapacity <= 0))
                return;
            // A resupplied ship can show more fuel or ammo at the end, so negative consumption is
            // clamped to 0.
            FuelConsumed += Math.Max(0, startingShip.Fuel - endingShip.Fuel);
            AmmoConsumed += Math.Max(0, startingShip.Ammo - endingShip.Ammo);
            ++SupplyObservationCount;
        }

        public void RecordFlagshipAttack(bool isBoss, bool sunk)
        {
            if (isBoss)
            {
                ++BossFlagshipAttackCount;
                if (sunk)
                    ++BossFlagshipSunkCount;
            }
            else
            {
                ++RouteFlagshipAttackCount;
                if (sunk)
                    ++RouteFlagshipSunkCount;
            }
        }

        public void RecordDamageState(string voyageId, VoyageBattleEventRecord battleEvent, bool heavyDamageReturn)
        {
            if (VoyageJournalEvaluationSource.IsModerateOrWorseDamage(battleEvent))
                moderateDamageSorties.Add(voyageId);
            if (VoyageJournalEvaluationSource.IsHeavyOrWorseDamage(battleEvent))
                heavyDamageSorties.Add(voyageId);
            if (heavyDamageReturn)
                heavyDamageReturns.Add(voyageId);
        }

        public VoyageShipAppraisalViewModel ToViewModel(int maximumDamage)
        {
            var hitRate = VoyageJournalEvaluationSource.Percentage(HitCount, AttackCount);
            var evasionRate = VoyageJournalEvaluationSource.Percentage(EvadedCount, TargetedCount);
            var heavyDamageRate = VoyageJournalEvaluationSource.Percentage(heavyDamageSorties.Count, SortieCount);
            var mvpRate = VoyageJournalEvaluationSource.Percentage(MvpCount, SortieCount);
            // Damage is scored relative to the fleet's top scorer, so the best ship always gets
            // 100. Example: 1200 against a maximum of 1600 gives 75.0. The caller never passes
            // less than 1, so there is no division by zero.
            var damageScore = Math.Min(100, Math.Round((TotalDamage / (double)maximumDamage) * 100, 1));
            // Weights are damage 40%, hit rate 25%, evasion 15% and MVP 15%, with 10% of the
            // heavy-damage rate subtracted. The MVP rate is doubled and capped, so an MVP in half
            // the sorties already earns the full 100.
            var rawScore = (damageScore * 0.40) + (hitRate * 0.25) + (evasionRate * 0.15)
                + (Math.Min(100, mvpRate * 2) * 0.15) - (heavyDamageRate * 0.10);
            // The heavy-damage penalty can push the raw score below zero, so it is clamped back
            // into 0–100 after rounding to one decimal.
            var score = Math.Clamp(Math.Round(rawScore, 1), 0, 100);
            var grade = score >= 80 ? "A" : score >= 65 ? "B" : score >= 45 ? "C" : "D";
            return new VoyageShipAppraisalViewModel
            {
                Name = Name,
                ShipId = ShipId,
                SortieCount = SortieCount,
                TotalDamage = TotalDamage,
                DamageBarValue = damageScore,
                HitRateText = VoyageJournalEvaluationSource.RateText(HitCount, AttackCount),
                EvasionRateText = VoyageJournalEvaluationSource.RateText(EvadedCount, TargetedCount),
                HitTakenRateText = VoyageJournalEvaluationSource.RateText(TargetedCount - EvadedCount, TargetedCount),
                MvpText = $"{MvpCount} 回",
                MvpCount = MvpCount,
                SpecialAttackText = VoyageJournalEvaluationSource.RateText(SpecialAttackCount, AttackCount),
                RouteSnipeText = SnipeText(RouteFlagshipSunkCount, RouteFlagshipAttackCount),
                BossSnipeText = SnipeText(BossFlagshipSunkCount, BossFlagshipAttackCount),
                RouteSnipeSuccessCount = RouteFlagshipSunkCount,
                BossSnipeSuccessCount = BossFlagshipSunkCount,
                ModerateDamageText = VoyageJournalEvaluationSource.RateText(moderateDamageSorties.Count, SortieCount),
                HeavyDamageText = VoyageJournalEvaluationSource.RateText(heavyDamageSorties.Count, SortieCount),
                HeavyDamageReturnCount = heavyDamageReturns.Count,
                AppraisalScore = score,
                Grade = grade,
                OverallComment = BuildComment(score, hitRate, heavyDamageRate, MvpCount, SortieCount),
                CostEfficiencyText = BuildCostEfficiencyText(),
            };
        }

        private string BuildCostEfficiencyText()
        {
            // With no usable supply sample the ratio is not shown, which keeps it apart from a
            // real zero consumption.
            if (SupplyObservationCount == 0)
                return "帰投データ待ち";
            var consumed = FuelConsumed + AmmoConsumed;
            return consumed <= 0
                ? "補給消費なし"
                : $"D/燃弾 {(TotalDamage / (double)consumed):F1}";
        }
        private static string SnipeText(int sunkCount, int attackCount)
            => attackCount == 0 ? "--" : $"{sunkCount}/{attackCount}";

        private static string BuildComment(double score, double hitRate, double heavyDamageRate, int mvpCount,
            int sortieCount)
        {
            // Order matters: heavy-damage risk comes before poor accuracy, then an A grade, then
            // steady MVPs. A ship with both high risk and an A score gets the risk comment.
            if (heavyDamageRate >= 25)
                return "大破リスクを要確認。装備・編成の再点検を推奨";
            // A hit rate of 0 usually means no attacks were recorded, so it is excluded from the
            // accuracy warning.
            if ((hitRate > 0) && (hitRate < 55))
                return "ポテンシャルあり。命中補強の検討を推奨";
            if (score >= 80)
                return "文句なしのA評価。次期作戦でも主力に抜擢";
            // Steady means an MVP in at least half the sorties. Example: 3 MVPs in 6 sorties
            // qualifies.
            if ((mvpCount > 0) && (sortieCount > 0) && ((mvpCount * 2) >= sortieCount))
                return "MVPを安定して獲得。主力として堅実";
            return "戦闘記録を蓄積中。次の出撃で評価を更新";
        }
    }

    private sealed record ShipAttackContribution(ShipAppraisalCounter Counter, int? Damage);

    public int SortieCount { get; init; }
    public IReadOnlyList<VoyageShipAppraisalViewModel> Ships { get; init; }
        = Array.Empty<VoyageShipAppraisalViewModel>();

    public static VoyageShipAppraisalSummaryViewModel Create(IEnumerable<VoyageJournalRowViewModel> rows)
    {
        var sorties = VoyageJournalEvaluationSource.CreateSorties(rows);
        // Counters are keyed by ship name with ordinal comparison. Two ships with the same name
        // merge, and differently cased names stay apart.
        var counters = new Dictionary<string, ShipAppraisalCounter>(StringComparer.Ordinal);
        foreach (var sortie in sorties)
        {
            foreach (var member in VoyageFleetAccess.StartingMembers(sortie.Voyage))
            {
                // Members without a name are skipped, since the name is the counter key.
                if (string.IsNullOrWhiteSpace(member.Ship.Name))
                    continue;
                var counter = GetCounter(counters, member.Ship.Name);
                counter.RecordShipId(member.Ship.ShipId);
                ++counter.SortieCount;
                counter.RecordSupply(member.Ship, VoyageFleetAccess.FindEndingShip(
                    VoyageFleetAccess.EndingFleetOf(sortie.Voyage, member.Role), member.Ship));
            }
            foreach (var battle in sortie.Battles)
            {
                // Both MVP names are checked. An empty escort MVP is skipped.
                foreach (var mvpName in new[] { battle.MvpShipName, battle.MvpEscortShipName })
                {
                    if (string.IsNullOrWhiteSpace(mvpName))
                        continue;
                    var mvpCounter = FindCounter(counters, mvpName);
                    if (mvpCounter != null)
                        ++mvpCounter.MvpCount;
                }
                foreach (var battleEvent in battle.Events)
                {
                    if (VoyageJournalEvaluationSource.IsAttackAgainst(battleEvent, "enemy"))
                    {
                        foreach (var contribution in ResolveFriendlyAttackCounters(
                            counters, sortie.Voyage, battleEvent))
                        {
                            var counter = contribution.Counter;
                            ++counter.AttackCount;
                            // With a per-ship damage value, a hit means that value is above 0.
                            // Without one, the event's Miss flag decides.
                            counter.HitCount += IsHitContribution(battleEvent, contribution.Damage) ? 1 : 0;
                            counter.TotalDamage += contribution.Damage
                                ?? ResolveEventDamage(battleEvent);
                            counter.SpecialAttackCount += VoyageJournalEvaluationSource.HasSpecialAttack(battleEvent)
                                ? 1 : 0;
                            // Target slot 1 counts as the enemy flagship, split into route and
                            // boss by the battle.
                            if (battleEvent.TargetSlot == 1)
                                counter.RecordFlagshipAttack(battle.IsBoss, battleEvent.Sunk);
                        }
                    }
                    if (VoyageJournalEvaluationSource.IsAttackAgainst(battleEvent, "friendly"))
                    {
                        var counter = FindCounter(counters, sortie.Voyage, battleEvent.TargetRef,
                            battleEvent.Target);
                        if (counter != null)
                        {
                            ++counter.TargetedCount;
                            counter.EvadedCount += battleEvent.Miss ? 1 : 0;
                            counter.RecordDamageState(sortie.Voyage.VoyageId, battleEvent,
                                IsHeavyDamageReturn(sortie.Voyage, battleEvent));
                        }
                    }
                    else if (battleEvent.TargetSide == "friendly"
                        && VoyageJournalEvaluationSource.IsModerateOrWorseDamage(battleEvent))
                    {
                        FindCounter(counters, sortie.Voyage, battleEvent.TargetRef, battleEvent.Target)
                            ?.RecordDamageState(sortie.Voyage.VoyageId, battleEvent,
                            IsHeavyDamageReturn(sortie.Voyage, battleEvent));
                    }
                }
            }
        }
        // Math.Max keeps the divisor at 1 or more even when every ship dealt 0 damage. The empty
        // check avoids Max throwing on no counters.
        var maximumDamage = counters.Count == 0 ? 1 : Math.Max(1,
            counters.Values.Max(counter => counter.TotalDamage));
        var ships = counters.Values
            .Where(counter => (counter.SortieCount > 0) || (counter.AttackCount > 0)
                || (counter.TargetedCount > 0))
            .Select(counter => counter.ToViewModel(maximumDamage))
            .OrderByDescending(item => item.AppraisalScore)
            .ThenByDescending(item => item.TotalDamage)
            .ThenBy(item => item.Name, StringComparer.Ordinal)
            .ToArray();
        return new VoyageShipAppraisalSummaryViewModel
        {
            SortieCount = sorties.Count,
            Ships = ships,
        };
    }

    private static ShipAppraisalCounter GetCounter(IDictionary<string, ShipAppraisalCounter> counters,
        string name)
    {
        if (!counters.TryGetValue(name, out var counter))
        {
            counter = new ShipAppraisalCounter(name);
            counters[name] = counter;
        }
        return counter;
    }

    private static ShipAppraisalCounter? FindCounter(IDictionary<string, ShipAppraisalCounter> counters,
        string name)
    {
        if (counters.TryGetValue(name, out var counter))
            return counter;
        // The name is added only when the dictionary is empty, so an MVP or combatant name seen
        // before any starting member is still counted. Once any counter exists, an unknown name
        // returns null and its event is dropped.
        return counters.Count == 0 && !string.IsNullOrWhiteSpace(name) ? GetCounter(counters, name) : null;
    }

    private static ShipAppraisalCounter? FindCounter(IDictionary<string, ShipAppraisalCounter> counters,
        VoyageRecord voyage, VoyageCombatantRecord? combatant, string fallbackName)
    {
        var ship = VoyageFleetAccess.FindStartingShip(voyage, combatant);
        // The ship resolved from the combatant reference takes priority. The raw name is used only
        // when none is found.
        return ship is not null ? FindCounter(counters, ship.Name) : FindCounter(counters, fallbackName);
    }

    private static IReadOnlyList<ShipAttackContribution> ResolveFriendlyAttackCounters(
        IDictionary<string, ShipAppraisalCounter> counters, VoyageRecord voyage,
        VoyageBattleEventRecord battleEvent)
    {
        // Only attackers on the friendly side are credited. Enemy references in a mixed list are
        // dropped.
        VoyageCombatantRecord[] references = battleEvent.AttackerRefs?
            .Where(reference => string.Equals(reference.Side, "friendly", StringComparison.Ordinal))
            .ToArray() ?? Array.Empty<VoyageCombatantRecord>();
        if (references.Length > 0)
        {
            var damageBreakdown = VoyageJournalEvaluationSource.ResolveDamageBreakdown(battleEvent);
            var contributions = new List<ShipAttackContribution>();
            for (var index = 0; index < references.Length; ++index)
            {
                var counter = FindCounter(counters, voyage, references[index], battleEvent.Attacker);
                if (counter != null)
                    contributions.Add(new ShipAttackContribution(counter,
                        damageBreakdown.Count == references.Length ? damageBreakdown[index] : null));
            }
            return contributions;
        }
        // With no friendly references, the single attacker reference or name is used, and it gets
        // no per-ship damage.
        var fallback = FindCounter(counters, voyage, battleEvent.AttackerRef, battleEvent.Attacker);
        return fallback is null
            ? Array.Empty<ShipAttackContribution>()
            : new[] { new ShipAttackContribution(fallback, null) };
    }

    private static int ResolveEventDamage(VoyageBattleEventRecord battleEvent)
        => battleEvent.Miss || battleEvent.Damage is null
            ? 0 : Math.Max(0, battleEvent.Damage.Value);

    private static bool IsHitContribution(VoyageBattleEventRecord battleEvent, int? damage)
        => damage.HasValue ? damage.Value > 0 : !battleEvent.Miss;

    private static bool IsHeavyDamageReturn(VoyageRecord voyage, VoyageBattleEventRecord battleEvent)
    {
        // The route end is the node with the highest Sequence. A sortie counts as a heavy-damage
        // return only if it ended at a non-boss node with NextRoute 0.
        var routeEnd = voyage.Nodes.OrderBy(node => node.Sequence).LastOrDefault();
        return VoyageJournalEvaluationSource.IsHeavyOrWorseDamage(battleEvent)
            && (routeEnd is not null) && !routeEnd.IsBoss && (routeEnd.NextRoute == 0);
    }
}

public sealed class VoyageShipAppraisalViewModel
{
    public string Name { get; init; } = string.Empty;
    public int ShipId { get; init; }
    public int SortieCount { get; init; }
    public int TotalDamage { get; init; }
    public double DamageBarValue { get; init; }
    public string HitRateText { get; init; } = string.Empty;
    public string EvasionRateText { get; init; } = string.Empty;
    public string HitTakenRateText { get; init; } = string.Empty;
    public string MvpText { get; init; } = string.Empty;
    public int MvpCount { get; init; }
    public string SpecialAttackText { get; init; } = string.Empty;
    public string RouteSnipeText { get; init; } = string.Empty;
    public string BossSnipeText { get; init; } = string.Empty;
    public int RouteSnipeSuccessCount { get; init; }
    public int BossSnipeSuccessCount { get; init; }
    public string ModerateDamageText { get; init; } = string.Empty;
    public string HeavyDamageText { get; init; } = string.Empty;
    public int HeavyDamageReturnCount { get; init; }
    public double AppraisalScore { get; init; }
    public string ScoreText => $"{AppraisalScore:F1}";
    public string Grade { get; init; } = string.Empty;
    public string OverallComment { get; init; } = string.Empty;
    public string SortieCountText => $"{SortieCount} 回";
    public string DamageText => TotalDamage.ToString();
    public string CostEfficiencyText { get; init; } = string.Empty;
    public string HeavyReturnText => HeavyDamageReturnCount == 0 ? "なし"
        : $"{HeavyDamageReturnCount} 回";
}

public sealed class VoyageShipViewModel
{
    public string SlotText { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string LevelText { get; init; } = string.Empty;
    public string HpText { get; init; } = string.Empty;
    public string ConditionText { get; init; } = string.Empty;
    public string SupplyText { get; init; } = string.Empty;
    public string Warning { get; init; } = string.Empty;
    public string FleetLabel { get; init; } = string.Empty;

    public static VoyageShipViewModel FromRecord(VoyageShipRecord ship, string fleetLabel = "") => new()
    {
        FleetLabel = fleetLabel,
        SlotText = ship.Slot.ToString(),
        Name = ship.Name,
        LevelText = "Lv " + ship.Level,
        HpText = $"{ship.CurrentHp}/{ship.MaxHp}",
        ConditionText = "cond " + ship.Condition,
        SupplyText = $"燃 {ship.FuelPercent}% / 弾 {ship.AmmoPercent}%",
        Warning = string.IsNullOrWhiteSpace(ship.Warning) ? "-" : ship.Warning,
    };
}

public sealed class VoyageNodeViewModel
{
    public string SequenceText { get; init; } = string.Empty;
    public string TimeText { get; init; } = string.Empty;
    public string NodeText { get; init; } = string.Empty;
    public string EventKind { get; init; } = string.Empty;
    public string ResourceText { get; init; } = string.Empty;
    public string FormationText { get; init; } = string.Empty;
    public string BossText { get; init; } = string.Empty;
    public string BattleText { get; init; } = string.Empty;
    public static VoyageNodeViewModel FromRecord(VoyageNodeRecord node) => new()
    {
        SequenceText = node.Sequence.ToString(),
        TimeText = node.ObservedAt.ToString("HH:mm:ss"),
        NodeText = node.NodeLabel,
        EventKind = node.EventKind,
        ResourceText = string.IsNullOrWhiteSpace(node.ResourceText) ? "-" : node.ResourceText,
        FormationText = string.IsNullOrWhiteSpace(node.FormationText) ? "-" : node.FormationText,
        BossText = node.IsBoss ? "ボス" : "-",
        BattleText = string.IsNullOrWhiteSpace(node.BattleId) ? "-" : "戦闘",
    };
}
