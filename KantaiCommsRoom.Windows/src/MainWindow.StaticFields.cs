/*
 * Holds the window's shared constants and a few small helpers. The constants are timing intervals,
 * a map from request path to field name, static brushes and dependency properties for sortie
 * layout and attention state. The helpers add a return-phase timeline entry, look up ship art, map
 * virtual coordinates to physical ones and run shutdown steps that kill owned processes and stop
 * timers.
 */
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Windows.Services;
using NAudio.CoreAudioApi;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Wpf.Ui.Controls;
using Microsoft.Toolkit.Uwp.Notifications;
using WebViewBrowser = KantaiCommsRoom.Windows.Browser.RemoteInputWebView2;
using System.Windows.Threading;

namespace KantaiCommsRoom.Windows;

public partial class MainWindow
{
    private static readonly TimeSpan ImageCacheUiRefreshBatchDelay = TimeSpan.FromMilliseconds(25);
    private static readonly TimeSpan ImageCacheRefreshMinimumAge = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// The delays grow from 60 ms up to 1400 ms and add up to 2840 ms.
    /// </summary>
    private static readonly TimeSpan[] DelayedFleetImageRefreshIntervals =
    [
        TimeSpan.FromMilliseconds(60),
        TimeSpan.FromMilliseconds(180),
        TimeSpan.FromMilliseconds(400),
        TimeSpan.FromMilliseconds(800),
        TimeSpan.FromMilliseconds(1400)
    ];
    /// <summary>
    /// If retries were spread across the whole budget, 180 s at 4 s apart would allow about 45
    /// attempts.
    /// </summary>
    private static readonly TimeSpan LlmGreetingReadinessBudget = TimeSpan.FromSeconds(180);
    private static readonly TimeSpan LlmGreetingRetryInterval = TimeSpan.FromSeconds(4);
    private static readonly TimeSpan ReceiveLogRouteDedupWindow = TimeSpan.FromSeconds(3);
    /// <summary>
    /// The ordinal comparer makes keys match exactly and case-sensitively. Each endpoint path maps
    /// to one request field name.
    /// </summary>
    private static readonly Dictionary<string, string> QuestRequestDiagnosticFields = new(StringComparer.Ordinal)
    {
        ["api_req_kousyou/destroyitem2"] = "api_slotitem_ids",
        ["api_req_kousyou/destroyship"] = "api_ship_id",
        ["api_req_kousyou/createitem"] = "api_multiple_flag",
    };
    private static readonly Brush SortieCategoryNormalForeground = FreezeBrush("#9CEBFA");
    private static readonly Brush SortieCategoryNormalBackground = FreezeBrush("#22394A");
    private static readonly Brush SortieCategoryNormalBorder = FreezeBrush("#456071");
    private static readonly Brush SortieCategoryAttentionBackground = FreezeBrush("#3A2A14");
    private static readonly Brush SortieCategoryAttentionBorder = FreezeBrush("#6B5527");

    /// <summary>
    /// The default is one column. Because the property is registered on MainWindow, XAML can bind
    /// to it.
    /// </summary>
    public static readonly DependencyProperty SortieFleetSectionColumnsProperty = DependencyProperty.Register(
        "SortieFleetSectionColumns",
        typeof(int),
        typeof(MainWindow),
        new PropertyMetadata(1));

    public static readonly DependencyProperty SortieFleetUseCompactCardsProperty = DependencyProperty.Register(
        "SortieFleetUseCompactCards",
        typeof(bool),
        typeof(MainWindow),
        new PropertyMetadata(false));

    public static readonly DependencyProperty SortieContextActiveProperty = DependencyProperty.Register(
        "SortieContextActive",
        typeof(bool),
        typeof(MainWindow),
        new PropertyMetadata(false));

    public static readonly DependencyProperty ExpeditionTabAttentionActiveProperty = DependencyProperty.Register(
        "ExpeditionTabAttentionActive",
        typeof(bool),
        typeof(MainWindow),
        new PropertyMetadata(false));

    /// <summary>
    /// Only sub is advanced here, so entries that share a seq sort in the order they were added.
    /// For example, seq 3 and sub 0 build the key from (3, 0, 0) and leave sub at 1.
    /// </summary>
    private void EnqueueReturnResult(
        string key,
        string header,
        string time,
        ref int seq,
        ref int sub,
        string phaseKey,
        string badge,
        string text,
        string? damageState = null,
        IReadOnlyList<string>? friendlyNames = null)
    {
        var item = LogEntryViewModel.Create(DateTimeOffset.Now, badge, text)
            .WithGroup(key, header, time, BattleTimelineLogFormatting.BuildSortKey(seq, 0, sub++))
            .WithPhase(phaseKey, "帰還", "帰還")
            .WithDamageHighlight(damageState == null ? null : "friendly", damageState);
        // Null and blank names are dropped. Highlights are attached only when at least one name is
        // left.
        var highlights = (friendlyNames ?? System.Array.Empty<string>())
            .Where(static name => !string.IsNullOrWhiteSpace(name))
            .Select(static name => new LogNameHighlight(name, LogCombatantTextSide.Friendly))
            .ToArray();
        if (highlights.Length > 0)
        {
            item.WithNameHighlights(highlights);
        }

        AppendLogEntry(TimelineItems, item, MaxTimelineEntries);
    }

    private ShipFullArtPlacement ResolveShipFullArtPlacement(int shipId)
    {
        return pipeline.ResolveShipFullArtPlacement(shipId, 1, 1);
    }

    private ImageSource? ResolveShipFullArtSource(int shipId)
    {
        // This is a memory-only lookup with no disk probe. It returns null when no cache has been
        // set.
        return receivedImageCache?.GetCachedShipFullArtSource(shipId, includeDiskProbe: false);
    }

    private static double ConvertVirtualXToPhysical(double virtualX, Rect physicalFrame, Point rootTopLeft, double rootWidth)
    {
        // This is a linear map from the root's span onto the frame. For example, virtualX 150,
        // root left 100, width 200 and frame 0 to 800 give 0 + 50/200×800 = 200. A rootWidth of 0
        // gives an infinite or NaN result.
        return physicalFrame.Left
            + ((virtualX - rootTopLeft.X)
               / rootWidth
               * (physicalFrame.Right - physicalFrame.Left));
    }

    private static double ConvertVirtualYToPhysical(double virtualY, Rect physicalFrame, Point rootTopLeft, double rootHeight)
    {
        return physicalFrame.Top
            + ((virtualY - rootTopLeft.Y)
               / rootHeight
               * (physicalFrame.Bottom - physicalFrame.Top));
    }

    private void DisconnectOwnedProcesses()
    {
        // Each of the three owned processes is killed in turn.
        llmController.KillOwnedServerProcess();
        battleVoiceService.KillOwnedServerProcess();
        mobileCastController.KillOwnedProcess();
    }

    private void DisposeOwnedStateAfterMessageLoop()
    {
        // This only stops the three timers. Nothing is disposed here.
        clockTimer.Stop();
        fitReapplyTimer.Stop();
        gameVolumeTimer.Stop();
    }
}
