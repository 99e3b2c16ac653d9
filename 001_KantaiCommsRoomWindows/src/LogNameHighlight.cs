namespace KantaiCommsRoom.Windows;

/// <summary>
/// A ship name to colour in a log card, by the side it fights on.
/// </summary>
public sealed record LogNameHighlight(string Text, LogCombatantTextSide Side);

public enum LogCombatantTextSide
{
    Friendly,
    Enemy,
}
