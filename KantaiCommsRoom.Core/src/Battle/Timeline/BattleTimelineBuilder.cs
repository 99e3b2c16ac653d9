using System.Globalization;
using KantaiCommsRoom.Core.Battle.Events;

namespace KantaiCommsRoom.Core.Battle.Timeline;

/// <summary>
/// Places each event of a segment in time, counted from the response's arrival: the segment's
/// intro, each phase's intro, then one attack after another, an attack's hits at its impact and
/// the hits of one attack (or one salvo) close behind each other. Offsets never go back.
/// </summary>
public sealed class BattleTimelineBuilder
{
    private readonly Func<BattleAnimationDurations> durations;

    public BattleTimelineBuilder(Func<BattleAnimationDurations>? durations = null)
    {
        // The default reads Current at each Build, so a contract swapped by Use applies from the
        // next segment.
        this.durations = durations ?? (() => BattleAnimationDurations.Current);
    }

    public IReadOnlyList<BattleTimelineItem> Build(string battleId, string segmentId, IReadOnlyList<BattleEvent> events, bool night = false)
    {
        // Read once so every event of the segment uses one contract, even if Use runs during the
        // loop.
        var contract = durations();
        var items = new List<BattleTimelineItem>(events.Count);
        if (events.Count == 0)
        {
            return items;
        }

        // A segment of Result events only skips the segment intro.
        var resultOnly = events.All(static e => e.Phase == BattlePhase.Result);
        var cursor = resultOnly ? 0 : contract.SegmentIntroMilliseconds(night);
        var lastHit = cursor;
        BattlePhase? phase = null;
        string? attackKey = null;
        foreach (var battleEvent in events)
        {
            string ruleId;
            int at;
            var kind = ResolveAttackKind(battleEvent);
            // Untagged events give "#", so consecutive untagged events with an attackKind still
            // count as one attack.
            var key = Tag(battleEvent, "source") + "#" + Tag(battleEvent, "attackIndex");
            if (battleEvent.Phase != phase)
            {
                cursor += contract.PhaseIntroMilliseconds(battleEvent.Phase.ToString());
                phase = battleEvent.Phase;
                // The first event of a new phase never counts as a sub-hit of the last phase's
                // attack.
                attackKey = null;
            }

            // Info events always advance the cursor as their own entries, even when they share a
            // key.
            if (attackKey is not null && string.Equals(key, attackKey, StringComparison.Ordinal) && kind != "info")
            {
                // Example with the defaults: a day shelling attack hits at 2500 + 500 + 900 = 3900
                // ms, its next hit at 4150, and the next attack at 4800 + 900 = 5700.
                at = lastHit + contract.Document.SubHitMilliseconds;
                ruleId = kind + ":sub-hit";
            }
            else
            {
                var attack = contract.Attack(kind);
                at = cursor + attack.ImpactMilliseconds;
                cursor += attack.DurationMilliseconds;
                ruleId = kind;
            }

            // Offsets never go back, and the cursor is never behind the latest hit, so a long
            // chain of sub-hits delays the next attack.
            at = Math.Max(at, lastHit);
            cursor = Math.Max(cursor, at);
            lastHit = at;
            attackKey = key;
            items.Add(new BattleTimelineItem(
                battleId,
                segmentId,
                battleEvent.Seq,
                battleEvent.Phase,
                TimeSpan.FromMilliseconds(at),
                string.Create(CultureInfo.InvariantCulture, $"{battleEvent.Phase}:{ruleId}"),
                battleEvent));
        }

        return items;
    }

    /// <summary>
    /// The contract key of an event's animation: its attackKind tag, with "-special" for a cut-in.
    /// </summary>
    private static string ResolveAttackKind(BattleEvent battleEvent)
    {
        // Result events are always "result", whatever their tags.
        if (battleEvent.Phase == BattlePhase.Result)
        {
            return "result";
        }

        var kind = Tag(battleEvent, "attackKind");
        if (kind.Length == 0)
        {
            return "info";
        }

        var special = Tag(battleEvent, "specialType");
        // specialType "0" means no cut-in, and only shelling and night get "-special", for example
        // "night" with specialType 1 gives "night-special".
        return special.Length > 0 && special != "0" && kind is "shelling" or "night" ? kind + "-special" : kind;
    }

    private static string Tag(BattleEvent battleEvent, string key) =>
        battleEvent.Tags.TryGetValue(key, out var value) ? value : string.Empty;
}
