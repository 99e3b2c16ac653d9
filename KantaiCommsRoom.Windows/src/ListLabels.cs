/*
 * Maps range values 1 to 5 to short labels, and any other value to "--".
 */
namespace KantaiCommsRoom.Windows;

internal static class ListLabels
{
    public static string Range(int range) => range switch
    {
        1 => "短",
        2 => "中",
        3 => "長",
        4 => "超長",
        5 => "極長",
        _ => "--"
    };
}
