namespace KantaiCommsRoom.Windows;

/// <summary>
/// How long a harbor repaint waits for the responses that follow it. A route that changes the fleet
/// or the roster is followed at once by the game's refresh of the same state (deck, ship list), so
/// its repaint waits long enough to be folded into the next one.
/// </summary>
internal static class HarborDashboardBatchPolicy
{
    /// <summary>
    /// A null route is an internal repaint, which goes out at once.
    /// </summary>
    private static readonly TimeSpan InternalDelay = TimeSpan.Zero;
    /// <summary>
    /// Responses that arrive within 16 ms of each other share one repaint.
    /// </summary>
    private static readonly TimeSpan ResponseDelay = TimeSpan.FromMilliseconds(16);
    private static readonly TimeSpan MutationCascadeDelay = TimeSpan.FromMilliseconds(120);

    /// <summary>
    /// Matched ordinally, as exact strings without a leading slash.
    /// </summary>
    private static readonly HashSet<string> MutationCascadeRoutes = new(StringComparer.Ordinal)
    {
        "api_req_hensei/change",
        "api_req_hensei/preset_select",
        "api_req_kaisou/powerup",
        "api_req_kaisou/remodeling",
        "api_req_kaisou/slotset",
        "api_req_kaisou/slotset_ex",
        "api_req_kaisou/unsetslot_all",
        "api_req_kaisou/slot_exchange_index",
        "api_req_kaisou/slot_deprive",
        "api_req_kousyou/destroyship",
        "api_req_kousyou/destroyitem2",
        "api_req_kousyou/getship",
        "api_req_nyukyo/start",
        "api_req_hokyu/charge",
    };

    public static TimeSpan ResolveDelay(string? routeName)
    {
        if (routeName is null)
        {
            return InternalDelay;
        }

        return IsMutationCascadeRoute(routeName) ? MutationCascadeDelay : ResponseDelay;
    }

    /// <summary>
    /// Null is never a cascade route.
    /// </summary>
    public static bool IsMutationCascadeRoute(string? routeName) =>
        routeName is not null && MutationCascadeRoutes.Contains(routeName);
}
