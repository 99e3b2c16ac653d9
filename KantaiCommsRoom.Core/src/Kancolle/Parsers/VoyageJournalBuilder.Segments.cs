/*
 * Converts a parsed battle segment and its events into the journal's own segment and event
 * records, then passes them to the record-based Apply overload, so the journal keeps only those
 * records. A response without a segment goes through with a null segment and an empty event list.
 */
using KantaiCommsRoom.Core.Battle.Events;
using KantaiCommsRoom.Core.Browser;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.Narration.Prompts;
using KantaiCommsRoom.Core.Security.Sanitizer;

namespace KantaiCommsRoom.Core.Kancolle.Parsers;

public sealed partial class VoyageJournalBuilder
{
    /// <summary>
    /// Applies one response; a battle response is applied once per segment it carried, and the
    /// segment's events are kept as journal records.
    /// </summary>
    public VoyageJournalUpdate Apply(
        ResponseClassification classification,
        string body,
        DateTimeOffset receivedAt,
        SanitizedGameRequest? request,
        BattleSegment? segment,
        HarborSnapshot? snapshot) =>
        segment is null
            ? Apply(classification, body, receivedAt, request, null, [], snapshot)
            : Apply(classification, body, receivedAt, request, ToRecord(segment), segment.Events.Select(battleEvent => ToRecord(segment, battleEvent)).ToArray(), snapshot);

    /// <summary>
    /// A segment without completeness data counts as complete. An incomplete one gets a note that
    /// joins its unparsed sections, then its unsupported sections, then its warnings, with " / ".
    /// </summary>
    private static VoyageBattleSegmentRecord ToRecord(BattleSegment segment) =>
        new(
            segment.SegmentId,
            segment.Completeness?.IsComplete ?? true,
            segment.Completeness is { IsComplete: false } completeness
                ? string.Join(" / ", completeness.PresentButUnparsedSections.Concat(completeness.UnsupportedSections).Concat(completeness.Warnings))
                : null) { Kind = segment.Kind };

    private static VoyageBattleEventRecord ToRecord(BattleSegment segment, BattleEvent battleEvent)
    {
        // The tags are copied into a new ordinal dictionary, so the record keeps its own tag map.
        // The line kind, the attacker list and the flags below are all read from that copy.
        var tags = new Dictionary<string, string>(battleEvent.Tags, StringComparer.Ordinal);
        // Blank tag values count as missing, and the two damage state strings fall back to empty.
        // damageStateChanged is true only for the text "true" in any letter case, and the damage
        // animation counts by its key alone. The target slot is 0 when there is no target.
        return new VoyageBattleEventRecord(
            segment.SegmentId,
            battleEvent.Seq,
            BattleTimelineLineFormatter.ResolveLineKind(tags),
            tags,
            battleEvent.Attacker?.DisplayName,
            battleEvent.Target?.DisplayName,
            ToRecord(battleEvent.Attacker),
            ToRecord(battleEvent.Target),
            BattleTimelineLineFormatter.AttackerRefsFromVariables(tags)
                .Select(combatant => new VoyageCombatantRecord(combatant.Side, combatant.Fleet, combatant.Slot))
                .ToArray(),
            SideText(battleEvent.Target?.Side),
            battleEvent.Target?.Slot ?? 0,
            battleEvent.Damage,
            battleEvent.Miss,
            battleEvent.Critical,
            battleEvent.Sunk,
            Tag(tags, "special"),
            Tag(tags, "info"),
            Tag(tags, "damageState") ?? string.Empty,
            Tag(tags, "damageStateCode") ?? string.Empty,
            string.Equals(Tag(tags, "damageStateChanged"), "true", StringComparison.OrdinalIgnoreCase),
            tags.ContainsKey("damageAnimation"),
            battleEvent.HpBefore,
            battleEvent.HpAfter)
        {
            Phase = battleEvent.Phase,
        };
    }

    private static VoyageCombatantRecord? ToRecord(CombatantRef? combatant) =>
        combatant is null
            ? null
            : new VoyageCombatantRecord(
                SideText(combatant.Side),
                combatant.FleetRole == CombatantFleetRole.Escort ? "escort" : "main",
                combatant.Slot);

    /// <summary>
    /// Only Enemy and Friend have their own text. Any other side, or null as for an event without a
    /// target, gives "friendly".
    /// </summary>
    private static string SideText(CombatantSide? side) => side switch
    {
        CombatantSide.Enemy => "enemy",
        CombatantSide.Friend => "friend",
        _ => "friendly",
    };

    private static string? Tag(IReadOnlyDictionary<string, string> tags, string key) =>
        tags.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;
}
