namespace KantaiCommsRoom.Windows;

/// <summary>
/// A ship name in a log line, coloured by its side.
/// </summary>
public sealed record LogNameHighlight(string Text, LogCombatantTextSide Side);
