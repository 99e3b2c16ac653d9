/*
 * Formats a byte count in 1024-based units up to TB. Plain bytes get no decimals and larger units
 * get one, e.g. 1536 becomes "1.5 KB".
 */
using System.Globalization;

namespace KantaiCommsRoom.Windows.Common;

public static class BinarySizeFormat
{
    public static string Format(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double size = bytes;
        var unitIndex = 0;
        while (Math.Abs(size) >= 1024 && unitIndex < units.Length - 1)
        {
            size /= 1024;
            unitIndex++;
        }

        return size.ToString(unitIndex == 0 ? "0" : "0.0", CultureInfo.InvariantCulture) + " " + units[unitIndex];
    }
}
