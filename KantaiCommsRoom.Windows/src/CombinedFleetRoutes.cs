namespace KantaiCommsRoom.Windows;

/// <summary>
/// Battle routes fought by the player's combined fleet. The "ec_" routes are a single player fleet
/// against an enemy combined fleet, so they are not among them.
/// </summary>
internal static class CombinedFleetRoutes
{
    private const string Prefix = "api_req_combined_battle/";

    /// <summary>
    /// Null yields false. battleresult and goback_port share the prefix but are not battles, so
    /// they are excluded.
    /// </summary>
    public static bool IsPlayerCombinedBattleRoute(string? routeName) =>
        routeName is not null
        && routeName.StartsWith(Prefix, StringComparison.Ordinal)
        && !routeName.AsSpan(Prefix.Length).StartsWith("ec_", StringComparison.Ordinal)
        && routeName is not (Prefix + "battleresult") and not (Prefix + "goback_port");

    /// <summary>
    /// The combined-fleet kind for the label: the surface-force routes ("_water") say so themselves,
    /// other routes take the kind the fleet was formed as; a blank result means unknown.
    /// </summary>
    public static string ResolveCombinedFleetKindFromRoute(string routeName, int combinedFleetType)
    {
        if (routeName.EndsWith("_water", StringComparison.Ordinal))
        {
            // Surface-force routes always get the type 2 header, whatever combinedFleetType says.
            return FleetFormat.ToCombinedFleetHeader(2);
        }

        return combinedFleetType > 0 ? FleetFormat.ToCombinedFleetHeader(combinedFleetType) : string.Empty;
    }
}
