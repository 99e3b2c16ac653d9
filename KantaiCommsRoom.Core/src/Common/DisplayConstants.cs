namespace KantaiCommsRoom.Core.Common;

public static class DisplayConstants
{
    /// <summary>
    /// Placeholder shown wherever a value is missing.
    /// </summary>
    public const string NoData = "--";

    /// <summary>
    /// Null, empty and whitespace-only values show as "--".
    /// </summary>
    public static string OrNoData(string? value) => string.IsNullOrWhiteSpace(value) ? NoData : value;
}
