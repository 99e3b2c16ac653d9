/*
 * Maps an equipment category name to a big group by trying an ordered list of name tests; the
 * first test that matches gives the group's label and its sort position. Names holding 要員, and
 * names no test matches, fall into a trailing その他 group. ResolveRepresentativeIconType is separate
 * from that list: it drops icon types of 0 or less, counts each remaining type and returns the
 * most frequent one, so an empty or all-zero input yields 0.
 */
namespace KantaiCommsRoom.Core.Kancolle.Calculations;

/// <summary>
/// Sorts the game's equipment category names into the equipment list's big categories.
/// </summary>
public static class EquipmentCategoryGroups
{
    /// <summary>
    /// Label of the fallback group, returned with order Groups.Length so it sorts after every
    /// listed group.
    /// </summary>
    private const string Other = "その他";

    /// <summary>
    /// The array order is both the sort order and the precedence: a name containing both 主砲 and 対空
    /// is tested against 主砲 first and lands there at index 0. Ordinal comparisons keep the matching
    /// independent of the current culture.
    /// </summary>
    private static readonly (string Name, Func<string, bool> Matches)[] Groups =
    [
        ("主砲", name => name.Contains("主砲", StringComparison.Ordinal)),
        ("副砲", name => name.Contains("副砲", StringComparison.Ordinal)),
        ("魚雷", name => name.Contains("魚雷", StringComparison.Ordinal) || name.Contains("潜航艇", StringComparison.Ordinal)),
        ("艦上機", name => name.StartsWith("艦上", StringComparison.Ordinal) || name.StartsWith("噴式", StringComparison.Ordinal)),
        ("水上機", name => name.StartsWith("水上", StringComparison.Ordinal) || name.Contains("飛行艇", StringComparison.Ordinal)
            || name.Contains("オートジャイロ", StringComparison.Ordinal) || name.Contains("哨戒機", StringComparison.Ordinal)),
        ("陸上機", name => name.StartsWith("陸上", StringComparison.Ordinal) || name.StartsWith("局地", StringComparison.Ordinal)
            || name.StartsWith("大型陸上機", StringComparison.Ordinal)),
        ("電探", name => name.Contains("電探", StringComparison.Ordinal)),
        ("対潜", name => name.Contains("ソナー", StringComparison.Ordinal) || name.Contains("爆雷", StringComparison.Ordinal)),
        ("対空", name => name.Contains("対空", StringComparison.Ordinal) || name.Contains("高射装置", StringComparison.Ordinal)
            || name.Contains("VT信管", StringComparison.Ordinal)),
        ("輸送・上陸", name => name.Contains("上陸用舟艇", StringComparison.Ordinal) || name.Contains("内火艇", StringComparison.Ordinal)
            || name.Contains("輸送", StringComparison.Ordinal) || name.Contains("糧食", StringComparison.Ordinal)
            || name.Contains("補給物資", StringComparison.Ordinal)),
    ];

    /// <summary>
    /// The big category's position and name; personnel such as 水上艦要員 and anything unmatched
    /// go to その他, last.
    /// </summary>
    public static (int Order, string Name) Resolve(string categoryName)
    {
        // Personnel are screened out before matching because 水上艦要員 starts with 水上 and would
        // otherwise land in 水上機.
        if (!categoryName.Contains("要員", StringComparison.Ordinal))
        {
            for (int index = 0; index < Groups.Length; index++)
            {
                if (Groups[index].Matches(categoryName))
                {
                    return (index, Groups[index].Name);
                }
            }
        }

        // With ten groups listed, this returns (10, その他), one past the last group index of 9.
        return (Groups.Length, Other);
    }

    /// <summary>
    /// The icon most of the category's items show, the smaller icon type on a tie; 0 for none.
    /// </summary>
    public static int ResolveRepresentativeIconType(int categoryId, IEnumerable<int> iconTypes) =>
        iconTypes
            .Where(iconType => iconType > 0)
            .GroupBy(iconType => iconType)
            .OrderByDescending(group => group.Count())
            .ThenBy(group => group.Key)
            .Select(group => group.Key)
            .FirstOrDefault();
}
