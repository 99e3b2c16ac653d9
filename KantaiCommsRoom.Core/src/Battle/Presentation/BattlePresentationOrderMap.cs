using KantaiCommsRoom.Core.Battle.Events;

namespace KantaiCommsRoom.Core.Battle.Presentation;

/// <summary>
/// Puts a segment's timeline into the order the game presents it, by the shared master's rule
/// order; items no rule covers keep their place after the covered ones of the same phase.
/// </summary>
public sealed class BattlePresentationOrderMap
{
    private readonly BattlePresentationRuleSet ruleSet;

    public BattlePresentationOrderMap(KcrCommonDocument document)
    {
        // This builds the rule set without FromKcrCommon's checks. A rule with an unparseable
        // phase is not rejected; it simply never matches in Find.
        ruleSet = new BattlePresentationRuleSet(new BattlePresentationRuleSetDocument(
            document.DataVersion,
            document.SourceContentHash,
            document.MainJsSha256,
            document.BattlePresentationRules.Rules));
    }

    /// <summary>
    /// The same instance when the order does not change, otherwise a copy with the timeline
    /// reordered.
    /// </summary>
    public BattleSegment ApplyCanonicalOrder(BattleSegment segment)
    {
        // With no rules, or fewer than two items, there is nothing to reorder.
        if (ruleSet.Document.Rules.Count == 0 || segment.Timeline.Count < 2)
        {
            return segment;
        }

        var ordered = segment.Timeline
            .Select((item, index) => (Item: item, Index: index, Ordinal: ruleSet.Find(item.Event).Ordinal))
            .OrderBy(entry => entry.Ordinal < 0 ? int.MaxValue : entry.Ordinal)
            .ThenBy(entry => entry.Index)
            .Select(entry => entry.Item)
            .ToArray();
        // Returning the same instance when nothing moved lets callers detect "unchanged" by
        // reference.
        return ordered.SequenceEqual(segment.Timeline) ? segment : segment with { Timeline = ordered };
    }
}
