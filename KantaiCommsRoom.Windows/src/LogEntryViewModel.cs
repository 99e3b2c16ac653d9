/*
 * Holds one log entry for a WPF view: its time, badge, text, colours, damage chip and enemy
 * preview ships, and splits the text into coloured runs. The factories Create, CreateOffset and
 * Placeholder pick badge, accent and text brushes by searching the badge and text for keywords.
 * Chained With* methods then set grouping, phase, name highlights, damage state and enemy ships on
 * the same instance and return it. TextRuns and the two timeline run lists are built lazily into
 * fields; the methods that change text, highlights or enemy ships clear or replace those caches
 * and raise PropertyChanged so bindings read them again. The static CaptureMode flag masks
 * clock-style times when they are read, and RaiseCaptureModeChanged must be called on each entry
 * after the flag is toggled.
 */
using System.ComponentModel;
using System.Windows.Media;
using KantaiCommsRoom.Windows.Common;

namespace KantaiCommsRoom.Windows;

public sealed class LogEntryViewModel : INotifyPropertyChanged
{
    private static readonly Brush NeutralBadgeBrush = BrushFactory.FrozenRgb(49, 66, 76);
    private static readonly Brush InfoBadgeBrush = BrushFactory.FrozenRgb(41, 93, 116);
    private static readonly Brush SuccessBadgeBrush = BrushFactory.FrozenRgb(38, 97, 65);
    private static readonly Brush WarningBadgeBrush = BrushFactory.FrozenRgb(122, 86, 28);
    private static readonly Brush DangerBadgeBrush = BrushFactory.FrozenRgb(116, 54, 48);
    private static readonly Brush AccentLineBrush = BrushFactory.FrozenRgb(86, 199, 218);
    private static readonly Brush WarningLineBrush = BrushFactory.FrozenRgb(227, 168, 72);
    private static readonly Brush MutedLineBrush = BrushFactory.FrozenRgb(75, 91, 108);
    private static readonly Brush LogTextBrush = BrushFactory.FrozenRgb(221, 231, 242);
    private static readonly Brush ModerateRowBrush = BrushFactory.FrozenArgb(51, 230, 194, 60);
    private static readonly Brush HeavyRowBrush = BrushFactory.FrozenArgb(64, 224, 75, 68);
    private static readonly Brush ModerateChipBrush = BrushFactory.FrozenRgb(230, 194, 60);
    private static readonly Brush HeavyChipBrush = BrushFactory.FrozenRgb(224, 75, 68);
    private static readonly Brush ChipDarkTextBrush = BrushFactory.FrozenRgb(26, 26, 26);
    private static readonly Brush ChipLightTextBrush = BrushFactory.FrozenRgb(255, 255, 255);
    private static readonly Brush FriendlyNameBrush = BrushFactory.FrozenRgb(174, 231, 255);
    private static readonly Brush EnemyNameBrush = BrushFactory.FrozenRgb(255, 182, 193);
    private static readonly Brush InlineLabelBrush = BrushFactory.FrozenRgb(134, 199, 218);
    /// <summary>
    /// Shown in place of any time of day while CaptureMode is true.
    /// </summary>
    private const string CaptureClockText = "12:00:00";

    /// <summary>
    /// Lazy caches: null means the next read of the matching property rebuilds the list.
    /// </summary>
    private IReadOnlyList<LogTextRunViewModel>? textRuns;
    private IReadOnlyList<LogTextRunViewModel>? timelineMainTextRuns;
    private IReadOnlyList<LogTextRunViewModel>? enemyPreviewDetailTextRuns;
    /// <summary>
    /// Raw time as set at init; only the TimeText getter applies masking, so this value is never
    /// changed.
    /// </summary>
    private readonly string timeText = string.Empty;

    // true の間は時刻テキストをダミー固定値に置換する。
    public static bool CaptureMode { get; set; }

    // カードの描画文字列に対してのみ時刻の墨消しを適用する。元の時刻値には変更を加えない。
    public string TimeText
    {
        get => MaskClock(timeText);
        init => timeText = value;
    }

    public DateTimeOffset ObservedAt { get; init; }

    public LogChannel Channels { get; set; }

    private string text = string.Empty;

