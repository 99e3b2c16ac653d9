/*
 * Turns voyage journal rows into a fleet evaluation summary. VoyageJournalEvaluationSource groups
 * the rows into sorties, and CreateSortie reduces each one to a SortieEvaluationInput. Create adds
 * those up into fleet-wide counts and rates, builds per-sortie rows whose damage bars are scaled
 * against the busiest sortie, and tallies battle ranks. After Create returns, the rate and text
 * properties are computed on demand from the stored counts.
 */
using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Windows
{
    public sealed class VoyageFleetEvaluationViewModel
    {
        public int SortieCount { get; init; }
        public int BattleCount { get; init; }
        public int FriendlyAttackCount { get; init; }
        public int FriendlyHitCount { get; init; }
        public int EnemyAttackCount { get; init; }
        public int EnemyEvadedCount { get; init; }
        public int TotalDamage { get; init; }
        public double AverageDamage { get; init; }
        public int ModerateDamageSortieCount { get; init; }
        public int HeavyDamageSortieCount { get; init; }
        public IReadOnlyList<VoyageFleetEvaluationSortieViewModel> Sorties { get; init; } = Array.Empty<VoyageFleetEvaluationSortieViewModel>();

        /// <summary>
        /// Percentage and RateText take a numerator and then a denominator. The hit rate divides
        /// hits by all attacks aimed at the enemy side.
        /// </summary>
        public double HitRatePercent => VoyageJournalEvaluationSource.Percentage(FriendlyHitCount, FriendlyAttackCount);
        public double EvasionRatePercent => VoyageJournalEvaluationSource.Percentage(EnemyEvadedCount, EnemyAttackCount);
        public double ModerateDamageRatePercent => VoyageJournalEvaluationSource.Percentage(ModerateDamageSortieCount, SortieCount);
        public double HeavyDamageRatePercent => VoyageJournalEvaluationSource.Percentage(HeavyDamageSortieCount, SortieCount);
        /// <summary>
        /// Returns "--" when no friendly attack hit. Otherwise it shows one decimal place, so
        /// 12.345 becomes "12.3" in the current culture's format.
        /// </summary>
        public string AverageDamageText => FriendlyHitCount == 0 ? "--" : AverageDamage.ToString("F1");
        public string HitRateText => VoyageJournalEvaluationSource.RateText(FriendlyHitCount, FriendlyAttackCount);
        public string EvasionRateText => VoyageJournalEvaluationSource.RateText(EnemyEvadedCount, EnemyAttackCount);
        public string ModerateDamageRateText => VoyageJournalEvaluationSource.RateText(ModerateDamageSortieCount, SortieCount);
        public string HeavyDamageRateText => VoyageJournalEvaluationSource.RateText(HeavyDamageSortieCount, SortieCount);
        /// <summary>
        /// Seven battles over three sorties gives 2.333..., shown as "2.3". Checking for zero
        /// sorties first avoids dividing by zero.
        /// </summary>
        public string AverageBattlesPerSortieText => SortieCount == 0 ? "--" : ((double)BattleCount / SortieCount).ToString("F1");

        public static VoyageFleetEvaluationViewModel Create(IEnumerable<VoyageJournalRowViewModel> rows)
        {
            var sorties = VoyageJournalEvaluationSource.CreateSorties(rows)
                .Select(CreateSortie)
                .ToArray();
            var battleEvents = sorties.SelectMany(static item => item.Events).ToArray();
            // Events that target the enemy side are the fleet's own attacks, so they feed
            // FriendlyAttackCount and FriendlyHitCount. Events that target the friendly side feed
            // the enemy attack and evasion counts.
            var enemyEvents = battleEvents.Where(static item => VoyageJournalEvaluationSource.IsAttackAgainst(item, "enemy")).ToArray();
            var friendlyEvents = battleEvents.Where(static item => VoyageJournalEvaluationSource.IsAttackAgainst(item, "friendly")).ToArray();
            // Only events that carry a damage value count toward the total and the average, and
            // negative damage is clamped to zero. For example, damages 30, -5 and null give a
            // total of 30 and an average of 15.
            var damageEvents = enemyEvents.Where(static item => item.Damage.HasValue).ToArray();
            // The largest sortie total serves as the 100% mark for the per-sortie damage bars. The
            // floor of 1 keeps the division in ToViewModel defined when there are no sorties or
            // every sortie dealt zero damage.
            var maximumDamage = sorties.Length == 0
                ? 1
                : Math.Max(1, sorties.Max(static item => item.TotalDamage));

            return new()
            {
                SortieCount = sorties.Length,
                BattleCount = sorties.Sum(static item => item.BattleCount),
                FriendlyAttackCount = enemyEvents.Length,
                FriendlyHitCount = enemyEvents.Count(static item => !item.Miss),
                EnemyAttackCount = friendlyEvents.Length,
                EnemyEvadedCount = friendlyEvents.Count(static item => item.Miss),
                TotalDamage = damageEvents.Sum(static item => Math.Max(0, item.Damage!.Value)),
                AverageDamage = damageEvents.Length == 0
                    ? 0
                    : damageEvents.Average(static item => Math.Max(0, item.Damage!.Value)),
                ModerateDamageSortieCount = sorties.Count(static item => item.HasModerateDamage),
                HeavyDamageSortieCount = sorties.Count(static item => item.HasHeavyDamage),
                BossArrivalCount = sorties.Count(static item => item.HasBossBattle),
                VictorySortieCount = sorties.Count(static item => item.IsVictory),
                Sorties = sorties.Select(item => item.ToViewModel(maximumDamage)).ToArray(),
                RankSummaries = CreateRankSummaries(sorties)
            };
        }

        public int BossArrivalCount { get; init; }
        public int VictorySortieCount { get; init; }
        public string BossArrivalRateText => VoyageJournalEvaluationSource.RateText(BossArrivalCount, SortieCount);
        public string VictoryRateText => VoyageJournalEvaluationSource.RateText(VictorySortieCount, SortieCount);
        public IReadOnlyList<VoyageFleetRankSummaryViewModel> RankSummaries { get; init; } = Array.Empty<VoyageFleetRankSummaryViewModel>();

        /// <summary>
        /// Reduces one grouped sortie to the counts and flags used for both the fleet totals and
        /// its display row. It uses the same enemy/friendly split and the same clamping as Create.
        /// </summary>
        private static SortieEvaluationInput CreateSortie(VoyageJournalEvaluationSortie sortie)
        {
            var voyage = sortie.Voyage;
            var battles = sortie.Battles;
            var events = sortie.Events;
            var enemyEvents = events.Where(static item => VoyageJournalEvaluationSource.IsAttackAgainst(item, "enemy")).ToArray();
            var friendlyEvents = events.Where(static item => VoyageJournalEvaluationSource.IsAttackAgainst(item, "friendly")).ToArray();
            var totalDamage = enemyEvents
                .Where(static item => item.Damage.HasValue)
                .Sum(static item => Math.Max(0, item.Damage!.Value));
            // Damage states only look at events that hit the friendly side. A single such event is
            // enough to flag the whole sortie.
            var hasModerateDamage = events.Any(static item => item.TargetSide == "friendly" && VoyageJournalEvaluationSource.IsModerateOrWorseDamage(item));
            var hasHeavyDamage = events.Any(static item => item.TargetSide == "friendly" && VoyageJournalEvaluationSource.IsHeavyOrWorseDamage(item));
            var hasBossBattle = battles.Any(static item => item.IsBoss);
            // Victory depends only on the rank of the last battle. A sortie with no battles passes
            // null, which does not count as a victory.
            var isVictory = IsVictory(battles.LastOrDefault()?.ResultRank);

            return new(
                voyage.StartedAt,
                voyage.MapText,
                battles.Count,
                totalDamage,
                enemyEvents.Length,
                enemyEvents.Count(static item => !item.Miss),
                friendlyEvents.Length,
                friendlyEvents.Count(static item => item.Miss),
                hasModerateDamage,
                hasHeavyDamage,
                hasBossBattle,
                isVictory,
                battles.Select(static battle => battle.ResultRank).ToArray(),
                events);
        }

        private static bool IsVictory(string? rank)
        {
            // Only the exact, case-sensitive ranks S, A and B count as a win. C, D, E and any
            // other value do not.
            return rank is "S" or "A" or "B";
        }

        private static IReadOnlyList<VoyageFleetRankSummaryViewModel> CreateRankSummaries(IReadOnlyList<SortieEvaluationInput> sorties)
        {
            // Null or blank ranks are dropped before counting, so they neither form a group nor
            // inflate the total used for shares.
            var ranks = sorties
                .SelectMany(item => item.BattleRanks)
                .Where(rank => !string.IsNullOrWhiteSpace(rank))
                .ToArray();
            var total = ranks.Length;
            // Grouping is ordinal, so "s" and "S" would be counted separately. Ranks S, S, A give
            // S at 2 (66.7%) and A at 1 (33.3%). Because each share is rounded on its own, the
            // shares may not add up to exactly 100.
            return ranks
                .GroupBy(rank => rank, StringComparer.Ordinal)
                .Select(group => new VoyageFleetRankSummaryViewModel
                {
                    Rank = group.Key,
                    Count = group.Count(),
                    SharePercent = total == 0
                        ? 0
                        : Math.Round((double)group.Count() / total * 100, 1)
                })
                .OrderBy(item => RankSortKey(item.Rank))
                .ToArray();
        }

        /// <summary>
        /// Sorts ranks from S through E. Every other value gets key 6 and appears last, and because
        /// OrderBy is stable, those ranks keep their grouping order among themselves.
        /// </summary>
        private static int RankSortKey(string rank)
        {
            return rank switch
            {
                "S" => 0,
                "A" => 1,
                "B" => 2,
                "C" => 3,
                "D" => 4,
                "E" => 5,
                _ => 6
            };
        }

        /// <summary>
        /// Holds one sortie's results: the counts shown in its row, the flags counted across the
        /// fleet, the ranks for the rank summary and the raw events that Create flattens again for
        /// the fleet totals.
        /// </summary>
        private sealed record SortieEvaluationInput(
            DateTimeOffset StartedAt,
            string? MapText,
            int BattleCount,
            int TotalDamage,
            int FriendlyAttackCount,
            int FriendlyHitCount,
            int EnemyAttackCount,
            int EnemyEvadedCount,
            bool HasModerateDamage,
            bool HasHeavyDamage,
            bool HasBossBattle,
            bool IsVictory,
            IReadOnlyList<string?> BattleRanks,
            IReadOnlyList<VoyageBattleEventRecord> Events)
        {
            public VoyageFleetEvaluationSortieViewModel ToViewModel(int maximumDamage)
            {
                // The start time is converted to the local time zone. The bar is a percentage of
                // maximumDamage, so 450 against a maximum of 600 gives 75.0. For the damage state
                // text, heavy damage takes precedence over moderate damage.
                return new()
                {
                    StartedText = StartedAt.ToLocalTime().ToString("MM/dd HH:mm"),
                    MapText = MapText,
                    BattleCountText = $"{BattleCount}戦",
                    DamageText = TotalDamage.ToString(),
                    DamageBarValue = Math.Round(TotalDamage / (double)maximumDamage * 100, 1),
                    HitRateText = VoyageJournalEvaluationSource.RateText(FriendlyHitCount, FriendlyAttackCount),
                    EvasionRateText = VoyageJournalEvaluationSource.RateText(EnemyEvadedCount, EnemyAttackCount),
                    DamageStateText = HasHeavyDamage ? "大破あり" : HasModerateDamage ? "中破あり" : "損害軽微",
                    HasHeavyDamage = HasHeavyDamage,
                    HasModerateDamage = HasModerateDamage
                };
            }
        }
    }
}
