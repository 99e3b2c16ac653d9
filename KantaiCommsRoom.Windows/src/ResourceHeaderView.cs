using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Windows.Browser;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// The resource pills of the header: the game's own icon, the amount and the change since the
/// baseline (the first snapshot, or the last reset). Until an icon has been cut from the browser
/// cache, the pill shows its one-letter label in front of the amount.
/// </summary>
public sealed class ResourceHeaderView
{
    public sealed record Pill(
        Image Icon,
        TextBlock ValueText,
        TextBlock DeltaText,
        BrowserCacheResourceIcon ResourceIcon,
        string FallbackLabel,
        Func<ResourceSnapshot, int> Select);

    private readonly IReadOnlyList<Pill> pills;
    private readonly GameImageResolver? gameImages;
    private ResourceSnapshot? baseline;
    private ResourceSnapshot? latest;

    public ResourceHeaderView(IReadOnlyList<Pill> pills, GameImageResolver? gameImages)
    {
        this.pills = pills;
        this.gameImages = gameImages;
    }

    public void Apply(ResourceSnapshot resources)
    {
        // The first snapshot becomes the baseline. Later snapshots only replace latest, so each
        // change counts from that first snapshot until ResetDeltaBaseline.
        baseline ??= resources;
        latest = resources;
        foreach (var pill in pills)
        {
            var value = pill.Select(resources);
            var amount = value.ToString("N0", CultureInfo.InvariantCulture);
            // The label goes in front only while no icon is set. ApplyIcons rewrites this text
            // once the icon arrives.
            pill.ValueText.Text = pill.Icon.Source is null ? pill.FallbackLabel + " " + amount : amount;
            var delta = value - pill.Select(baseline);
            pill.DeltaText.Text = delta > 0
                ? "+" + delta.ToString("N0", CultureInfo.InvariantCulture)
                : delta.ToString("N0", CultureInfo.InvariantCulture);
            // A zero change is hidden rather than shown as "0". A negative change keeps the minus
            // sign that N0 already gives it.
            pill.DeltaText.Visibility = delta == 0 ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>
    /// Sets the icons the sprite atlas has already decoded (the harbor preload decodes them off the
    /// UI thread); a pill whose icon is still missing keeps its label.
    /// </summary>
    public void ApplyIcons()
    {
        foreach (var pill in pills)
        {
            var icon = gameImages?.ResolveResourceIcon(pill.ResourceIcon);
            if (icon is not null)
            {
                pill.Icon.Source = icon;
            }

            // Visibility follows Source, not this call's result, so an icon set earlier stays when
            // the resolver now returns null.
            pill.Icon.Visibility = pill.Icon.Source is null ? Visibility.Collapsed : Visibility.Visible;
        }

        // Apply has not run yet when latest is null. Otherwise the amounts are rewritten so that
        // pills that just got an icon drop their label; the changes are left as they are.
        if (latest is not null)
        {
            foreach (var pill in pills)
            {
                var amount = pill.Select(latest).ToString("N0", CultureInfo.InvariantCulture);
                pill.ValueText.Text = pill.Icon.Source is null ? pill.FallbackLabel + " " + amount : amount;
            }
        }
    }

    /// <summary>
    /// Makes the latest amounts the new baseline, so every change reads zero again.
    /// </summary>
    public void ResetDeltaBaseline()
    {
        // Before any Apply both are null, so the next Apply makes its snapshot the baseline.
        baseline = latest;
        foreach (var pill in pills)
        {
            pill.DeltaText.Visibility = Visibility.Collapsed;
        }
    }
}