    public string Badge { get; init; } = string.Empty;

    public string Text
    {
        get => text;
        init => text = value;
    }

    /// <summary>
    /// Built from Text on first read unless WithNameHighlights has already stored highlighted runs;
    /// AppendText and InsertBeforeFirstLineBreak reset it to null, so any name highlights are
    /// dropped and plain runs are rebuilt.
    /// </summary>
    public IReadOnlyList<LogTextRunViewModel> TextRuns => textRuns ??= CreatePlainTextRuns(Text);

    /// <summary>
    /// Each property calls BuildTimelineTextRuns itself and caches only its own half of the result.
    /// </summary>
    public IReadOnlyList<LogTextRunViewModel> TimelineMainTextRuns
        => timelineMainTextRuns ??= BuildTimelineTextRuns().MainTextRuns;

    public IReadOnlyList<LogTextRunViewModel> EnemyPreviewDetailTextRuns
        => enemyPreviewDetailTextRuns ??= BuildTimelineTextRuns().DetailTextRuns;

    public event PropertyChangedEventHandler? PropertyChanged;

    // キャプチャモード切替時に TimeText / GroupTimeText の再描画を通知する。
    public void RaiseCaptureModeChanged()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TimeText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GroupTimeText)));
    }

    // CaptureMode が立っているときだけ「HH:mm:ss」形式の時刻帯を CaptureClockText へ丸める。
    // 数字を含まない本文は帯形式（数字2桁:数字2桁:数字2桁）に合致せず、IsClockOfDay で弾かれる。
    private static string MaskClock(string value)
        => CaptureMode && IsClockOfDay(value) ? CaptureClockText : value;

    /// <summary>
    /// Needs exactly eight characters with digits around two colons: "12:34:56" matches, but
    /// "--:--:--" and a nine-character offset such as "01:02.345" do not, so placeholder and offset
    /// times stay visible in capture mode.
    /// </summary>
    private static bool IsClockOfDay(string value)
        => value.Length == 8 && value[2] == ':' && value[5] == ':'
         && char.IsAsciiDigit(value[0]) && char.IsAsciiDigit(value[1])
         && char.IsAsciiDigit(value[3]) && char.IsAsciiDigit(value[4])
         && char.IsAsciiDigit(value[6]) && char.IsAsciiDigit(value[7]);

    public void AppendText(string suffix)
    {
        // An empty or null suffix leaves the text, caches and listeners untouched.
        if (string.IsNullOrEmpty(suffix))
        {
            return;
        }

        // Any name highlights stored by WithNameHighlights are lost here because the run cache is
        // reset to plain text.
        text += suffix;
        textRuns = null;
        InvalidateTimelineTextRuns();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Text)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TextRuns)));
    }

    public void InsertBeforeFirstLineBreak(string segment)
    {
        if (string.IsNullOrEmpty(segment))
        {
            return;
        }

        // For text "A\nB" and segment "X" the result is "AX\nB"; with no line break the segment is
        // simply appended.
        var firstBreakIndex = text.IndexOf('\n');
        text = firstBreakIndex >= 0
            ? text[..firstBreakIndex] + segment + text[firstBreakIndex..]
            : text + segment;
        textRuns = null;
        InvalidateTimelineTextRuns();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Text)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TextRuns)));
    }

    /// <summary>
    /// True only after WithDamageHighlight has set a chip for a friendly 大破 or 中破 state.
    /// </summary>
    public bool HasDamageChip => DamageChipText.Length > 0;

    public bool HasEnemyPreviewShips => EnemyPreviewShips.Count > 0;

    public bool IsPlaceholder { get; init; }

    private string groupTimeText = string.Empty;

    /// <summary>
    /// The setter raises no PropertyChanged, so a change after binding shows only when
    /// RaiseCaptureModeChanged fires.
    /// </summary>
    public string GroupTimeText
    {
        get => MaskClock(groupTimeText);
        set => groupTimeText = value;
    }

    public long SortKey { get; set; }

    public int SortieNodeNo { get; set; }

    /// <summary>
    /// Changes this instance in place and raises no change notifications, so it is meant to run
    /// before the entry is bound.
    /// </summary>
    public LogEntryViewModel WithGroup(string groupKey, string groupHeader, string groupTimeText, long sortKey)
    {
        GroupKey = groupKey;
        GroupHeader = groupHeader;
        GroupTimeText = groupTimeText;
        SortKey = sortKey;
        return this;
    }

    public LogEntryViewModel WithPhase(string phaseKey, string phaseHeader, string phaseBadge)
    {
        PhaseKey = phaseKey;
        PhaseHeader = phaseHeader;
        PhaseBadge = phaseBadge;
        return this;
    }

    public LogEntryViewModel WithCombatantBadge(string combatantBadge)
    {
        // A null badge is stored as an empty string.
        CombatantBadge = combatantBadge ?? string.Empty;
        return this;
    }

    public LogEntryViewModel WithSortieNode(int nodeNo)
    {
        SortieNodeNo = nodeNo;
        return this;
    }

    public LogEntryViewModel WithNameHighlights(IEnumerable<LogNameHighlight> highlights)
    {
        // Runs are computed against the current Text, so highlights must be applied after all text
        // edits.
        textRuns = BuildTextRuns(Text, highlights);
        InvalidateTimelineTextRuns();
        return this;
    }

    public string GroupKey { get; set; } = string.Empty;

    public string GroupHeader { get; set; } = string.Empty;

    public string PhaseKey { get; set; } = string.Empty;

    public string PhaseHeader { get; set; } = string.Empty;

    public string PhaseBadge { get; set; } = string.Empty;

    public string CombatantBadge { get; set; } = string.Empty;

    public Brush BadgeBackground { get; init; } = NeutralBadgeBrush;

    public Brush AccentBrush { get; init; } = AccentLineBrush;

    public Brush TextForeground { get; init; } = LogTextBrush;

    public Brush RowBackground { get; set; } = Brushes.Transparent;

    public string DamageChipText { get; private set; } = string.Empty;

    public Brush DamageChipBackground { get; private set; } = Brushes.Transparent;

    public Brush DamageChipForeground { get; private set; } = ChipLightTextBrush;

    public IReadOnlyList<EnemyPreviewShipViewModel> EnemyPreviewShips { get; private set; }
        = Array.Empty<EnemyPreviewShipViewModel>();

    // 行ごとに分けた敵影一覧。EnemyPreviewShips は同じ内容を平坦にした一覧で、WithEnemyPreviewShipRows で設定する。
    public IReadOnlyList<IReadOnlyList<EnemyPreviewShipViewModel>> EnemyPreviewShipRows { get; private set; }
        = Array.Empty<IReadOnlyList<EnemyPreviewShipViewModel>>();

    /// <summary>
    /// An empty list produces no rows; otherwise the whole list becomes a single row.
    /// </summary>
    public LogEntryViewModel WithEnemyPreviewShips(IReadOnlyList<EnemyPreviewShipViewModel> enemyPreviewShips)
        => WithEnemyPreviewShipRows(enemyPreviewShips.Count == 0 ? [] : [enemyPreviewShips]);

    public LogEntryViewModel WithEnemyPreviewShipRows(
        IReadOnlyList<IReadOnlyList<EnemyPreviewShipViewModel>> enemyPreviewShipRows)
    {
        EnemyPreviewShipRows = enemyPreviewShipRows;
        // A single row is reused as the flat list directly; several rows are copied into one new
        // array in row order.
        EnemyPreviewShips = enemyPreviewShipRows.Count == 0
            ? Array.Empty<EnemyPreviewShipViewModel>()
            : enemyPreviewShipRows.Count == 1
                ? enemyPreviewShipRows[0]
                : enemyPreviewShipRows.SelectMany(row => row).ToArray();
        // The timeline split depends on HasEnemyPreviewShips, so both timeline caches must be
        // rebuilt.
        InvalidateTimelineTextRuns();
        return this;
    }

    /// <summary>
    /// Only the exact side "friendly" with exactly 大破 or 中破 changes anything; other states keep the
    /// current row background and chip. The heavy chip uses light text and the moderate chip dark
    /// text.
    /// </summary>
    public LogEntryViewModel WithDamageHighlight(string targetSide, string damageState)
    {
        if (string.Equals(targetSide, "friendly", StringComparison.Ordinal))
        {
            RowBackground = damageState switch
            {
                "大破" => HeavyRowBrush,
                "中破" => ModerateRowBrush,
                _ => RowBackground
            };

            switch (damageState)
            {
                case "大破":
                    DamageChipText = "大破";
                    DamageChipBackground = HeavyChipBrush;
                    DamageChipForeground = ChipLightTextBrush;
                    break;
                case "中破":
                    DamageChipText = "中破";
                    DamageChipBackground = ModerateChipBrush;
                    DamageChipForeground = ChipDarkTextBrush;
                    break;
            }
        }

        return this;
    }

    /// <summary>
    /// "--:--:--" contains no digits, so MaskClock never replaces it.
    /// </summary>
    public static LogEntryViewModel Placeholder(string badge, string text)
        => new()
        {
            TimeText = "--:--:--",
            Badge = badge,
            Text = text,
            BadgeBackground = NeutralBadgeBrush,
            AccentBrush = MutedLineBrush,
            IsPlaceholder = true
        };

    /// <summary>
    /// A blank badge is shown as 情報, but the brushes are chosen from the original badge argument,
    /// so the info colour is not applied to it. The accent falls back to the muted line, not the
    /// accent line that CreateOffset uses.
    /// </summary>
    public static LogEntryViewModel Create(DateTimeOffset observedAt, string badge, string text)
        => new()
        {
            ObservedAt = observedAt,
            TimeText = observedAt.ToString("HH:mm:ss"),
            Badge = string.IsNullOrWhiteSpace(badge) ? "情報" : badge,
            Text = text,
            BadgeBackground = SelectBadgeBrush(badge, text),
            AccentBrush = IsAttentionSortieText(badge, text) ? WarningLineBrush : MutedLineBrush,
            TextForeground = SelectTextBrush(badge, text)
        };

    /// <summary>
    /// Offsets are shown as minutes, seconds and milliseconds; for example 1 minute 2.345 seconds
    /// becomes "01:02.345". A blank badge is shown as 待機, but SelectBadgeBrush still receives the
    /// blank badge.
    /// </summary>
    public static LogEntryViewModel CreateOffset(TimeSpan offset, string badge, string text)
        => new()
        {
            TimeText = offset.ToString(@"mm\:ss\.fff"),
            Badge = string.IsNullOrWhiteSpace(badge) ? "待機" : badge,
            Text = text,
            BadgeBackground = SelectBadgeBrush(badge, text),
            AccentBrush = SelectAccentBrush(badge, text),
            TextForeground = SelectTextBrush(badge, text)
        };

    private static IReadOnlyList<LogTextRunViewModel> BuildTextRuns(string text, IEnumerable<LogNameHighlight> highlights)
    {
        if (string.IsNullOrEmpty(text))
        {
            return CreatePlainTextRuns(text);
        }

        // Blank names are dropped and exact duplicates kept once; the longest names come first so
        // they claim their positions before shorter names inside them. For "Yamato Kai" and
        // "Yamato", the longer span is placed first and the inner "Yamato" match overlaps it and
        // is skipped.
        var candidates = highlights
            .Where(item => !string.IsNullOrWhiteSpace(item.Text))
            .GroupBy(item => item.Text, StringComparer.Ordinal)
            .Select(group => group.First())
            .OrderByDescending(item => item.Text.Length)
            .ToArray();
        if (candidates.Length == 0)
        {
            return CreatePlainTextRuns(text);
        }

        var spans = new List<(int Start, int Length, Brush Brush)>();
        foreach (var candidate in candidates)
        {
            // The search resumes after each match's end, so matches of one candidate never overlap
            // one another.
            var searchStart = 0;
            while (searchStart < text.Length)
            {
                var matchIndex = text.IndexOf(candidate.Text, searchStart, StringComparison.Ordinal);
                if (matchIndex < 0)
                {
                    break;
                }

                // A match is kept only if it overlaps no span already accepted from any candidate.
                if (!spans.Any(span => RangesOverlap(matchIndex, candidate.Text.Length, span.Start, span.Length)))
                {
                    spans.Add((matchIndex, candidate.Text.Length, ResolveNameBrush(candidate.Side)));
                }

                searchStart = matchIndex + candidate.Text.Length;
            }
        }

        if (spans.Count == 0)
        {
            return CreatePlainTextRuns(text);
        }

        var runs = new List<LogTextRunViewModel>();
        var position = 0;
        // Spans are sorted by start and never overlap, so position never passes the next start;
        // each gap becomes a run with no foreground.
        foreach (var span in spans.OrderBy(span => span.Start))
        {
            if (span.Start > position)
            {
                runs.Add(new LogTextRunViewModel(text[position..span.Start], null));
            }

            runs.Add(new LogTextRunViewModel(text.Substring(span.Start, span.Length), span.Brush));
            position = span.Start + span.Length;
        }

        if (position < text.Length)
        {
            runs.Add(new LogTextRunViewModel(text[position..], null));
        }

        return runs;
    }

    /// <summary>
    /// Only the first 敵候補 gets the label colour. For "X敵候補Y" the result is "X", the coloured
    /// marker, then "Y"; a leading or trailing empty piece is omitted. BuildTextRuns uses this only
    /// when no highlight span is found.
    /// </summary>
    private static IReadOnlyList<LogTextRunViewModel> CreatePlainTextRuns(string text)
    {
        var markerIndex = text.IndexOf("敵候補", StringComparison.Ordinal);
        if (markerIndex < 0)
        {
            return
            [
                new LogTextRunViewModel(text, null)
            ];
        }

        var runs = new List<LogTextRunViewModel>(3);
        if (markerIndex > 0)
        {
            runs.Add(new LogTextRunViewModel(text[..markerIndex], null));
        }

        runs.Add(new LogTextRunViewModel("敵候補", InlineLabelBrush));
        var tail = text[(markerIndex + "敵候補".Length)..];
        if (tail.Length > 0)
        {
            runs.Add(new LogTextRunViewModel(tail, null));
        }

        return runs;
    }

    /// <summary>
    /// With no enemy ships everything stays in the main runs. If " / 前回陣形" occurs before the first
    /// line break, main ends before it and detail starts after " / ": for "Foe / 前回陣形 B\nC" main is
    /// "Foe" and detail "前回陣形 B\nC". Otherwise the text is split at the first line break, which is
    /// dropped.
    /// </summary>
    private (IReadOnlyList<LogTextRunViewModel> MainTextRuns, IReadOnlyList<LogTextRunViewModel> DetailTextRuns)
        BuildTimelineTextRuns()
    {
        if (!HasEnemyPreviewShips)
        {
            return (TextRuns, Array.Empty<LogTextRunViewModel>());
        }

        var firstBreakIndex = Text.IndexOf('\n');
        var formationMarkerIndex = Text.IndexOf(" / 前回陣形", StringComparison.Ordinal);
        if (formationMarkerIndex >= 0 && (firstBreakIndex < 0 || formationMarkerIndex < firstBreakIndex))
        {
            return (
                SliceTextRuns(TextRuns, 0, formationMarkerIndex),
                SliceTextRuns(TextRuns, formationMarkerIndex + " / ".Length, Text.Length));
        }

        return firstBreakIndex >= 0
            ? (
                SliceTextRuns(TextRuns, 0, firstBreakIndex),
                SliceTextRuns(TextRuns, firstBreakIndex + 1, Text.Length))
            : (TextRuns, Array.Empty<LogTextRunViewModel>());
    }

    /// <summary>
    /// Offsets count characters across the concatenated runs; a run crossing a boundary is cut and
    /// keeps its foreground. Runs "ab"(red) and "cde" with start 1 and end 4 give "b"(red) and
    /// "cd".
    /// </summary>
    private static IReadOnlyList<LogTextRunViewModel> SliceTextRuns(
        IReadOnlyList<LogTextRunViewModel> source,
        int start,
        int end)
    {
        if (end <= start)
        {
            return Array.Empty<LogTextRunViewModel>();
        }

        var runs = new List<LogTextRunViewModel>();
        var runStart = 0;
        foreach (var run in source)
        {
            var runEnd = runStart + run.Text.Length;
            var intersectionStart = Math.Max(start, runStart);
            var intersectionEnd = Math.Min(end, runEnd);
            if (intersectionEnd > intersectionStart)
            {
                runs.Add(new LogTextRunViewModel(
                    run.Text.Substring(intersectionStart - runStart, intersectionEnd - intersectionStart),
                    run.Foreground));
            }

            runStart = runEnd;
            // Runs past the end are not visited.
            if (runStart >= end)
            {
                break;
            }
        }

        return runs;
    }

    /// <summary>
    /// Clears both caches together because they come from the same split, then notifies bindings so
    /// they read both halves again.
    /// </summary>
    private void InvalidateTimelineTextRuns()
    {
        timelineMainTextRuns = null;
        enemyPreviewDetailTextRuns = null;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TimelineMainTextRuns)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EnemyPreviewDetailTextRuns)));
    }

    /// <summary>
    /// Ranges are half-open, so touching ranges such as (0,3) and (3,2) do not overlap.
    /// </summary>
    private static bool RangesOverlap(int leftStart, int leftLength, int rightStart, int rightLength) =>
        leftStart < rightStart + rightLength && rightStart < leftStart + leftLength;

    private static Brush ResolveNameBrush(LogCombatantTextSide side) =>
        side == LogCombatantTextSide.Enemy ? EnemyNameBrush : FriendlyNameBrush;

    /// <summary>
    /// Danger words win over warning words, which win over success words, regardless of order in
    /// the text: text holding both 中破 and 大破 gets the danger brush. The matches are substring
    /// checks over badge and text joined by a space; "error" and "parser" ignore case. Only when
    /// nothing matches does an exact badge name choose the info brush, else neutral.
    /// </summary>
    private static Brush SelectBadgeBrush(string badge, string text)
    {
        var haystack = $"{badge} {text}";
        if (haystack.Contains("失敗", StringComparison.Ordinal) ||
            haystack.Contains("警告", StringComparison.Ordinal) ||
            haystack.Contains("大破", StringComparison.Ordinal) ||
            haystack.Contains("撃沈", StringComparison.Ordinal) ||
            haystack.Contains("error", StringComparison.OrdinalIgnoreCase) ||
            haystack.Contains("parser", StringComparison.OrdinalIgnoreCase))
        {
            return DangerBadgeBrush;
        }

        if (haystack.Contains("注意", StringComparison.Ordinal) ||
            haystack.Contains("待機", StringComparison.Ordinal) ||
            haystack.Contains("空襲", StringComparison.Ordinal) ||
            haystack.Contains("夜戦会敵", StringComparison.Ordinal) ||
            haystack.Contains("中破", StringComparison.Ordinal) ||
            haystack.Contains("未受信", StringComparison.Ordinal))
        {
            return WarningBadgeBrush;
        }

        if (haystack.Contains("成功", StringComparison.Ordinal) ||
            haystack.Contains("完了", StringComparison.Ordinal) ||
            haystack.Contains("OK", StringComparison.Ordinal))
        {
            return SuccessBadgeBrush;
        }

        return string.Equals(badge, "情報", StringComparison.Ordinal) ||
               string.Equals(badge, "通信", StringComparison.Ordinal) ||
               string.Equals(badge, "戦闘", StringComparison.Ordinal) ||
               string.Equals(badge, "戦果報告", StringComparison.Ordinal) ||
               string.Equals(badge, "出撃詳報", StringComparison.Ordinal) ||
               string.Equals(badge, "LLM", StringComparison.Ordinal)
            ? InfoBadgeBrush
            : NeutralBadgeBrush;
    }

    private static Brush SelectAccentBrush(string badge, string text)
        => IsAttentionSortieText(badge, text) ? WarningLineBrush : AccentLineBrush;

    private static Brush SelectTextBrush(string badge, string text)
        => IsAttentionSortieText(badge, text) ? WarningLineBrush : LogTextBrush;

    /// <summary>
    /// Drives the warning colour for both the accent line and the text foreground.
    /// </summary>
    private static bool IsAttentionSortieText(string badge, string text)
    {
        var haystack = $"{badge} {text}";
        return haystack.Contains("空襲", StringComparison.Ordinal) ||
               haystack.Contains("夜戦会敵", StringComparison.Ordinal);
    }
}
