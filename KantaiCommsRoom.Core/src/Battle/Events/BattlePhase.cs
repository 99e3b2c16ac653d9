namespace KantaiCommsRoom.Core.Battle.Events;

/// <summary>
/// Battle phase of an event, in the order the game plays them. The names are read from and written
/// to the animation contract, so they must not change; the second names are the ones the voyage
/// journal uses for the same phases.
/// </summary>
public enum BattlePhase
{
    Engagement,
    AirBase,
    AirBattle,
    SupportAttack,
    OpeningAsw,
    OpeningTorpedo,
    Shelling,
    Torpedo,
    NightAttack,
    Result,

    /// <summary>
    /// These aliases share the values above, so Enum.GetValues repeats them, and parsing either
    /// name gives the same phase.
    /// </summary>
    Battle = Engagement,
    BaseAir = AirBase,
    AirAttack = AirBattle,
    Support = SupportAttack,
    AntiSubmarine = OpeningAsw,
    NightBattle = NightAttack,
}
