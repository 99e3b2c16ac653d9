/*
 * Holds the detail pane for one selected expedition as bindable properties. Clear resets every
 * property to placeholder text and empty lists, while Set fills them from a list item. Set hands
 * reward rows to ExpeditionRewardRowBuilder in catalog mode and condition text to
 * ExpeditionRequirementEvaluator, passing both icon resolvers straight through. All setters are
 * private, so only these two methods change what the view shows.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using KantaiCommsRoom.Core.Expeditions;
using KantaiCommsRoom.Windows.Browser;


namespace KantaiCommsRoom.Windows;

public sealed class ExpeditionDetailViewModel : UiBindable
{
    /// <summary>
    /// These initial values match what Clear assigns, so a fresh instance and a cleared one bind
    /// identically.
    /// </summary>
    private string title = "遠征を選択";
    private string areaName = string.Empty;
    private string description = "左の一覧から遠征を選択してください。";
    private string availabilityText = string.Empty;
    private IReadOnlyList<QuestRewardRowViewModel> rewardRows = Array.Empty<QuestRewardRowViewModel>();
    private IReadOnlyList<string> successConditions = Array.Empty<string>();
    private IReadOnlyList<string> greatSuccessConditions = Array.Empty<string>();

    public string Title
    {
        get => title;
        private set => SetProperty(ref title, value);
    }

    public string AreaName
    {
        get => areaName;
        private set => SetProperty(ref areaName, value);
    }

    public string Description
    {
        get => description;
        private set => SetProperty(ref description, value);
    }

    public string AvailabilityText
    {
        get => availabilityText;
        private set
        {
            // The extra notification is raised only when SetProperty reports a change, so bindings
            // to HasAvailabilityText are refreshed whenever the text they derive from changes.
            if (SetProperty(ref availabilityText, value))
            {
                RaisePropertyChanged(nameof(HasAvailabilityText));
            }
        }
    }

    /// <summary>
    /// This value has no backing field, so bindings learn of changes only through the notification
    /// raised in the AvailabilityText setter.
    /// </summary>
    public bool HasAvailabilityText => !string.IsNullOrWhiteSpace(AvailabilityText);

    public IReadOnlyList<QuestRewardRowViewModel> RewardRows
    {
        get => rewardRows;
        private set => SetProperty(ref rewardRows, value);
    }

    public IReadOnlyList<string> SuccessConditions
    {
        get => successConditions;
        private set => SetProperty(ref successConditions, value);
    }

    public IReadOnlyList<string> GreatSuccessConditions
    {
        get => greatSuccessConditions;
        private set => SetProperty(ref greatSuccessConditions, value);
    }

    public void Clear()
    {
        Title = "遠征を選択";
        AreaName = string.Empty;
        Description = "左の一覧から遠征を選択してください。";
        AvailabilityText = string.Empty;
        RewardRows = Array.Empty<QuestRewardRowViewModel>();
        SuccessConditions = Array.Empty<string>();
        GreatSuccessConditions = Array.Empty<string>();
    }

    public void Set(
        ExpeditionListItemViewModel expedition,
        Func<BrowserCacheResourceIcon, ImageSource?> resolveResourceIcon,
        Func<int, ImageSource?> resolveItemIcon)
    {
        // For example, DisplayId "05", Name "X" and DurationText "1:30" give the title "05 X /
        // 1:30".
        Title = $"{expedition.DisplayId} {expedition.Name} / {expedition.DurationText}";
        AreaName = expedition.AreaName;
        Description = expedition.Description;
        // When the expedition is listed, the text is empty, which keeps HasAvailabilityText false
        // and hides the notice.
        AvailabilityText = expedition.IsAvailableInGameList
            ? string.Empty
            : "ゲームAPIの遠征リストに未返却です";
        RewardRows = BuildRewardRows(expedition, resolveResourceIcon, resolveItemIcon);
        // A null Master skips the evaluator, and each condition list shows a single placeholder
        // line instead.
        SuccessConditions = expedition.Master is null
            ? new[] { "遠征マスタが未読込です" }
            : ExpeditionRequirementEvaluator.FormatSuccessConditions(expedition.Master);
        GreatSuccessConditions = expedition.Master is null
            ? new[] { "遠征マスタが未読込です" }
            : ExpeditionRequirementEvaluator.FormatGreatSuccessConditions(expedition.Master);
    }

    /// <summary>
    /// This wrapper fixes the builder to Catalog mode for the detail view.
    /// </summary>
    private static IReadOnlyList<QuestRewardRowViewModel> BuildRewardRows(
        ExpeditionListItemViewModel expedition,
        Func<BrowserCacheResourceIcon, ImageSource?> resolveResourceIcon,
        Func<int, ImageSource?> resolveItemIcon)
    {
        return ExpeditionRewardRowBuilder.Build(
            expedition,
            ExpeditionRewardRowMode.Catalog,
            resolveResourceIcon,
            resolveItemIcon);
    }
}
