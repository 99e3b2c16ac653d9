namespace KantaiCommsRoom.Core.Battle.Presentation;

/// <summary>
/// One step of the game's battle presentation, in the order the game shows them: the phase (a
/// BattlePhase name) and event source it covers, what kind of step it is and whether the player
/// sees it ("visible", "hidden").
/// </summary>
public sealed record BattlePresentationRule(
    string RuleId,
    string Phase,
    string Source,
    string StepKind,
    string Visibility);

/// <summary>
/// Rule order matters: Find takes the first matching rule and uses its index as the ordinal.
/// </summary>
public sealed record BattlePresentationRules(IReadOnlyList<BattlePresentationRule> Rules);
