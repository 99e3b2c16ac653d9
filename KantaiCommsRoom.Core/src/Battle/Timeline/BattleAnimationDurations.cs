/*
 * Parses the battle animation contract from JSON and keeps one instance as the process-wide
 * current contract. A newer instance is published through Use, and readers take it through
 * Current, which pairs a volatile read with Use's volatile write. The accessors look up intro
 * times and attack durations, falling back to zero or the "default" attack when a key is absent.
 * WithCoverage builds a new instance but does not publish it; the caller must still pass the
 * result to Use.
 */
using System.Text.Json;

namespace KantaiCommsRoom.Core.Battle.Timeline;

/// <summary>
/// The battle animation contract: how long the game takes to show each part of a battle, and the
/// main.js coverage anchors that mark phases. Current starts as the embedded default; a newer
/// contract replaces it through Use.
/// </summary>
public sealed class BattleAnimationDurations
{
    /// <summary>
    /// Case-insensitive matching lets the camelCase JSON keys, such as "dayIntroMilliseconds", bind
    /// to the PascalCase record parameters.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Static initializers run in textual order, so JsonOptions must stay above this line;
    /// otherwise FromJson would run with null options and parse case-sensitively.
    /// </summary>
    private static BattleAnimationDurations current = FromJson(DefaultContractJson);

    private BattleAnimationDurations(BattleAnimationContractDocument document)
    {
        Document = document;
    }

    /// <summary>
    /// Read Current once per operation and hold on to it, so that one timeline is built from a
    /// single contract even if Use swaps it midway.
    /// </summary>
    public static BattleAnimationDurations Current => Volatile.Read(ref current);

    public BattleAnimationContractDocument Document { get; }

    /// <summary>
    /// JSON that is the literal null throws InvalidDataException, and malformed JSON throws the
    /// deserializer's JsonException. No other fields are checked.
    /// </summary>
    public static BattleAnimationDurations FromJson(string json)
    {
        var document = JsonSerializer.Deserialize<BattleAnimationContractDocument>(json, JsonOptions)
            ?? throw new InvalidDataException("battle animation contract is empty");
        return new BattleAnimationDurations(document);
    }

    /// <summary>
    /// Every later read of Current sees the new instance; instances already handed out keep the old
    /// values.
    /// </summary>
    public static void Use(BattleAnimationDurations durations) => Volatile.Write(ref current, durations);

    /// <summary>
    /// The same durations with the coverage anchors of a newer master (kcr_common).
    /// </summary>
    public BattleAnimationDurations WithCoverage(BattleTimelineCoverageContract coverage) =>
        new(Document with { BattleTimelineCoverage = coverage });

    /// <summary>
    /// With the embedded default, a night segment starts after 1500 ms and a day segment after 2500
    /// ms.
    /// </summary>
    public int SegmentIntroMilliseconds(bool night) =>
        night ? Document.NightIntroMilliseconds : Document.DayIntroMilliseconds;

    /// <summary>
    /// The key is the BattlePhase name exactly, as BattleTimelineBuilder passes it. A phase missing
    /// from the contract adds no intro time.
    /// </summary>
    public int PhaseIntroMilliseconds(string phase) =>
        Document.PhaseIntroMilliseconds.TryGetValue(phase, out var value) ? value : 0;

    /// <summary>
    /// The time from an attack's start to its first hit, and to the start of the next attack. An
    /// unknown kind takes the "default" entry.
    /// </summary>
    public BattleAttackDuration Attack(string attackKind) =>
        Document.Attacks.TryGetValue(attackKind, out var value)
            ? value
            : Document.Attacks.TryGetValue("default", out var fallback) ? fallback : new BattleAttackDuration(0, 0);

    /// <summary>
    /// The phase keys are BattlePhase names, and the attack keys are the kinds
    /// BattleTimelineBuilder resolves. For example, "shelling" puts the first hit 900 ms after the
    /// attack starts, and the next attack starts 1800 ms after it.
    /// </summary>
    private const string DefaultContractJson = """
        {
          "dayIntroMilliseconds": 2500,
          "nightIntroMilliseconds": 1500,
          "subHitMilliseconds": 250,
          "phaseIntroMilliseconds": {
            "Engagement": 0,
            "AirBase": 1000,
            "AirBattle": 1500,
            "SupportAttack": 1500,
            "OpeningAsw": 500,
            "OpeningTorpedo": 1000,
            "Shelling": 500,
            "Torpedo": 1000,
            "NightAttack": 500,
            "Result": 0
          },
          "attacks": {
            "default": { "impactMilliseconds": 900, "durationMilliseconds": 1800 },
            "info": { "impactMilliseconds": 0, "durationMilliseconds": 800 },
            "result": { "impactMilliseconds": 0, "durationMilliseconds": 600 },
            "airbase": { "impactMilliseconds": 2000, "durationMilliseconds": 2600 },
            "air": { "impactMilliseconds": 2000, "durationMilliseconds": 2600 },
            "support": { "impactMilliseconds": 1800, "durationMilliseconds": 2600 },
            "opening-asw": { "impactMilliseconds": 900, "durationMilliseconds": 1800 },
            "opening-torpedo": { "impactMilliseconds": 1800, "durationMilliseconds": 2600 },
            "shelling": { "impactMilliseconds": 900, "durationMilliseconds": 1800 },
            "shelling-special": { "impactMilliseconds": 2500, "durationMilliseconds": 3600 },
            "torpedo": { "impactMilliseconds": 1800, "durationMilliseconds": 2600 },
            "night": { "impactMilliseconds": 900, "durationMilliseconds": 1800 },
            "night-special": { "impactMilliseconds": 2500, "durationMilliseconds": 3600 }
          },
          "battleTimelineCoverage": { "scriptQuery": "", "scriptSha256": "", "anchors": [] }
        }
        """;
}

/// <summary>
/// The deserialized contract. Each parameter binds to the camelCase key of the same name.
/// </summary>
public sealed record BattleAnimationContractDocument(
    int DayIntroMilliseconds,
    int NightIntroMilliseconds,
    int SubHitMilliseconds,
    IReadOnlyDictionary<string, int> PhaseIntroMilliseconds,
    IReadOnlyDictionary<string, BattleAttackDuration> Attacks,
    BattleTimelineCoverageContract BattleTimelineCoverage);

/// <summary>
/// ImpactMilliseconds is measured from the attack's start to its first hit. DurationMilliseconds is
/// how far the attack moves the timeline cursor before the next attack.
/// </summary>
public sealed record BattleAttackDuration(int ImpactMilliseconds, int DurationMilliseconds);
