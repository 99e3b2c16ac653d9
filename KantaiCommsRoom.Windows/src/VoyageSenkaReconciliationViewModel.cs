/*
 * Holds read-only display rows for senka figures: a reconciliation row per cutoff, a daily summary
 * row and a per-sortie row. Each type keeps raw numbers in init-only properties and exposes
 * derived text properties for binding, using N0 for whole counts and N4 for fractional senka.
 * Signed marks gains with a plus sign, and the sortie row is built from one voyage record through
 * the calculator.
 */
using KantaiCommsRoom.Core.Kancolle.Calculations;
using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Windows;

public sealed class VoyageSenkaReconciliationViewModel
{
    public DateTimeOffset Cutoff { get; init; }
    public bool IsBaseline { get; init; }
    public int RankingIncrease { get; init; }
    public decimal BattleSenka { get; init; }
    public int ExtraOperationSenka { get; init; }
    public int QuestSenka { get; init; }
    public decimal Residual { get; init; }
    public string EvidenceText { get; init; } = string.Empty;

    /// <summary>
    /// Baseline rows get a month-start label after the time; the offset's own clock time is shown,
    /// without the local-time conversion that StartedText applies.
    /// </summary>
    public string CutoffText => IsBaseline ? $"{Cutoff:MM/dd HH:mm} 月初" : Cutoff.ToString("MM/dd HH:mm");
    public string RankingIncreaseText => SenkaDisplayFormat.Signed(RankingIncrease, "N0");
    public string BattleSenkaText => BattleSenka.ToString("N4");
    public string ExtraOperationSenkaText => SenkaDisplayFormat.Signed(ExtraOperationSenka, "N0");
    public string QuestSenkaText => SenkaDisplayFormat.Signed(QuestSenka, "N0");
    public string ResidualText => SenkaDisplayFormat.Signed(Residual, "N4");
}

internal static class SenkaDisplayFormat
{
    /// <summary>
    /// Only positive values gain "+"; zero prints as "0" and negatives keep the format's minus
    /// sign, so 1234 with N0 gives "+1,234" under comma grouping and -0.5 with N4 gives "-0.5000".
    /// Int arguments convert implicitly to decimal.
    /// </summary>
    public static string Signed(decimal value, string format) => value > 0 ? "+" + value.ToString(format) : value.ToString(format);
}

public sealed class VoyageSenkaDailyViewModel
{
    public string DateText { get; init; } = string.Empty;
    public int SortieCount { get; init; }
    public int BattleCount { get; init; }
    public int HeadquartersExperience { get; init; }
    public decimal BattleSenka { get; init; }
    public int ExtraOperationSenka { get; init; }
    public decimal CalculatedSenka { get; init; }

    public string SortieCountText => $"{SortieCount:N0} 出撃";
    public string BattleCountText => $"{BattleCount:N0} 戦";
    public string BattleSenkaText => BattleSenka.ToString("N4");
    public string ExtraOperationSenkaText => ExtraOperationSenka.ToString("N0");
    public string CalculatedSenkaText => CalculatedSenka.ToString("N4");
}

public sealed class VoyageSenkaSortieViewModel
{
    public DateTimeOffset StartedAt { get; init; }
    public string MapText { get; init; } = string.Empty;
    public int BattleCount { get; init; }
    public int HeadquartersExperience { get; init; }
    public decimal BattleSenka { get; init; }
    public int ExtraOperationSenka { get; init; }
    public decimal CalculatedSenka { get; init; }

    public string StartedText => StartedAt.ToLocalTime().ToString("MM/dd HH:mm");
    public string BattleCountText => $"{BattleCount:N0} 戦";
    public string BattleSenkaText => BattleSenka.ToString("N4");
    public string ExtraOperationSenkaText => ExtraOperationSenka.ToString("N0");
    public string CalculatedSenkaText => CalculatedSenka.ToString("N4");

    /// <summary>
    /// Each figure comes from a separate SenkaCalculator call on the same voyage; BattleCount is
    /// simply the number of recorded battles.
    /// </summary>
    public static VoyageSenkaSortieViewModel Create(VoyageRecord voyage) => new()
    {
        StartedAt = voyage.StartedAt,
        MapText = voyage.MapText,
        BattleCount = voyage.Battles.Count,
        HeadquartersExperience = SenkaCalculator.GetHeadquartersExperience(voyage),
        BattleSenka = SenkaCalculator.GetBattleSenka(voyage),
        ExtraOperationSenka = SenkaCalculator.GetExtraOperationSenka(voyage),
        CalculatedSenka = SenkaCalculator.GetTotalSenka(voyage)
    };
}
