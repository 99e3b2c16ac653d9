/*
 * Handles a reward-item menu click by opening a web search for the item's name. It does so only
 * when the row allows searching and the name isn't blank.
 */
using System.Windows;
using System.Windows.Controls;

namespace KantaiCommsRoom.Windows.Resources.Styles;

public partial class ToolTipStyles
{
    private void OnRewardItemSearchClick(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { DataContext: QuestRewardRowViewModel { CanSearch: true, SearchName: var searchName } } ||
            string.IsNullOrWhiteSpace(searchName))
        {
            return;
        }

        ExternalSearchLauncher.OpenGoogleSearch("艦これ " + searchName, "報酬アイテム");
    }
}
