namespace KantaiCommsRoom.Core.Browser;

/// <summary>
/// Kind of a game API response, taken from its route. Names that callers use for the same
/// response share one value.
/// </summary>
public enum KancolleResponseKind
{
    /// <summary>
    /// Zero, the enum default; any route without a mapping gets it.
    /// </summary>
    Unknown,

    /// <summary>api_port/port, the return to port.</summary>
    Port,

    /// <summary>api_req_map/start and api_req_map/next; callers tell the two apart by the route's last part.</summary>
    Map,
    /// <summary>
    /// Aliases share one value, so a switch cannot list two of them and ToString may print any of
    /// the names.
    /// </summary>
    MapNodeApi = Map,
    SortieStart = Map,
    MapStart = Map,
    MapNext = Map,

    /// <summary>A response that opens a battle at a node (day battle, night-only battle, night-to-day).</summary>
    Battle,
    BattleApi = Battle,
    BattleStart = Battle,
    CombatStart = Battle,

    /// <summary>The night battle that follows a day battle at the same node.</summary>
    NightBattle,

    /// <summary>Long-distance air raid and radar shooting nodes (the ld_ routes).</summary>
    LdaStart,

    /// <summary>Not told by a route: a base air raid arrives inside api_req_map/next.</summary>
    AirRaid,
    AirRaidEnd,

    /// <summary>The sortie battle result.</summary>
    BattleResult,
    BattleResultApi = BattleResult,
    BattleStageFinished = BattleResult,

    /// <summary>
    /// Practice responses have kinds of their own, apart from sortie battles.
    /// </summary>
    PracticeBattle,
    PracticeMidnightApi,
    PracticeBattleResult,

    /// <summary>api_req_mission/start and the expedition list (api_get_member/mission).</summary>
    ExpeditionStart,

    /// <summary>api_req_mission/return_instruction, an expedition called back.</summary>
    MissionCanceled,

    /// <summary>Ship list responses (ship_deck, ship2, ship3).</summary>
    ShipApi,
}
