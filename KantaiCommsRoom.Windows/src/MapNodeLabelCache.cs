namespace KantaiCommsRoom.Windows;

/// <summary>
/// The label of the node the current sortie has reached (e.g. "J"), for the battle voice lines.
/// </summary>
internal static class MapNodeLabelCache
{
    private static string? current;

    /// <summary>
    /// Volatile write and read let any thread see the latest label at once; null clears it.
    /// </summary>
    public static void Set(string? nodeLabel) => Volatile.Write(ref current, nodeLabel);

    public static string? NodeLabel() => Volatile.Read(ref current);
}
