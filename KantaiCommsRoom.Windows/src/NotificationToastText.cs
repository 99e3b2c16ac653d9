/*
 * Flattens toast content into one line: the non-blank subject, then the message, then each chip,
 * joined by two spaces.
 */
namespace KantaiCommsRoom.Windows;

public static class NotificationToastText
{
    public static string Format(NotificationToastContent content)
    {
        var segments = new List<string>();
        if (!string.IsNullOrWhiteSpace(content.Subject))
            segments.Add(content.Subject);
        if (!string.IsNullOrWhiteSpace(content.Message))
            segments.Add(content.Message);
        if (content.Chips is not null)
        {
            // A chip with blank detail adds just its text, so text "A" gives "A", and adding
            // detail "B" gives "A B".
            segments.AddRange(content.Chips.Select(chip => string.IsNullOrWhiteSpace(chip.Detail)
                ? chip.Text
                : $"{chip.Text} {chip.Detail}"));
        }

        return string.Join("  ", segments);
    }
}
