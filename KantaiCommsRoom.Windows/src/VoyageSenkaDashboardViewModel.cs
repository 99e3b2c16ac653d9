/*
 * Builds a month's senka dashboard from voyage journal rows, senka observations and quest rewards,
 * with every time filter driven by the operation period that SenkaCalculator derives from the
 * current time. CreateCurrentMonth keeps the sorties started inside the period and totals their
 * headquarters experience, battle senka, extra operation senka and quest senka. It then compares
 * the latest server observation with the battles and rewards recorded before that observation's
 * ranking cutoff. It also builds per-day totals and calls CreateReconciliations, which splits the
 * same battles and rewards into intervals between successive cutoffs.
 */
using KantaiCommsRoom.Core.Kancolle.Calculations;
using KantaiCommsRoom.Core.Kancolle.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// Immutable snapshot: every value is set once through init, and the Text properties only format
/// those values for display.
/// </summary>
public sealed class VoyageSenkaDashboardViewModel
{
    public string MonthText { get; init; } = string.Empty;
    public int SortieCount { get; init; }
    public int BattleCount { get; init; }
    public int CapturedBattleCount { get; init; }
    public int HeadquartersExperience { get; init; }
    public decimal BattleSenka { get; init; }
    public int ExtraOperationSenka { get; init; }
    public decimal CalculatedSenka { get; init; }
    public int QuestSenka { get; init; }
    public decimal AccountedSenka { get; init; }
    /// <summary>
    /// Null when no observation falls inside the ranking observation window.
    /// </summary>
    public int? ServerSenka { get; init; }
    /// <summary>
    /// Null whenever ServerSenka is null or there is no cutoff to compare against.
    /// </summary>
    public decimal? Difference { get; init; }
    public IReadOnlyList<VoyageSenkaDailyViewModel> Days { get; init; } = [];
    public IReadOnlyList<VoyageSenkaSortieViewModel> Sorties { get; init; } = [];
    public IReadOnlyList<VoyageSenkaReconciliationViewModel> Reconciliations { get; init; } = [];

    public string BattleSenkaText => BattleSenka.ToString("N4");

    public string ExtraOperationSenkaText => ExtraOperationSenka.ToString("N0");

    public string CalculatedSenkaText => CalculatedSenka.ToString("N4");

    public string QuestSenkaText => QuestSenka.ToString("N0");

    public string AccountedSenkaText => AccountedSenka.ToString("N4");

    public string ServerSenkaText => ServerSenka?.ToString("N0") ?? "--";

    /// <summary>
    /// SenkaDisplayFormat.Signed renders the difference with its sign, so a shortfall and a surplus
    /// read differently.
    /// </summary>
    public string DifferenceText => Difference is null
        ? "--"
        : SenkaDisplayFormat.Signed(Difference.Value, "N4");

    /// <summary>
    /// Coverage compares battles that yielded experience or extra operation senka against all
    /// battles, which shows whether experience capture was missed.
    /// </summary>
    public string CoverageText => BattleCount == 0
        ? "戦闘記録なし"
        : $"{CapturedBattleCount:N0} / {BattleCount:N0} 戦で司令部経験値を確認";

