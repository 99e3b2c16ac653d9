using System.Text;

namespace KantaiCommsRoom.Windows.BattleVoice;

/// <summary>
/// Cuts an LLM reply down to the line to be spoken: the first non-empty line without a speaker label,
/// quotes, bullets, markdown marks or emoji, ending at its first sentence unless more are allowed.
/// </summary>
internal static class VoiceLineSanitizer
{
    private static readonly string[] LabelPrefixes = ["セリフ", "台詞", "士官", "通信", "返答", "応答"];

    public static string Sanitize(string? raw, bool allowMultipleSentences)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        var line = raw.Replace('\r', '\n')
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault(static candidate => candidate.Trim('「', '」', '『', '』', '"', '“', '”', '*', '-', '・', ' ', '　').Length > 0)
            ?? string.Empty;
        foreach (var prefix in LabelPrefixes)
        {
            if (line.StartsWith(prefix, StringComparison.Ordinal) && line.Length > prefix.Length && line[prefix.Length] is ':' or '：')
            {
                line = line[(prefix.Length + 1)..];
                break;
            }
        }

        var builder = new StringBuilder(line.Length);
        foreach (var rune in line.EnumerateRunes())
        {
            // Emoji and pictographs (U+1F000 and up, and the U+2600-U+27BF symbol blocks) are not spoken.
            if (rune.Value >= 0x1F000 || rune.Value is >= 0x2600 and <= 0x27BF || rune.Value == 0xFE0F)
            {
                continue;
            }

            if (rune.Value is '「' or '」' or '『' or '』' or '"' or '“' or '”' or '*' or '#' or '`')
            {
                continue;
            }

            builder.Append(rune.ToString());
        }

        var text = builder.ToString().Trim().TrimStart('-', '・', ' ', '　').Trim();
        if (!allowMultipleSentences)
        {
            var end = text.IndexOfAny(['。', '！', '？', '!', '?']);
            if (end >= 0)
            {
                // Repeated marks such as "！！" or "?!" stay with the sentence they close.
                while (end + 1 < text.Length && text[end + 1] is '！' or '？' or '!' or '?')
                {
                    end++;
                }

                text = text[..(end + 1)];
            }
        }

        return text;
    }
}
