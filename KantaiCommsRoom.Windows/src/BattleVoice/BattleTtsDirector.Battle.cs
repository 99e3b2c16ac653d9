using KantaiCommsRoom.Core.Battle.Events;

namespace KantaiCommsRoom.Windows.BattleVoice;

internal sealed partial class BattleTtsDirector
{
    private string? battleId;

    /// <summary>
    /// Starts a battle: earlier lines are dropped and the engagement line is spoken.
    /// </summary>
    public void BeginBattle(BattleSegment segment)
    {
        var settings = getSettings();
        var battleToken = StartBattle(segment.Timeline.FirstOrDefault()?.BattleId ?? segment.SegmentId);
        if (!settings.EnableBattleVoice)
        {
            return;
        }

        var node = currentNodeLabel();
        var situation = segment.Kind == BattleSegmentKind.Night
            ? "夜戦に突入"
            : string.IsNullOrWhiteSpace(node) ? "敵艦隊と接敵" : $"{node}マスで敵艦隊と接敵";
        _ = Task.Run(() => SpeakBattleLineAsync(situation, "通常", "敵艦隊発見！全艦、戦闘用意！", battleToken));
    }

    /// <summary>
    /// Speaks when a revealed hit leaves one of the player's ships moderately or heavily damaged, or
    /// sinks the enemy flagship.
    /// </summary>
    public void OnReveal(BattleTimelineItem item)
    {
        var battleEvent = item.Event;
        if (!getSettings().EnableBattleVoice || battleEvent.Target is not { } target)
        {
            return;
        }

        string situation;
        string tone;
        string fallback;
        if (target.Side == CombatantSide.Friendly &&
            battleEvent.Tags.TryGetValue("damageStateChanged", out var changed) && changed == "true" &&
            battleEvent.Tags.TryGetValue("damageState", out var state) && state is "中破" or "大破")
        {
            var name = string.IsNullOrWhiteSpace(target.DisplayName) ? "味方艦" : target.DisplayName;
            situation = $"{name}が{state}";
            tone = state;
            fallback = state == "大破" ? $"{name}、大破！" : $"{name}、中破です！";
        }
        else if (target.Side == CombatantSide.Enemy && target.Slot == 1 && target.FleetRole == CombatantFleetRole.Main && battleEvent.Sunk)
        {
            situation = "敵旗艦を撃沈";
            tone = "通常";
            fallback = "敵旗艦、撃沈！";
        }
        else
        {
            return;
        }

        CancellationToken battleToken;
        lock (battleGate)
        {
            if (battleCancellation is null || item.BattleId != battleId)
            {
                return;
            }

            battleToken = battleCancellation.Token;
        }

        _ = Task.Run(() => SpeakBattleLineAsync(situation, tone, fallback, battleToken));
    }

    private CancellationToken StartBattle(string id)
    {
        EndBattle(dropQueuedLines: true);
        lock (battleGate)
        {
            battleCancellation = new CancellationTokenSource();
            battleId = id;
            return battleCancellation.Token;
        }
    }
}