    public static VoyageSenkaDashboardViewModel CreateCurrentMonth(
        IEnumerable<VoyageJournalRowViewModel> rows,
        IEnumerable<SenkaObservation> observations,
        IEnumerable<QuestSenkaReward> questRewards,
        DateTimeOffset now)
    {
        // The period supplies two separate windows: one for sortie start times and one for ranking
        // observations.
        var period = SenkaCalculator.GetOperationPeriod(now);
        var voyages = VoyageJournalEvaluationSource.CreateSorties(rows)
            .Select(sortie => sortie.Voyage)
            .Where(voyage =>
            {
                // Times are compared in local time; the window includes its start and excludes its
                // end.
                var localStart = voyage.StartedAt.ToLocalTime();
                return localStart >= period.SortieStart && localStart < period.SortieEnd;
            })
            .OrderByDescending(voyage => voyage.StartedAt)
            .ToArray();

        var sorties = voyages.Select(VoyageSenkaSortieViewModel.Create).ToArray();
        var battleCount = voyages.Sum(voyage => voyage.Battles.Count);
        // A battle with zero experience and zero extra operation senka counts as uncaptured, even
        // if it was recorded.
        var capturedBattleCount = voyages.Sum(voyage => voyage.Battles.Count(
            battle => battle.HeadquartersExperienceGained > 0 || battle.ExtraOperationSenka > 0));
        var headquartersExperience = voyages.Sum(SenkaCalculator.GetHeadquartersExperience);
        var battleSenka = voyages.Sum(SenkaCalculator.GetBattleSenka);
        var extraOperationSenka = voyages.Sum(SenkaCalculator.GetExtraOperationSenka);
        var calculatedSenka = battleSenka + extraOperationSenka;
        var rewards = questRewards
            .Where(reward =>
            {
                var localStart = reward.ObservedAt.ToLocalTime();
                return localStart >= period.SortieStart && localStart < period.SortieEnd;
            })
            .OrderBy(reward => reward.ObservedAt)
            .ToArray();
        var questSenka = rewards.Sum(reward => reward.Senka);
        var accountedSenka = calculatedSenka + questSenka;

        // Only the latest observation in the ranking window is used for ServerSenka; LastOrDefault
        // yields null when the window is empty.
        var latestObservation = observations
            .Where(observation =>
            {
                var localStart = observation.ObservedAt.ToLocalTime();
                return localStart >= period.RankingObservationStart && localStart < period.RankingObservationEnd;
            })
            .OrderBy(observation => observation.ObservedAt)
            .LastOrDefault();
        var serverSenka = latestObservation?.Senka;
        // The server figure only includes activity before its cutoff, so later battles must be
        // left out of the comparison.
        var latestCutoff = latestObservation is null ? (DateTimeOffset?)null : SenkaCalculator.GetRankingCutoff(latestObservation.ObservedAt);
        // Example: server 1200, battle senka before the cutoff 1100.5, quest senka 50, giving a
        // Difference of 1200 − 1100.5 − 50 = 49.5.
        decimal? comparedCalculatedSenka = latestCutoff is null
            ? null
            : voyages.SelectMany(voyage => voyage.Battles)
                .Where(battle => BattleObservedAt(battle) < latestCutoff.Value)
                .Sum(CalculateBattleSenka);
        // Zero when there is no cutoff; Difference is null in that case anyway.
        var comparedQuestSenka = latestCutoff is null
            ? 0
            : rewards.Where(reward => reward.ObservedAt.ToLocalTime() < latestCutoff.Value).Sum(reward => reward.Senka);
        return new VoyageSenkaDashboardViewModel
        {
            MonthText = period.MonthStart.ToString("yyyy年M月"),
            SortieCount = voyages.Length,
            BattleCount = battleCount,
            CapturedBattleCount = capturedBattleCount,
            HeadquartersExperience = headquartersExperience,
            BattleSenka = battleSenka,
            ExtraOperationSenka = extraOperationSenka,
            CalculatedSenka = calculatedSenka,
            QuestSenka = questSenka,
            AccountedSenka = accountedSenka,
            ServerSenka = serverSenka,
            Difference = serverSenka is null || comparedCalculatedSenka is null
                ? null
                : serverSenka.Value - comparedCalculatedSenka.Value - comparedQuestSenka,
            Days = sorties
                .GroupBy(sortie => sortie.StartedAt.ToLocalTime().Date)
                .OrderByDescending(group => group.Key)
                .Select(group => new VoyageSenkaDailyViewModel
                {
                    DateText = group.Key.ToString("M/d"),
                    SortieCount = group.Count(),
                    BattleCount = group.Sum(sortie => sortie.BattleCount),
                    HeadquartersExperience = group.Sum(sortie => sortie.HeadquartersExperience),
                    BattleSenka = group.Sum(sortie => sortie.BattleSenka),
                    ExtraOperationSenka = group.Sum(sortie => sortie.ExtraOperationSenka),
                    CalculatedSenka = group.Sum(sortie => sortie.CalculatedSenka)
                })
                .ToArray(),
            Sorties = sorties,
            Reconciliations = CreateReconciliations(voyages, observations, rewards, period)
        };
    }

