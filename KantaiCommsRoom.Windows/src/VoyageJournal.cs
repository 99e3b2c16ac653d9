/*
 * Provides the voyage journal's list item and its filter. VoyageJournalItemViewModel wraps a
 * VoyageRecord and computes all its display text and flags from that record on each read. Update
 * swaps the record and raises change notifications for the derived properties. VoyageJournalFilter
 * holds the chosen criteria and tests either an item or a VoyageJournalRowViewModel against them,
 * returning false at the first criterion that fails; the Any value leaves a criterion unset.
 */
namespace KantaiCommsRoom.Windows;

using System;
using System.Linq;
using KantaiCommsRoom.Core.Common;
using KantaiCommsRoom.Core.Kancolle.Models;
using WpfSize = System.Windows.Size;

/// <summary>
/// The derived properties cache nothing, so the bound view sees a new record only through the
/// notifications that Update raises.
/// </summary>
public sealed class VoyageJournalItemViewModel(VoyageRecord voyage) : UiBindable
{
    public VoyageRecord Voyage { get; private set; } = voyage;
    public string VoyageId => Voyage.VoyageId;
    /// <summary>
    /// Dates are formatted in the current culture; a voyage with no end time shows "--:--".
    /// </summary>
    public string StartedText => Voyage.StartedAt.ToString("MM/dd HH:mm");
    public string EndedText => Voyage.EndedAt?.ToString("HH:mm") ?? "--:--";
    public string MapText => Voyage.MapText;
    public string FleetText => VoyageFleetDisplayText.Format(Voyage);
    public string Status => Voyage.Status;
    public string ResultRank => DisplayConstants.OrNoData(Voyage.ResultRank);
    public string DropName => DisplayConstants.OrNoData(Voyage.DropName);
    public string Summary => Voyage.Summary;
    public string BattleCountText => Voyage.Battles.Count.ToString();
    public string NodeCountText => Voyage.Nodes.Count.ToString();
    public bool HasBossBattle => Voyage.Battles.Any(battle => battle.IsBoss);
    /// <summary>
    /// A drop counts whether it is recorded on the voyage itself or on any of its battles.
    /// </summary>
    public bool HasDrop => !string.IsNullOrWhiteSpace(Voyage.DropName)
        || Voyage.Battles.Any(battle => !string.IsNullOrWhiteSpace(battle.DropName));
    public bool HasAnyBattle => Voyage.Battles.Count > 0;

