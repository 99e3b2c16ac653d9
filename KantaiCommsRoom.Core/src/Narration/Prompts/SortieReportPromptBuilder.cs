/*
 * Writes a sortie report prompt by walking the voyage's battles in list order, numbering them from
 * 1. For each battle the node is found by sequence number, friendly damage is summarised as
 * distinct ship-and-state strings, enemy sinkings are counted, and rank, MVP and drop are added
 * when present; a closing line gives the summary or, when it is blank, the status.
 */
using System.Text;
using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Core.Narration.Prompts;

/// <summary>
/// Builds the 出撃詳報 prompt for a finished sortie: the fleet, then each battle in order with its node,
/// enemy, the ships it left damaged or sunk, its rank and drop, then the sortie's result. Returns an
/// empty string for a sortie without battles.
/// </summary>
public sealed class SortieReportPromptBuilder
{
    public string Build(VoyageRecord voyage)
    {
        if (voyage.Battles.Count == 0)
        {
            return string.Empty;
        }

        var builder = new StringBuilder();
        builder.Append("出撃詳報\n");
        builder.Append("海域：").Append(voyage.MapText).Append('\n');
        builder.Append("出撃艦隊：")
            .Append(string.Join("、", voyage.StartingFleet.Select(ship => $"{ship.Name}(Lv{ship.Level})")))
            .Append('\n');
        var index = 0;
        foreach (var battle in voyage.Battles)
        {
            index++;
            var node = voyage.Nodes.FirstOrDefault(candidate => candidate.Sequence == battle.NodeSequence);
            // The number comes from the position in the battle list, not from the node sequence.
            builder.Append('\n').Append("第").Append(index).Append("戦");
            if (!string.IsNullOrWhiteSpace(node?.NodeLabel))
            {
                builder.Append(' ').Append(node.NodeLabel).Append("マス");
            }

            if (battle.IsBoss)
            {
                builder.Append("(ボス戦)");
            }

            builder.Append('\n');
            if (!string.IsNullOrWhiteSpace(battle.EnemyFleetName))
            {
                builder.Append("敵艦隊：").Append(battle.EnemyFleetName).Append('\n');
            }

            // Distinct drops repeated identical strings, so a ship hit twice into 大破 is listed
            // once, while a ship that went 中破 and then 大破 appears once per state.
            var friendlyDamage = battle.Events
                .Where(battleEvent => battleEvent.TargetSide == "friendly" && (battleEvent.DamageStateChanged || battleEvent.Sunk))
                .Select(battleEvent => $"{battleEvent.Target}{(battleEvent.Sunk ? "撃沈" : battleEvent.DamageState)}")
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            // An empty list prints なし instead of leaving the line out, unlike the optional lines
            // below.
            builder.Append("被害：").Append(friendlyDamage.Length == 0 ? "なし" : string.Join("、", friendlyDamage)).Append('\n');
            // Each sunk event on the enemy side counts once, and the count is written even when it
            // is zero.
            var enemySunk = battle.Events.Count(battleEvent => battleEvent.TargetSide == "enemy" && battleEvent.Sunk);
            builder.Append("撃沈した敵艦：").Append(enemySunk).Append("隻\n");
            if (!string.IsNullOrWhiteSpace(battle.ResultRank))
            {
                builder.Append("戦闘結果：").Append(battle.ResultRank).Append('\n');
            }

            if (!string.IsNullOrWhiteSpace(battle.MvpShipName))
            {
                builder.Append("MVP：").Append(battle.MvpShipName).Append('\n');
            }

            if (!string.IsNullOrWhiteSpace(battle.DropName))
            {
                builder.Append("邂逅：").Append(battle.DropName).Append('\n');
            }
        }

        // Summary is preferred; a blank summary falls back to Status.
        builder.Append('\n').Append("出撃結果：").Append(string.IsNullOrWhiteSpace(voyage.Summary) ? voyage.Status : voyage.Summary).Append('\n');
        return builder.ToString();
    }
}
