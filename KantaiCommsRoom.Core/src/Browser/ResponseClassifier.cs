/*
 * Turns a raw response URL into its game API route, its response kind and two flags. The route is
 * the path after "/kcsapi/" in an absolute http or https URL. It is looked up in a fixed route
 * table, and a route missing from the table gets Unknown. Any URL that yields no route returns the
 * shared NotGameApi value, while every non-empty route is marked for a body fetch.
 */
namespace KantaiCommsRoom.Core.Browser;

/// <summary>
/// The class holds no instance state, and its only static data is set up when the class is
/// initialized.
/// </summary>
public sealed class ResponseClassifier
{
    /// <summary>
    /// The marker is searched for case-insensitively, and its first occurrence anywhere in the path
    /// counts.
    /// </summary>
    private const string ApiPathMarker = "/kcsapi/";
    private const string PortRoute = "api_port/port";

    /// <summary>
    /// The ordinal comparer makes route lookup case-sensitive, although the marker search is not.
    /// So "/KCSAPI/api_port/port" maps to Port, while "/kcsapi/API_PORT/port" gets Unknown.
    /// </summary>
    private static readonly Dictionary<string, KancolleResponseKind> KindsByRoute = new(StringComparer.Ordinal)
    {
        [PortRoute] = KancolleResponseKind.Port,

        ["api_req_map/start"] = KancolleResponseKind.Map,
        ["api_req_map/next"] = KancolleResponseKind.Map,

        ["api_req_sortie/battle"] = KancolleResponseKind.Battle,
        ["api_req_sortie/airbattle"] = KancolleResponseKind.Battle,
        ["api_req_battle_midnight/sp_midnight"] = KancolleResponseKind.Battle,
        ["api_req_combined_battle/battle"] = KancolleResponseKind.Battle,
        ["api_req_combined_battle/battle_water"] = KancolleResponseKind.Battle,
        ["api_req_combined_battle/airbattle"] = KancolleResponseKind.Battle,
        ["api_req_combined_battle/ec_battle"] = KancolleResponseKind.Battle,
        ["api_req_combined_battle/each_battle"] = KancolleResponseKind.Battle,
        ["api_req_combined_battle/each_battle_water"] = KancolleResponseKind.Battle,
        ["api_req_combined_battle/ec_night_to_day"] = KancolleResponseKind.Battle,
        ["api_req_combined_battle/sp_midnight"] = KancolleResponseKind.Battle,

        ["api_req_battle_midnight/battle"] = KancolleResponseKind.NightBattle,
        ["api_req_combined_battle/midnight_battle"] = KancolleResponseKind.NightBattle,
        ["api_req_combined_battle/ec_midnight_battle"] = KancolleResponseKind.NightBattle,

        ["api_req_sortie/ld_airbattle"] = KancolleResponseKind.LdaStart,
        ["api_req_sortie/ld_shooting"] = KancolleResponseKind.LdaStart,
        ["api_req_combined_battle/ld_airbattle"] = KancolleResponseKind.LdaStart,
        ["api_req_combined_battle/ld_shooting"] = KancolleResponseKind.LdaStart,

        ["api_req_sortie/battleresult"] = KancolleResponseKind.BattleResult,
        ["api_req_combined_battle/battleresult"] = KancolleResponseKind.BattleResult,

        ["api_req_practice/battle"] = KancolleResponseKind.PracticeBattle,
        ["api_req_practice/midnight_battle"] = KancolleResponseKind.PracticeMidnightApi,
        ["api_req_practice/battle_result"] = KancolleResponseKind.PracticeBattleResult,

        ["api_req_mission/start"] = KancolleResponseKind.ExpeditionStart,
        ["api_get_member/mission"] = KancolleResponseKind.ExpeditionStart,
        ["api_req_mission/return_instruction"] = KancolleResponseKind.MissionCanceled,

        ["api_get_member/ship_deck"] = KancolleResponseKind.ShipApi,
        ["api_get_member/ship2"] = KancolleResponseKind.ShipApi,
        ["api_get_member/ship3"] = KancolleResponseKind.ShipApi,
    };

    /// <summary>
    /// One shared instance serves every URL outside the game API: kind Unknown, an empty route and
    /// both flags false.
    /// </summary>
    private static readonly ResponseClassification NotGameApi = new(KancolleResponseKind.Unknown, string.Empty, false, false);

    /// <summary>
    /// Every game API route has its body fetched, including routes without a kind of their own,
    /// which the pipeline still reads by route name.
    /// </summary>
    public ResponseClassification Classify(string? rawUrl)
    {
        var route = ExtractRoute(rawUrl);
        // An empty route covers invalid and non-API URLs, and also a path that ends right after
        // the marker.
        if (route.Length == 0)
        {
            return NotGameApi;
        }

        // A route missing from the table still produces a classification with its route name, so
        // later code can read it by name.
        var kind = KindsByRoute.GetValueOrDefault(route, KancolleResponseKind.Unknown);
        // IsActualPort requires an exact match with "api_port/port"; ShouldFetchBody is true for
        // every route that reaches this line.
        return new ResponseClassification(kind, route, string.Equals(route, PortRoute, StringComparison.Ordinal), true);
    }

    private static string ExtractRoute(string? rawUrl)
    {
        if (string.IsNullOrWhiteSpace(rawUrl)
            || !Uri.TryCreate(rawUrl, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https"))
        {
            return string.Empty;
        }

        // AbsolutePath leaves out the query and the fragment, so query parameters never become
        // part of the route.
        var path = uri.AbsolutePath;
        var index = path.IndexOf(ApiPathMarker, StringComparison.OrdinalIgnoreCase);
        return index < 0 ? string.Empty : path[(index + ApiPathMarker.Length)..].Trim('/');
    }
}
