/*
 * Turns journal rows into one sortie per voyage and supplies checks that evaluation code runs on
 * battle events. The checks cover attack lines against a side, damage-state severity, special
 * attacks, per-hit damage lists and percentage text. CreateSorties merges rows by voyage id, and
 * the other helpers read event fields and the LineVariables dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Windows;

internal static class VoyageJournalEvaluationSource
{
    public const string FriendlySide = "friendly";
    public const string EnemySide = "enemy";

    public static IReadOnlyList<VoyageJournalEvaluationSortie> CreateSorties(
        IEnumerable<VoyageJournalRowViewModel> rows)
    {
        // Voyage ids are compared ordinally, so ids that differ only in case form separate
        // sorties. Sorties come out newest StartedAt first.
        return rows
            .GroupBy(row => row.Voyage.VoyageId, StringComparer.Ordinal)
            .Select(group =>
            {
                // The voyage record is taken from the group's first row.
                VoyageJournalRowViewModel first = group.First();
                // Rows with no battle are skipped. When several rows carry the same BattleId, only
                // its first occurrence is kept, and row order is preserved.
                VoyageBattleRecord[] battles = group
                    .Select(row => row.Battle)
                    .Where(battle => battle is not null)
                    .Cast<VoyageBattleRecord>()
                    .GroupBy(battle => battle.BattleId, StringComparer.Ordinal)
                    .Select(battle => battle.First())
                    .ToArray();
                return new VoyageJournalEvaluationSortie(first.Voyage, battles);
            })
            .OrderByDescending(sortie => sortie.Voyage.StartedAt)
            .ToArray();
    }

    public static bool IsAttackAgainst(VoyageBattleEventRecord battleEvent, string targetSide)
    {
        return string.Equals(battleEvent.TargetSide, targetSide, StringComparison.Ordinal) &&
               IsAttackLine(battleEvent);
    }

    public static bool IsModerateOrWorseDamage(VoyageBattleEventRecord battleEvent)
    {
        // Rank 2 is moderate damage, and rank 3 is heavy damage or sunk.
        return DamageStateRank(battleEvent) >= 2;
    }

    public static bool IsHeavyOrWorseDamage(VoyageBattleEventRecord battleEvent)
    {
        return DamageStateRank(battleEvent) >= 3;
    }

    public static bool HasSpecialAttack(VoyageBattleEventRecord battleEvent)
    {
        // Any one of these counts: a nonblank Special field, or a nonblank specialCode,
        // specialType or specialVariant variable.
        return !string.IsNullOrWhiteSpace(battleEvent.Special) ||
               HasLineVariable(battleEvent, "specialCode") ||
               HasLineVariable(battleEvent, "specialType") ||
               HasLineVariable(battleEvent, "specialVariant");
    }

    public static IReadOnlyList<int> ResolveDamageBreakdown(VoyageBattleEventRecord battleEvent)
    {
        // A missing dictionary, a missing key or a blank value all give an empty list.
        if (battleEvent.LineVariables?.TryGetValue("damageBreakdown", out string? value) != true ||
            string.IsNullOrWhiteSpace(value))
        {
            return Array.Empty<int>();
        }

        // For example, "12, x, -3,,40" yields [12, 0, 0, 40]. Empty entries are dropped, text that
        // won't parse becomes 0, and negative values are clamped to 0.
        return value.Split(
                ',',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(candidate => int.TryParse(candidate, out int damage)
                ? Math.Max(0, damage)
                : 0)
            .ToArray();
    }

    private static bool IsAttackLine(VoyageBattleEventRecord battleEvent)
    {
        if (string.Equals(battleEvent.LineKind, "attack", StringComparison.Ordinal) ||
            string.Equals(battleEvent.LineKind, "concentrated-torpedo", StringComparison.Ordinal))
        {
            return true;
        }

        // An event with no LineKind still counts as an attack when both Attacker and Target are
        // named.
        return string.IsNullOrWhiteSpace(battleEvent.LineKind) &&
               !string.IsNullOrWhiteSpace(battleEvent.Attacker) &&
               !string.IsNullOrWhiteSpace(battleEvent.Target);
    }

    private static int DamageStateRank(VoyageBattleEventRecord battleEvent)
    {
        // The English codes are checked first, ignoring case. Only if none match does the rank
        // fall back to the Japanese DamageState label, and an unknown label ranks 0.
        string code = battleEvent.DamageStateCode.Trim();
        if (string.Equals(code, "sunk", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(code, "heavy", StringComparison.OrdinalIgnoreCase))
        {
            return 3;
        }

        if (string.Equals(code, "moderate", StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }

        if (string.Equals(code, "minor", StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        return battleEvent.DamageState switch
        {
            "大破" => 3,
            "中破" => 2,
            "小破" => 1,
            _ => 0
        };
    }

    private static bool HasLineVariable(VoyageBattleEventRecord battleEvent, string key)
    {
        return battleEvent.LineVariables?.TryGetValue(key, out string? value) == true &&
               !string.IsNullOrWhiteSpace(value);
    }

    public static double Percentage(int numerator, int denominator)
    {
        // A zero denominator returns 0 instead of dividing. Otherwise the result is rounded to one
        // decimal, so 1 of 3 gives 33.3.
        return denominator == 0
            ? 0
            : Math.Round((double)numerator / denominator * 100, 1);
    }

    public static string RateText(int numerator, int denominator)
    {
        // A zero denominator shows "--", which keeps "no data" distinct from "0.0%".
        return denominator == 0 ? "--" : $"{Percentage(numerator, denominator):F1}%";
    }
}
