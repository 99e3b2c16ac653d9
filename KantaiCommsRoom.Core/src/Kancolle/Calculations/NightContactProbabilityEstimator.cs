namespace KantaiCommsRoom.Core.Kancolle.Calculations;

/// <summary>
/// Night contact by night scouts, in percent. One scout triggers with floor(√Lv × LoS) / 25 of its
/// ship; several scouts in a fleet each get their own roll.
/// </summary>
public static class NightContactProbabilityEstimator
{
    /// <summary>
    /// Capped at 100: level 100 with LoS 3 gives floor(10 × 3) × 4 = 120, shown as 100.
    /// </summary>
    public static double Estimate(int shipLevel, int scoutLineOfSight) =>
        Math.Min(100, Math.Floor(Math.Sqrt(shipLevel) * scoutLineOfSight) * 4);

    /// <summary>
    /// The chance that at least one of the rolls succeeds; no rolls give 0.
    /// </summary>
    public static double Combine(IEnumerable<double> probabilities) =>
        100 * (1 - probabilities.Aggregate(1.0, (miss, probability) => miss * (1 - probability / 100)));
}
