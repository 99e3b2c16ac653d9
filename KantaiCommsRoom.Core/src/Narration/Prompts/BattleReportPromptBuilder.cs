/*
 * Assembles a Japanese instruction prompt from one battle of a voyage, appending a labelled line
 * only for each field that has a value. The node is found in the voyage by the battle's sequence
 * number; each notable event becomes a bullet naming attacker, target with its side, the outcome
 * and any damage; rank, MVP and drop close the prompt.
 */
using System.Globalization;
using System.Text;
using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Core.Narration.Prompts;

/// <summary>
/// Builds the prompt for a 戦果報告: the map and node, the fleet, the enemy, the hits that changed a
/// ship's damage state or sank it, and the rank, MVP and drop. Returns an empty string for a battle
/// with nothing to report.
/// </summary>
public sealed class BattleReportPromptBuilder
{
    /// <summary>
    /// At most this many notable hits are listed, so the prompt stays short.
    /// </summary>
    public const int MaxListedEvents = 12;

    public string Build(VoyageRecord voyage, VoyageBattleRecord battle, string resultRank, string mvpShipName)
    {
        // Both a blank rank and an empty event list are needed to skip; events with no notable
        // hits and no rank still yield a prompt without a 主な戦況 section.
        if (string.IsNullOrWhiteSpace(resultRank) && battle.Events.Count == 0)
        {
            return string.Empty;
        }

        // No node with that sequence leaves node null, and the node label is then left out of the
        // map line.
        var node = voyage.Nodes.FirstOrDefault(candidate => candidate.Sequence == battle.NodeSequence);
        var builder = new StringBuilder();
        builder.Append("あなたは艦隊司令部に所属する通信担当です。以下の戦闘結果を、提督への戦果報告として")
            .Append("150文字程度の日本語でまとめてください。\n");
        builder.Append("海域：").Append(voyage.MapText);
        if (!string.IsNullOrWhiteSpace(node?.NodeLabel))
        {
            builder.Append(' ').Append(node.NodeLabel).Append("マス");
        }

        if (battle.IsBoss)
        {
            builder.Append("(ボス戦)");
        }

        builder.Append('\n');
        builder.Append("出撃艦隊：")
            .Append(string.Join("、", voyage.StartingFleet.Select(ship => ship.Name)))
            .Append('\n');
        if (!string.IsNullOrWhiteSpace(battle.EnemyFleetName))
        {
            builder.Append("敵艦隊：").Append(battle.EnemyFleetName).Append('\n');
        }

        if (!string.IsNullOrWhiteSpace(battle.FormationText))
        {
            builder.Append("陣形：").Append(battle.FormationText).Append('\n');
        }

        // Filtering runs before Take, so the cap counts only sunk or state-changing hits, in event
        // order; with 20 such hits, the first 12 are listed.
        var notable = battle.Events
            .Where(battleEvent => battleEvent.Sunk || battleEvent.DamageStateChanged)
            .Take(MaxListedEvents)
            .ToArray();
        if (notable.Length > 0)
        {
            builder.Append("主な戦況：\n");
            foreach (var battleEvent in notable)
            {
                builder.Append("- ");
                if (!string.IsNullOrWhiteSpace(battleEvent.Attacker))
                {
                    builder.Append(battleEvent.Attacker).Append("の攻撃で");
                }

                // A missing target name prints 不明艦; any TargetSide other than "friendly", null
                // included, is labelled (敵); sunk takes precedence over the damage state.
                builder.Append(battleEvent.Target ?? "不明艦")
                    .Append(battleEvent.TargetSide == "friendly" ? "(味方)" : "(敵)")
                    .Append(battleEvent.Sunk ? "が撃沈" : "が" + battleEvent.DamageState);
                if (battleEvent.Damage is { } damage)
                {
                    builder.Append("(").Append(damage.ToString(CultureInfo.InvariantCulture)).Append("ダメージ)");
                }

                builder.Append('\n');
            }
        }

        if (!string.IsNullOrWhiteSpace(resultRank))
        {
            builder.Append("戦闘結果：").Append(resultRank).Append("勝利判定\n");
        }

        if (!string.IsNullOrWhiteSpace(mvpShipName))
        {
            builder.Append("MVP：").Append(mvpShipName).Append('\n');
        }

        if (!string.IsNullOrWhiteSpace(battle.DropName))
        {
            builder.Append("ドロップ：").Append(battle.DropName).Append('\n');
        }

        return builder.ToString();
    }
}