    /// <summary>
    /// Walks the cutoffs in ascending order and assigns each battle and reward to the interval from
    /// the previous cutoff to this one. Each row's increase in observed senka is then explained by
    /// the battle, extra operation and quest senka inside that interval, and whatever remains is
    /// reported as the residual.
    /// </summary>
    private static IReadOnlyList<VoyageSenkaReconciliationViewModel> CreateReconciliations(
        IReadOnlyList<VoyageRecord> voyages,
        IEnumerable<SenkaObservation> observations,
        IReadOnlyList<QuestSenkaReward> rewards,
        SenkaOperationPeriod period)
    {
        var cutoffs = observations
            .Where(observation =>
            {
                var localObservedAt = observation.ObservedAt.ToLocalTime();
                return localObservedAt >= period.RankingObservationStart
                    && localObservedAt < period.RankingObservationEnd;
            })
            .GroupBy(observation => SenkaCalculator.GetRankingCutoff(observation.ObservedAt))
            .Select(group => new
            {
                Cutoff = group.Key,
                Observation = group.OrderBy(observation => observation.ObservedAt).Last()
            })
            .OrderBy(item => item.Cutoff)
            .ToArray();
        // Each battle is timestamped with BattleObservedAt, the same rule the dashboard comparison
        // uses.
        var battles = voyages
            .SelectMany(voyage => voyage.Battles.Select(battle => new
            {
                voyage.MapText,
                Battle = battle,
                ObservedAt = BattleObservedAt(battle)
            }))
            .OrderBy(item => item.ObservedAt)
            .ToArray();

        var rows = new List<VoyageSenkaReconciliationViewModel>();
        // The first interval starts at the sortie window start, so battles from early in the month
        // fall into the first row.
        var intervalStart = period.SortieStart;
        // A null value marks the first row as the baseline; its increase is the whole observed
        // senka rather than a delta.
        int? previousSenka = null;
        foreach (var item in cutoffs)
        {
            var intervalBattles = battles
                .Where(source => source.ObservedAt >= intervalStart && source.ObservedAt < item.Cutoff)
                .ToArray();
            var intervalRewards = rewards
                .Where(reward =>
                {
                    var localObservedAt = reward.ObservedAt.ToLocalTime();
                    return localObservedAt >= intervalStart && localObservedAt < item.Cutoff;
                })
                .ToArray();
            // Negative experience is clamped to zero, matching CalculateBattleSenka.
            var battleSenka = intervalBattles
                .Sum(source => Math.Max(0, source.Battle.HeadquartersExperienceGained) * SenkaCalculator.SenkaPerExperience);
            var extraOperationSenka = intervalBattles
                .Sum(source => Math.Max(0, source.Battle.ExtraOperationSenka));
            var questSenka = intervalRewards.Sum(reward => reward.Senka);
            // Example: previous 800, current 950, giving an increase of 150.
            var rankingIncrease = previousSenka is null
                ? item.Observation.Senka
                : item.Observation.Senka - previousSenka.Value;
            // Evidence lists extra operation senka totalled per map, followed by each quest
            // reward; an empty list shows "通常出撃のみ".
            var evidence = intervalBattles
                .Where(source => source.Battle.ExtraOperationSenka > 0)
                .GroupBy(source => source.MapText)
                .Select(group => $"{group.Key} +{group.Sum(source => source.Battle.ExtraOperationSenka):N0}")
                .Concat(intervalRewards.Select(reward => $"{reward.QuestName} +{reward.Senka:N0}"))
                .ToArray();
            // Residual = increase − battle − extra operation − quest. Example: 150 − 120 − 0 − 20
            // = 10 left unexplained.
            rows.Add(new VoyageSenkaReconciliationViewModel
            {
                Cutoff = item.Cutoff,
                IsBaseline = previousSenka is null,
                RankingIncrease = rankingIncrease,
                BattleSenka = battleSenka,
                ExtraOperationSenka = extraOperationSenka,
                QuestSenka = questSenka,
                Residual = rankingIncrease - battleSenka - extraOperationSenka - questSenka,
                EvidenceText = evidence.Length == 0 ? "通常出撃のみ" : string.Join(" / ", evidence)
            });
            // Advanced only after the row is added, so the next interval starts exactly at this
            // cutoff and no battle is counted twice.
            previousSenka = item.Observation.Senka;
            intervalStart = item.Cutoff;
        }

        // Rows are built oldest first because each delta depends on the previous row, then
        // reversed for display.
        return rows.OrderByDescending(row => row.Cutoff).ToArray();
    }

    /// <summary>
    /// Uses the battle's end time when present, otherwise its start, converted to local time so it
    /// can be compared with local cutoffs.
    /// </summary>
    private static DateTimeOffset BattleObservedAt(VoyageBattleRecord battle)
    {
        return (battle.EndedAt ?? battle.StartedAt).ToLocalTime();
    }

    /// <summary>
    /// Per-battle senka: experience times SenkaPerExperience plus extra operation senka, each
    /// clamped at zero.
    /// </summary>
    private static decimal CalculateBattleSenka(VoyageBattleRecord battle)
    {
        return Math.Max(0, battle.HeadquartersExperienceGained) * SenkaCalculator.SenkaPerExperience +
            Math.Max(0, battle.ExtraOperationSenka);
    }
}