    /// <summary>
    /// Ranks match case-insensitively, so a voyage matches if its own result or any single battle's
    /// result equals the rank.
    /// </summary>
    public bool MatchesRank(string rank) =>
        string.Equals(Voyage.ResultRank, rank, StringComparison.OrdinalIgnoreCase)
        || Voyage.Battles.Any(battle => string.Equals(
            battle.ResultRank,
            rank,
            StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// After the record is swapped, each listed property is notified; a derived property missing
    /// from this list keeps its old displayed value.
    /// </summary>
    public void Update(VoyageRecord updated)
    {
        Voyage = updated;
        RaisePropertyChanged(nameof(Voyage));
        RaisePropertyChanged(nameof(StartedText));
        RaisePropertyChanged(nameof(EndedText));
        RaisePropertyChanged(nameof(MapText));
        RaisePropertyChanged(nameof(FleetText));
        RaisePropertyChanged(nameof(Status));
        RaisePropertyChanged(nameof(ResultRank));
        RaisePropertyChanged(nameof(DropName));
        RaisePropertyChanged(nameof(Summary));
        RaisePropertyChanged(nameof(BattleCountText));
        RaisePropertyChanged(nameof(NodeCountText));
        RaisePropertyChanged(nameof(HasBossBattle));
        RaisePropertyChanged(nameof(HasDrop));
        RaisePropertyChanged(nameof(HasAnyBattle));
    }
}

public sealed class VoyageJournalFilter
{
    /// <summary>
    /// IsActive does not look at StartDate or EndDate, because they only take effect while
    /// DateRange is Custom.
    /// </summary>
    public const string Any = "すべて";
    public string Rank { get; set; } = Any;
    public string Boss { get; set; } = Any;
    public string Drop { get; set; } = Any;
    public string Category { get; set; } = Any;
    public VoyageDateRange DateRange { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public string Map { get; set; } = Any;
    public bool IsActive =>
        Rank != Any
        || Boss != Any
        || Drop != Any
        || Category != Any
        || DateRange != VoyageDateRange.AllDates
        || Map != Any;

    /// <summary>
    /// This overload does not check Category, and it tests the date against the voyage's StartedAt.
    /// </summary>
    public bool Matches(VoyageJournalItemViewModel voyage, DateTimeOffset now)
    {
        if (Rank != Any && !voyage.MatchesRank(Rank))
        {
            return false;
        }
        // The first boss value needs a boss battle. The second needs at least one battle and no
        // boss battle, so voyages with no battles are excluded. Any other value filters nothing.
        if (Boss == "ボス戦のみ" && !voyage.HasBossBattle
            || Boss == "通常戦のみ" && (!voyage.HasAnyBattle || voyage.HasBossBattle))
        {
            return false;
        }
        // The drop values require a drop or forbid one; any other value leaves drops unfiltered.
        if (Drop == "ドロップあり" && !voyage.HasDrop
            || Drop == "ドロップなし" && voyage.HasDrop)
        {
            return false;
        }
        if (!MatchesDate(voyage, now))
        {
            return false;
        }
        return Map == Any || string.Equals(voyage.MapText, Map, StringComparison.Ordinal);
    }

    /// <summary>
    /// This overload also compares Category ordinally and tests the date against the row's
    /// ObservedAt.
    /// </summary>
    public bool Matches(VoyageJournalRowViewModel row, DateTimeOffset now)
    {
        if (Rank != Any && !row.MatchesRank(Rank))
        {
            return false;
        }
        if (Boss == "ボス戦のみ" && !row.HasBossBattle
            || Boss == "通常戦のみ" && (!row.HasAnyBattle || row.HasBossBattle))
        {
            return false;
        }
        if (Drop == "ドロップあり" && !row.HasDrop
            || Drop == "ドロップなし" && row.HasDrop)
        {
            return false;
        }
        if (Category != Any && !string.Equals(row.CategoryText, Category, StringComparison.Ordinal))
        {
            return false;
        }
        if (!MatchesDate(row.ObservedAt, now))
        {
            return false;
        }
        return Map == Any || string.Equals(row.MapText, Map, StringComparison.Ordinal);
    }

    private bool MatchesDate(VoyageJournalItemViewModel voyage, DateTimeOffset now) =>
        MatchesDate(voyage.Voyage.StartedAt, now);

    /// <summary>
    /// Custom compares local calendar dates inclusively and leaves a null bound open. Today
    /// compares local dates, while the LastN ranges are rolling windows from now: at 15:00,
    /// Last3Days accepts times from 15:00 three days earlier onward. AllDates and any other value
    /// accept everything.
    /// </summary>
    private bool MatchesDate(DateTimeOffset observedAt, DateTimeOffset now)
    {
        if (DateRange == VoyageDateRange.Custom)
        {
            var observedDate = observedAt.ToLocalTime().Date;
            return (StartDate is null || observedDate >= StartDate.Value.Date)
                && (EndDate is null || observedDate <= EndDate.Value.Date);
        }
        return DateRange switch
        {
            VoyageDateRange.Today => observedAt.ToLocalTime().Date
                == now.ToLocalTime().Date,
            VoyageDateRange.Last3Days => observedAt >= now.AddDays(-3),
            VoyageDateRange.Last7Days => observedAt >= now.AddDays(-7),
            VoyageDateRange.Last30Days => observedAt >= now.AddDays(-30),
            _ => true
        };
    }
}
