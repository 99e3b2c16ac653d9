using System.Windows.Media;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// A piece of a log card's text; a null Foreground keeps the card's text colour.
/// </summary>
public sealed record LogTextRunViewModel(string Text, Brush? Foreground);
