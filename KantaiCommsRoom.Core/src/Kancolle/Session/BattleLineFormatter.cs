namespace KantaiCommsRoom.Core.Kancolle.Session;

public static class BattleLineFormatter
{
    /// <summary>
    /// A damage state is shown for a sinking, or for a hit that changed the state or played the
    /// damage animation; a miss or a blank state shows nothing.
    /// </summary>
    public static bool ShouldShowDamageState(
        bool miss,
        bool sunk,
        string damageState,
        bool damageStateChanged,
        bool hasDamageAnimation)
    {
        // A blank state shows nothing even for a sinking, because there is no text to show.
        if (string.IsNullOrWhiteSpace(damageState))
        {
            return false;
        }

        // A sinking always shows, even when the hit is also flagged as a miss.
        return sunk || (!miss && (damageStateChanged || hasDamageAnimation));
    }
}
