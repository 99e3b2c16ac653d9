using KantaiCommsRoom.Core.Battle.Events;

namespace KantaiCommsRoom.Core.Battle.Presentation;

/// <summary>
/// The presentation rules a release session consults for each item. LoadDefault gives the built-in
/// order (one rule per phase); FromKcrCommon takes the shared master's rules.
/// </summary>
public sealed class BattlePresentationRuleSet
{
    internal BattlePresentationRuleSet(BattlePresentationRuleSetDocument document)
    {
        Document = document;
    }

    /// <summary>
    /// With no rules, Find always returns (null, -1).
    /// </summary>
    public static BattlePresentationRuleSet Empty { get; } = new(new BattlePresentationRuleSetDocument(string.Empty, string.Empty, string.Empty, []));

    public BattlePresentationRuleSetDocument Document { get; }

    /// <summary>
    /// GetValues repeats the aliased values, such as Battle and BaseAir, and Distinct keeps one
    /// rule per value. The values are sorted, so the rules follow phase order from Engagement to
    /// Result.
    /// </summary>
    public static BattlePresentationRuleSet LoadDefault() =>
        new(new BattlePresentationRuleSetDocument(
            "embedded-default",
            string.Empty,
            string.Empty,
            Enum.GetValues<BattlePhase>()
                .Distinct()
                .Select(phase => new BattlePresentationRule(
                    "default." + phase,
                    phase.ToString(),
                    string.Empty,
                    phase is BattlePhase.Engagement or BattlePhase.Result ? "info" : "attack",
                    "visible"))
                .ToArray()));

    /// <summary>
    /// Throws InvalidDataException when a rule has no id or names an unknown phase.
    /// </summary>
    public static BattlePresentationRuleSet FromKcrCommon(KcrCommonDocument document)
    {
        foreach (var rule in document.BattlePresentationRules.Rules)
        {
            // Phase names match regardless of case, as in Find. One blank id or unknown phase
            // rejects the whole document.
            if (string.IsNullOrWhiteSpace(rule.RuleId) || !Enum.TryParse<BattlePhase>(rule.Phase, true, out _))
            {
                throw new InvalidDataException($"kcr_common の戦闘表示ルールが不正です: {rule.RuleId}");
            }
        }

        // Only the id and phase are checked; Source, StepKind and Visibility pass through as
        // given.
        return new BattlePresentationRuleSet(new BattlePresentationRuleSetDocument(
            document.DataVersion,
            document.SourceContentHash,
            document.MainJsSha256,
            document.BattlePresentationRules.Rules));
    }

    /// <summary>
    /// The rule for an event: the first whose phase matches and whose source is blank or the
    /// event's "source" tag, with its ordinal in the rule list; (null, -1) when none does.
    /// </summary>
    public (BattlePresentationRule? Rule, int Ordinal) Find(BattleEvent battleEvent)
    {
        // A missing source tag reads as empty, so rules with a non-blank source never match that
        // event.
        var source = battleEvent.Tags.TryGetValue("source", out var value) ? value : string.Empty;
        for (var index = 0; index < Document.Rules.Count; index++)
        {
            var rule = Document.Rules[index];
            // The phase is parsed anew on each call. The source compares ordinally, so case
            // matters.
            if (Enum.TryParse<BattlePhase>(rule.Phase, true, out var phase)
                && phase == battleEvent.Phase
                && (rule.Source.Length == 0 || string.Equals(rule.Source, source, StringComparison.Ordinal)))
            {
                // First match wins, so a blank-source rule placed before a specific rule of the
                // same phase shadows it.
                return (rule, index);
            }
        }

        return (null, -1);
    }
}

public sealed record BattlePresentationRuleSetDocument(
    string DataVersion,
    string SourceContentHash,
    string MainJsSha256,
    IReadOnlyList<BattlePresentationRule> Rules);
