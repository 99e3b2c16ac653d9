/*
 * Turns battle and battle-result responses from the game's JSON into structured segments and
 * results. ParseSegment first picks a battle id under a lock, then hands the response to a fresh
 * SegmentContext. That context builds ship lists from the hit-point arrays and walks the phase
 * sections in a fixed order. It emits one event per hit and lowers each target's running HP as it
 * goes, so each event's HP before it equals the HP left by the previous hit on that ship. The
 * events then feed the timeline builder. ParseResult is static and never touches the battle-id
 * state.
 */
using System.Globalization;
using System.Text.Json;
using KantaiCommsRoom.Core.Battle.Events;
using KantaiCommsRoom.Core.Battle.Timeline;

namespace KantaiCommsRoom.Core.Battle.Data;

/// <summary>
/// Parses battle responses into segments of events, one event per hit (or miss) with the target's
/// hit points before and after it, and battle results into BattleResult. A night battle that
/// follows a day battle keeps the day battle's id. Ship indexes in the responses are 0-based over
/// main and escort (6 and up is the escort of a combined fleet).
/// </summary>
public sealed class BattleResponseParser(
    IBattleNameResolver names,
    IBattleEquipmentResolver equipment,
    IBattleShipMasterResolver shipMasters,
    IBattleFleetContextResolver fleets,
    IBattleFriendlyShipIdResolver friendlyShipIds,
    BattleTimelineBuilder? builder = null)
{
    /// <summary>
    /// Night routes that continue an earlier battle: for these the stored battle id is reused, so
    /// the day and night segments share it. The two sp_midnight routes are not listed, so they
    /// always start a new id.
    /// </summary>
    private static readonly HashSet<string> ContinuationRoutes = new(StringComparer.Ordinal)
    {
        "api_req_battle_midnight/battle",
        "api_req_combined_battle/midnight_battle",
        "api_req_combined_battle/ec_midnight_battle",
        "api_req_practice/midnight_battle",
    };

    /// <summary>
    /// Routes IsBattleRoute accepts; ParseSegment itself does not check membership and parses any
    /// route it is given.
    /// </summary>
    private static readonly HashSet<string> BattleRoutes = new(StringComparer.Ordinal)
    {
        "api_req_sortie/battle",
        "api_req_sortie/airbattle",
        "api_req_sortie/ld_airbattle",
        "api_req_sortie/ld_shooting",
        "api_req_sortie/night_to_day",
        "api_req_battle_midnight/battle",
        "api_req_battle_midnight/sp_midnight",
        "api_req_combined_battle/battle",
        "api_req_combined_battle/battle_water",
        "api_req_combined_battle/airbattle",
        "api_req_combined_battle/ld_airbattle",
        "api_req_combined_battle/ld_shooting",
        "api_req_combined_battle/ec_battle",
        "api_req_combined_battle/each_battle",
        "api_req_combined_battle/each_battle_water",
        "api_req_combined_battle/ec_night_to_day",
        "api_req_combined_battle/midnight_battle",
        "api_req_combined_battle/ec_midnight_battle",
        "api_req_combined_battle/sp_midnight",
        "api_req_practice/battle",
        "api_req_practice/midnight_battle",
    };

    /// <summary>
    /// Routes whose responses are meant for ParseResult rather than ParseSegment.
    /// </summary>
    private static readonly HashSet<string> ResultRoutes = new(StringComparer.Ordinal)
    {
        "api_req_sortie/battleresult",
        "api_req_combined_battle/battleresult",
        "api_req_practice/battle_result",
    };

    /// <summary>Sections the game sends that this parser does not turn into events.</summary>
    private static readonly string[] UnparsedSections =
    [
        "api_friendly_kouku",
        "api_n_support_info",
    ];

    private readonly IBattleNameResolver names = names;
    private readonly IBattleEquipmentResolver equipment = equipment;
    private readonly IBattleShipMasterResolver shipMasters = shipMasters;
    private readonly IBattleFleetContextResolver fleets = fleets;
    private readonly IBattleFriendlyShipIdResolver friendlyShipIds = friendlyShipIds;
    /// <summary>
    /// With no builder passed in, a new default BattleTimelineBuilder is used.
    /// </summary>
    private readonly BattleTimelineBuilder timelineBuilder = builder ?? new BattleTimelineBuilder();
    /// <summary>
    /// Guards only currentBattleId; parsing happens outside the lock on a SegmentContext created
    /// per call, so concurrent calls share no parse state.
    /// </summary>
    private readonly Lock gate = new();
    /// <summary>
    /// Null until the first segment is parsed; after that it holds the id most recently issued.
    /// </summary>
    private string? currentBattleId;

    public static bool IsBattleRoute(string route) => BattleRoutes.Contains(route);

    public static bool IsResultRoute(string route) => ResultRoutes.Contains(route);

    public BattleSegment ParseSegment(string route, JsonElement data, DateTimeOffset receivedAt)
    {
        string battleId;
        lock (gate)
        {
            // A new id is issued unless the route is a continuation and an id already exists; a
            // continuation arriving first still gets a fresh id. The id is the receive time in
            // UTC, formatted to the millisecond.
            if (!ContinuationRoutes.Contains(route) || currentBattleId is null)
            {
                currentBattleId = "battle-" + receivedAt.ToUniversalTime().ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
            }

            battleId = currentBattleId;
        }

        // Night is decided purely by "midnight" in the route, which also covers the sp_midnight
        // routes. The segment id appends "-night" or "-day", so one battle yields at most one id
        // of each kind.
        var night = route.Contains("midnight", StringComparison.Ordinal);
        var kind = night ? BattleSegmentKind.Night : BattleSegmentKind.Day;
        var segmentId = battleId + "-" + (night ? "night" : "day");
        var context = new SegmentContext(this, battleId, segmentId, data);
        context.Parse(route, night);

        var events = context.Events;
        // The combined-fleet type is 0 when the player's escort HP array is absent; otherwise it
        // is the resolver's value, raised to at least 1.
        return new BattleSegment(
            segmentId,
            kind,
            route,
            receivedAt,
            context.FleetId,
            context.PlayerFormation,
            context.PlayerCombined ? Math.Max(1, fleets.ResolveCombinedFleetType()) : 0,
            context.EnemyCombined,
            context.Completeness(),
            context.AirBaseAssaults,
            context.FriendlyStates(),
            context.EnemyStates(),
            events,
            timelineBuilder.Build(battleId, segmentId, events, night));
    }

    /// <summary>
    /// Missing or wrongly typed fields become null or 0 rather than throwing, and a blank drop or
    /// enemy fleet name is stored as null.
    /// </summary>
    public static BattleResult ParseResult(JsonElement data)
    {
        var drop = data.TryGetProperty("api_get_ship", out var ship) && ship.ValueKind == JsonValueKind.Object
            ? Text(ship, "api_ship_name")
            : null;
        var enemy = data.TryGetProperty("api_enemy_info", out var enemyInfo) && enemyInfo.ValueKind == JsonValueKind.Object
            ? Text(enemyInfo, "api_deck_name")
            : null;
        // The escape list concatenates api_escape_idx and api_tow_idx in that order; it is empty
        // when api_escape is not an object.
        return new BattleResult(
            Text(data, "api_win_rank"),
            string.IsNullOrWhiteSpace(drop) ? null : drop,
            string.IsNullOrWhiteSpace(enemy) ? null : enemy,
            Int(data, "api_mvp") ?? 0,
            Int(data, "api_mvp_combined") ?? 0,
            Int(data, "api_m1") == 1,
            data.TryGetProperty("api_escape", out var escape) && escape.ValueKind == JsonValueKind.Object
                ? [.. Ints(Child(escape, "api_escape_idx")), .. Ints(Child(escape, "api_tow_idx"))]
                : []);
    }

    /// <summary>
    /// Integer multiplication keeps the thresholds exact. With maxHp 40: hp 10 gives 40 &lt;= 40,
    /// so 大破; hp 20 gives 中破; hp 30 gives 120 &lt;= 120, so 小破; hp 31 gives an empty label. The hp
    /// &lt;= 0 test comes first, so a sunk ship is reported even when maxHp is 0.
    /// </summary>
    private static string DamageStateLabel(int hp, int maxHp)
    {
        if (hp <= 0)
        {
            return "撃沈";
        }

        if (maxHp <= 0)
        {
            return string.Empty;
        }

        return hp * 4 <= maxHp ? "大破"
            : hp * 2 <= maxHp ? "中破"
            : hp * 4 <= maxHp * 3 ? "小破"
            : string.Empty;
    }

    /// <summary>
    /// Any label outside the four states, including the empty label for an undamaged ship, maps to
    /// "none".
    /// </summary>
    private static string DamageStateCode(string label) => label switch
    {
        "撃沈" => "sunk",
        "大破" => "heavy",
        "中破" => "moderate",
        "小破" => "light",
        _ => "none",
    };

    /// <summary>
    /// An unknown state returns an empty label, so the info text ends with just the prefix.
    /// </summary>
    private static string AirStateLabel(int state) => state switch
    {
        0 => "航空均衡",
        1 => "制空権確保",
        2 => "航空優勢",
        3 => "航空劣勢",
        4 => "制空権喪失",
        _ => string.Empty,
    };

    /// <summary>
    /// Unknown formation codes give an empty label, which AddEngagement leaves out of the info
    /// line.
    /// </summary>
    private static string FormationLabel(int formation) => formation switch
    {
        1 => "単縦陣",
        2 => "複縦陣",
        3 => "輪形陣",
        4 => "梯形陣",
        5 => "単横陣",
        6 => "警戒陣",
        11 => "第一警戒航行序列",
        12 => "第二警戒航行序列",
        13 => "第三警戒航行序列",
        14 => "第四警戒航行序列",
        _ => string.Empty,
    };

    /// <summary>
    /// Unknown engagement codes give an empty label, which AddEngagement drops.
    /// </summary>
    private static string EngagementLabel(int engagement) => engagement switch
    {
        1 => "同航戦",
        2 => "反航戦",
        3 => "T字有利",
        4 => "T字不利",
        _ => string.Empty,
    };

    /// <summary>
    /// Day and night codes are separate tables keyed by the night flag, so the same number names
    /// different attacks. An unlisted pair falls back to a label carrying the raw number.
    /// </summary>
    private static string SpecialAttackLabel(bool night, int type) => (night, type) switch
    {
        (false, 2) => "連撃",
        (false, 3) => "主砲+副砲カットイン",
        (false, 4) => "主砲+電探カットイン",
        (false, 5) => "主砲+徹甲弾カットイン",
        (false, 6) => "主砲+主砲カットイン",
        (false, 7) => "空母カットイン",
        (true, 1) => "連撃",
        (true, 2) => "主砲+魚雷カットイン",
        (true, 3) => "魚雷カットイン",
        (true, 4) => "主砲+副砲カットイン",
        (true, 5) => "主砲カットイン",
        (true, 6) => "夜間空母カットイン",
        _ => string.Create(CultureInfo.InvariantCulture, $"特殊攻撃{type}"),
    };

    /// <summary>
    /// Null unless the element is an object holding a number that fits Int32; a fractional number
    /// fails TryGetInt32 and also gives null.
    /// </summary>
    private static int? Int(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.Number
        && value.TryGetInt32(out var number)
            ? number
            : null;

    /// <summary>
    /// Null unless the property exists and is a JSON string.
    /// </summary>
    private static string? Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Returns the default JsonElement (kind Undefined) when the property is missing or the element
    /// is not an object, so Child calls can be chained and later kind checks simply fail.
    /// </summary>
    private static JsonElement Child(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) ? value : default;

    private static bool IsArray(JsonElement element) => element.ValueKind == JsonValueKind.Array;

    /// <summary>
    /// Numbers are floored (12.1 becomes 12) and non-numbers become -1; a non-array gives an empty
    /// array, which makes the callers' loops run zero times.
    /// </summary>
    private static int[] Ints(JsonElement element) =>
        IsArray(element)
            ? element.EnumerateArray().Select(static item => item.ValueKind == JsonValueKind.Number ? (int)Math.Floor(item.GetDouble()) : -1).ToArray()
            : [];

    /// <summary>
    /// Fractions are kept, unlike Ints, because AddHit reads the fractional part; non-numbers
    /// become 0.
    /// </summary>
    private static double[] Doubles(JsonElement element) =>
        IsArray(element)
            ? element.EnumerateArray().Select(static item => item.ValueKind == JsonValueKind.Number ? item.GetDouble() : 0d).ToArray()
            : [];

    /// <summary>
    /// Any negative or past-the-end index yields the fallback instead of throwing.
    /// </summary>
    private static T At<T>(IReadOnlyList<T> values, int index, T fallback) =>
        index >= 0 && index < values.Count ? values[index] : fallback;

    /// <summary>
    /// Per-segment combatant whose Hp is lowered by every hit on it, carrying HP across phases
    /// within one response.
    /// </summary>
    private sealed class Ship(CombatantRef reference, int hp, int maxHp, bool evacuated)
    {
        public CombatantRef Reference { get; } = reference;
        public int Hp { get; set; } = hp;
        public int MaxHp { get; } = maxHp;
        public bool Evacuated { get; } = evacuated;
    }

    /// <summary>
    /// One response being parsed: the ships of every side with their running hit points, and the
    /// events in game order.
    /// </summary>
    private sealed class SegmentContext(BattleResponseParser parser, string battleId, string segmentId, JsonElement data)
    {
        /// <summary>
        /// Main ships first, then escort ships; FriendlyAt depends on this order when it maps
        /// escort indexes.
        /// </summary>
        private readonly List<Ship> friendly = [];
        private readonly List<Ship> enemy = [];
        /// <summary>
        /// Ships from api_friendly_info. They are addressed only by the night friendly-battle
        /// shelling, using raw indexes without escort mapping.
        /// </summary>
        private readonly List<Ship> friendFleet = [];
        /// <summary>
        /// Section names reported through Completeness; a section is added once it has been read,
        /// even if it produced no events.
        /// </summary>
        private readonly List<string> parsedSections = [];
        private readonly List<string> unparsedSections = [];
        private readonly List<string> warnings = [];
        /// <summary>
        /// Lengths of the main HP arrays, used as the offset where escort ships start in the
        /// friendly and enemy lists.
        /// </summary>
        private int friendlyMainCount;
        private int enemyMainCount;

        /// <summary>
        /// Events in the order they are added; each event's sequence number is its 1-based position
        /// here.
        /// </summary>
        public List<BattleEvent> Events { get; } = [];
        public List<BattleAirBaseAssault> AirBaseAssaults { get; } = [];
        public int FleetId { get; private set; }
        public int PlayerFormation { get; private set; }
        public bool PlayerCombined { get; private set; }
        public bool EnemyCombined { get; private set; }

        /// <summary>
        /// The order of calls matters: later phases read HP already lowered by earlier ones, so
        /// reordering would change every HP before and after value and every sunk flag.
        /// </summary>
        public void Parse(string route, bool night)
        {
            // The fleet id comes from api_deck_id, then api_dock_id, then 1. It must be set before
            // BuildShips, which uses it for roster and ship-id lookups.
            FleetId = Int(data, "api_deck_id") ?? Int(data, "api_dock_id") ?? 1;
            // AddEngagement reads element 0 as the own formation, 1 as the enemy's and 2 as the
            // engagement; PlayerFormation is 0 when the array is missing.
            var formation = Ints(Child(data, "api_formation"));
            PlayerFormation = At(formation, 0, 0);
            BuildShips();

            AddEngagement(formation, night);
            // At night the friend fleet's shelling is read before the main night shelling, so its
            // damage is already applied when the main fleet fires.
            if (night)
            {
                ParseShelling("api_friendly_battle", Child(Child(data, "api_friendly_battle"), "api_hougeki"), BattlePhase.NightAttack, "night", true, friendFleetAttacks: true);
                ParseShelling("api_hougeki", Child(data, "api_hougeki"), BattlePhase.NightAttack, "night", true);
            }
            else
            {
                // Night shelling sections, when a day response carries them, are processed before
                // any air phase.
                ParseShelling("api_n_hougeki1", Child(data, "api_n_hougeki1"), BattlePhase.NightAttack, "night", true);
                ParseShelling("api_n_hougeki2", Child(data, "api_n_hougeki2"), BattlePhase.NightAttack, "night", true);
                // Day order: air-base jet injection, carrier jet injection, air-base waves,
                // carrier air, second air, support, opening ASW, opening torpedo, then three
                // shelling rounds.
                ParseAirBaseInjection();
                ParseAir("api_injection_kouku", Child(data, "api_injection_kouku"), BattlePhase.AirBattle, "air");
                ParseAirBaseAttacks();
                ParseAir("api_kouku", Child(data, "api_kouku"), BattlePhase.AirBattle, "air");
                ParseAir("api_kouku2", Child(data, "api_kouku2"), BattlePhase.AirBattle, "air");
                ParseSupport();
                ParseShelling("api_opening_taisen", Child(data, "api_opening_taisen"), BattlePhase.OpeningAsw, "opening-asw", false);
                ParseTorpedo("api_opening_atack", Child(data, "api_opening_atack"), BattlePhase.OpeningTorpedo, "opening-torpedo");
                for (var round = 1; round <= 3; round++)
                {
                    var source = "api_hougeki" + round.ToString(CultureInfo.InvariantCulture);
                    ParseShelling(source, Child(data, source), BattlePhase.Shelling, "shelling", false);
                    // The closing torpedo goes after the round BattlePhaseInfo returns. For
                    // example, 2 gives hougeki1, hougeki2, raigeki, hougeki3. A value outside 1–3
                    // means api_raigeki is not read at all.
                    if (round == BattlePhaseInfo.ShellingRoundsBeforeClosingTorpedo(route))
                    {
                        ParseTorpedo("api_raigeki", Child(data, "api_raigeki"), BattlePhase.Torpedo, "torpedo");
                    }
                }
            }

            // A listed section present as an object or array is recorded as unparsed, which makes
            // Completeness report the segment as incomplete.
            foreach (var section in UnparsedSections)
            {
                if (Child(data, section).ValueKind is JsonValueKind.Object or JsonValueKind.Array)
                {
                    unparsedSections.Add(section);
                }
            }
        }

        /// <summary>
        /// The segment counts as complete only when no unparsed section was found; the fourth list
        /// is always empty here, and warnings collect out-of-range targets.
        /// </summary>
        public BattleSegmentCompleteness Completeness() =>
            new(unparsedSections.Count == 0, parsedSections.ToArray(), unparsedSections.ToArray(), [], warnings.ToArray());

        /// <summary>
        /// HP is clamped at 0 for display, and the damage label is computed from the final running
        /// HP.
        /// </summary>
        public IReadOnlyList<FriendlyShipState> FriendlyStates() =>
            friendly
                .Select(ship => new FriendlyShipState(
                    ship.Reference.DisplayName,
                    ship.Reference.FleetRole,
                    ship.Reference.Slot,
                    Math.Max(0, ship.Hp),
                    ship.MaxHp,
                    DamageStateLabel(ship.Hp, ship.MaxHp),
                    ship.Evacuated))
                .ToArray();

        public IReadOnlyList<EnemyShipState> EnemyStates() =>
            enemy
                .Select(ship => new EnemyShipState(
                    ship.Reference.DisplayName,
                    ship.Reference.FleetRole,
                    ship.Reference.Slot,
                    ship.Reference.MasterShipId,
                    Math.Max(0, ship.Hp),
                    ship.MaxHp))
                .ToArray();

        /// <summary>
        /// Combined fleets are detected only by a non-empty escort HP array. Enemy main and escort
        /// ships go into one list, and the friend fleet goes into its own list.
        /// </summary>
        private void BuildShips()
        {
            var mainHp = Ints(Child(data, "api_f_nowhps"));
            var escortHp = Ints(Child(data, "api_f_nowhps_combined"));
            PlayerCombined = escortHp.Length > 0;
            friendlyMainCount = mainHp.Length;
            AddFriendly(CombatantFleetRole.Main, FleetId, mainHp, Ints(Child(data, "api_f_maxhps")), Ints(Child(data, "api_escape_idx")));
            // Escort ships are looked up under fleet id 2, whatever the main fleet's id is.
            AddFriendly(CombatantFleetRole.Escort, 2, escortHp, Ints(Child(data, "api_f_maxhps_combined")), Ints(Child(data, "api_escape_idx_combined")));

            var enemyHp = Ints(Child(data, "api_e_nowhps"));
            var enemyEscortHp = Ints(Child(data, "api_e_nowhps_combined"));
            EnemyCombined = enemyEscortHp.Length > 0;
            enemyMainCount = enemyHp.Length;
            AddEnemy(enemy, CombatantSide.Enemy, CombatantFleetRole.Main, Ints(Child(data, "api_ship_ke")), enemyHp, Ints(Child(data, "api_e_maxhps")));
            AddEnemy(enemy, CombatantSide.Enemy, CombatantFleetRole.Escort, Ints(Child(data, "api_ship_ke_combined")), enemyEscortHp, Ints(Child(data, "api_e_maxhps_combined")));

            var friendInfo = Child(data, "api_friendly_info");
            // Friend-fleet ships reuse AddEnemy but with side Friend, so they get master ids and
            // names but no roster ids.
            AddEnemy(friendFleet, CombatantSide.Friend, CombatantFleetRole.Main, Ints(Child(friendInfo, "api_ship_id")), Ints(Child(friendInfo, "api_nowhps")), Ints(Child(friendInfo, "api_maxhps")));
        }

        /// <summary>
        /// Slot is the 1-based position. The name falls back to a numbered label when the resolved
        /// name is blank, and the roster id is null past the end of the resolver's list.
        /// </summary>
        private void AddFriendly(CombatantFleetRole role, int fleetId, int[] hp, int[] maxHp, int[] escaped)
        {
            var rosterIds = parser.fleets.GetFleetShipRosterIds(fleetId);
            for (var index = 0; index < hp.Length; index++)
            {
                var masterId = parser.friendlyShipIds.ResolveFriendlyShipId(fleetId, index);
                var name = masterId is int id ? parser.names.ResolveShipName(id) : null;
                var reference = new CombatantRef(
                    CombatantSide.Friendly,
                    role,
                    index + 1,
                    string.IsNullOrWhiteSpace(name) ? string.Create(CultureInfo.InvariantCulture, $"味方{index + 1}番艦") : name,
                    masterId,
                    index < rosterIds.Count ? rosterIds[index] : null,
                    masterId is int typed ? parser.shipMasters.ResolveShipTypeId(typed) : null);
                // Escape indexes are 1-based slot numbers, hence index + 1. A missing max HP falls
                // back to the current HP, which makes the ship count as undamaged.
                friendly.Add(new Ship(reference, hp[index], At(maxHp, index, hp[index]), escaped.Contains(index + 1)));
            }
        }

        /// <summary>
        /// A master id that is missing (fallback -1) or not positive leaves the name, master id and
        /// ship type unresolved, and the label falls back to a numbered name.
        /// </summary>
        private void AddEnemy(List<Ship> ships, CombatantSide side, CombatantFleetRole role, int[] masterIds, int[] hp, int[] maxHp)
        {
            for (var index = 0; index < hp.Length; index++)
            {
                var masterId = At(masterIds, index, -1);
                var name = masterId > 0 ? parser.names.ResolveShipName(masterId) : null;
                var fallback = side == CombatantSide.Friend ? "友軍" : "敵";
                var reference = new CombatantRef(
                    side,
                    role,
                    index + 1,
                    string.IsNullOrWhiteSpace(name) ? string.Create(CultureInfo.InvariantCulture, $"{fallback}{index + 1}番艦") : name,
                    masterId > 0 ? masterId : null,
                    null,
                    masterId > 0 ? parser.shipMasters.ResolveShipTypeId(masterId) : null);
                ships.Add(new Ship(reference, hp[index], At(maxHp, index, hp[index]), false));
            }
        }

        /// <summary>
        /// Game indexes 6 and up mean escort only in a combined fleet. With 6 main ships, index 7
        /// maps to 6 + 7 - 6 = 7, the second escort. Without an escort, index 6 stays 6, the
        /// seventh main ship.
        /// </summary>
        private Ship? FriendlyAt(int index) => At<Ship?>(friendly, PlayerCombined && index >= 6 ? friendlyMainCount + index - 6 : index, null);

        /// <summary>
        /// Same mapping for enemies: in a combined enemy fleet, index 6 becomes enemyMainCount, the
        /// first escort.
        /// </summary>
        private Ship? EnemyAt(int index) => At<Ship?>(enemy, EnemyCombined && index >= 6 ? enemyMainCount + index - 6 : index, null);

        /// <summary>
        /// Needs all three formation values, or no engagement line is written. For example, [1, 3,
        /// 2] gives "交戦 反航戦 / 自軍 単縦陣 / 敵 輪形陣", and empty labels are left out of the join.
        /// </summary>
        private void AddEngagement(int[] formation, bool night)
        {
            if (formation.Length < 3)
            {
                return;
            }

            var parts = new[]
                {
                    EngagementLabel(formation[2]),
                    FormationLabel(formation[0]) is { Length: > 0 } own ? "自軍 " + own : string.Empty,
                    FormationLabel(formation[1]) is { Length: > 0 } other ? "敵 " + other : string.Empty,
                }
                .Where(static part => part.Length > 0);
            // Search results are stored as raw numbers, each only when the array has that element.
            var search = Ints(Child(data, "api_search"));
            var tags = NewTags("api_formation", "engagement");
            tags["lineKind"] = "info";
            tags["info"] = (night ? "夜戦 " : "交戦 ") + string.Join(" / ", parts);
            if (search.Length > 0)
            {
                tags["friendlySearchResult"] = search[0].ToString(CultureInfo.InvariantCulture);
            }

            if (search.Length > 1)
            {
                tags["enemySearchResult"] = search[1].ToString(CultureInfo.InvariantCulture);
            }

            AddEvent(BattlePhase.Engagement, null, null, null, false, false, tags);
            parsedSections.Add("api_formation");
        }

        /// <summary>
        /// The attack arrays are parallel by attack index. For each attack, api_df_list,
        /// api_cl_list, api_damage and api_si_list hold per-hit or per-attack sub-arrays; the
        /// attack type comes from api_sp_list at night and from api_at_type by day.
        /// </summary>
        private void ParseShelling(string source, JsonElement section, BattlePhase phase, string attackKind, bool night, bool friendFleetAttacks = false)
        {
            if (section.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            var enemyFlags = Ints(Child(section, "api_at_eflag"));
            var attackers = Ints(Child(section, "api_at_list"));
            var types = Ints(Child(section, night ? "api_sp_list" : "api_at_type"));
            var targets = Child(section, "api_df_list");
            var criticals = Child(section, "api_cl_list");
            var damages = Child(section, "api_damage");
            var equipments = Child(section, "api_si_list");
            for (var attack = 0; attack < attackers.Length; attack++)
            {
                // An eflag of 1 means the enemy is attacking; a missing flag counts as a friendly
                // attack.
                var enemyAttacks = At(enemyFlags, attack, 0) == 1;
                // Friend-fleet attackers are indexed directly into friendFleet, while the player's
                // ships and enemies go through the escort mapping.
                var attackerShip = enemyAttacks
                    ? EnemyAt(attackers[attack])
                    : friendFleetAttacks ? At<Ship?>(friendFleet, attackers[attack], null) : FriendlyAt(attackers[attack]);
                var type = At(types, attack, 0);
                var targetList = Ints(IsArray(targets) ? targets[attack] : default);
                var criticalList = Ints(IsArray(criticals) ? criticals[attack] : default);
                var damageList = Doubles(IsArray(damages) ? damages[attack] : default);
                // Equipment ids of 0 or less and unresolved blank names are dropped; the names are
                // used only for night special attacks.
                var equipmentNames = Ints(IsArray(equipments) ? equipments[attack] : default)
                    .Where(static id => id > 0)
                    .Select(id => parser.equipment.ResolveEquipmentName(id))
                    .Where(static name => !string.IsNullOrWhiteSpace(name))
                    .ToArray();
                for (var hit = 0; hit < targetList.Length; hit++)
                {
                    var targetShip = enemyAttacks
                        ? friendFleetAttacks ? At<Ship?>(friendFleet, targetList[hit], null) : FriendlyAt(targetList[hit])
                        : EnemyAt(targetList[hit]);
                    var tags = NewTags(source, attackKind);
                    tags["attackIndex"] = attack.ToString(CultureInfo.InvariantCulture);
                    tags["subHitIndex"] = hit.ToString(CultureInfo.InvariantCulture);
                    tags["actionApi"] = night ? "api_sp_list" : "api_at_type";
                    // Type 0 is a plain attack, so no special tags are added.
                    if (type > 0)
                    {
                        tags["specialType"] = type.ToString(CultureInfo.InvariantCulture);
                        tags["special"] = SpecialAttackLabel(night, type);
                        if (night && equipmentNames.Length > 0)
                        {
                            tags["nightEquipment"] = string.Join("・", equipmentNames);
                        }
                    }

                    // Critical flags: 0 means a miss and 2 means a critical. A missing flag
                    // defaults to 1, a normal hit.
                    var critical = At(criticalList, hit, 1);
                    AddHit(phase, attackerShip, targetShip, At(damageList, hit, 0d), critical == 0, critical == 2, tags);
                }
            }

            // The section is recorded even when it holds no attacks.
            parsedSections.Add(source);
        }

        /// <summary>
        /// Friendly torpedoes are read first; the returned hit count seeds the enemy side, so
        /// subHitIndex keeps counting across both sides.
        /// </summary>
        private void ParseTorpedo(string source, JsonElement section, BattlePhase phase, string attackKind)
        {
            if (section.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            var hit = ParseTorpedoSide(source, section, phase, attackKind, "f", false, 0);
            ParseTorpedoSide(source, section, phase, attackKind, "e", true, hit);
            parsedSections.Add(source);
        }

        /// <summary>
        /// Two layouts are handled: *_list_items with one target array per attacker, or flat arrays
        /// with one target per attacker. The attacker count comes from whichever layout is present.
        /// </summary>
        private int ParseTorpedoSide(string source, JsonElement section, BattlePhase phase, string attackKind, string side, bool enemyAttacks, int hit)
        {
            var listItems = Child(section, $"api_{side}rai_list_items");
            var attackerCount = IsArray(listItems)
                ? listItems.GetArrayLength()
                : Ints(Child(section, $"api_{side}rai")).Length;
            for (var attacker = 0; attacker < attackerCount; attacker++)
            {
                int[] targets;
                int[] criticals;
                double[] damages;
                if (IsArray(listItems))
                {
                    targets = Ints(listItems[attacker]);
                    criticals = Ints(ItemAt(Child(section, $"api_{side}cl_list_items"), attacker));
                    damages = Doubles(ItemAt(Child(section, $"api_{side}ydam_list_items"), attacker));
                }
                else
                {
                    // Flat layout: each attacker has one target, and a missing entry gives -1,
                    // which the loop below skips.
                    targets = [At(Ints(Child(section, $"api_{side}rai")), attacker, -1)];
                    criticals = [At(Ints(Child(section, $"api_{side}cl")), attacker, 1)];
                    damages = [At(Doubles(Child(section, $"api_{side}ydam")), attacker, 0d)];
                }

                for (var index = 0; index < targets.Length; index++)
                {
                    // Negative targets are skipped; these include non-number entries, which Ints
                    // turns into -1.
                    if (targets[index] < 0)
                    {
                        continue;
                    }

                    // The attacker is its position in the array, mapped through the escort rules
                    // like any other index.
                    var attackerShip = enemyAttacks ? EnemyAt(attacker) : FriendlyAt(attacker);
                    var targetShip = enemyAttacks ? FriendlyAt(targets[index]) : EnemyAt(targets[index]);
                    var tags = NewTags(source, attackKind);
                    // Torpedoes always use attackIndex 0; the running counter in subHitIndex tells
                    // the hits apart.
                    tags["attackIndex"] = "0";
                    tags["subHitIndex"] = (hit++).ToString(CultureInfo.InvariantCulture);
                    var critical = At(criticals, index, 1);
                    AddHit(phase, attackerShip, targetShip, At(damages, index, 0d), critical == 0, critical == 2, tags);
                }
            }

            return hit;
        }

        /// <summary>
        /// Bounds-checked access returning the default element, so a short companion array yields
        /// empty critical and damage lists rather than an exception.
        /// </summary>
        private static JsonElement ItemAt(JsonElement array, int index) =>
            IsArray(array) && index < array.GetArrayLength() ? array[index] : default;

        /// <summary>
        /// airBaseWave is null for carrier air, 0 for air-base injection, a 1-based wave for
        /// air-base attacks, and -1 for support.
        /// </summary>
        private void ParseAir(string source, JsonElement section, BattlePhase phase, string attackKind, int? airBaseWave = null)
        {
            if (section.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            var stage1 = Child(section, "api_stage1");
            // The air-state line is written only when airBaseWave is null, so air-base and support
            // air never add one.
            if (Int(stage1, "api_disp_seiku") is int airState && airBaseWave is null)
            {
                var tags = NewTags(source, string.Empty);
                tags["lineKind"] = "info";
                tags["airState"] = airState.ToString(CultureInfo.InvariantCulture);
                tags["airStateLabel"] = AirStateLabel(airState);
                tags["airAttackStage"] = "1";
                tags["info"] = "航空戦 " + AirStateLabel(airState);
                AddEvent(phase, null, null, null, false, false, tags);
            }

            var airFire = Child(Child(section, "api_stage2"), "api_air_fire");
            // An anti-air cut-in line needs api_idx to resolve to a friendly ship, and it is
            // always attributed to the friendly side.
            if (Int(airFire, "api_idx") is int aaciIndex && FriendlyAt(aaciIndex) is { } aaciShip)
            {
                var kind = Int(airFire, "api_kind") ?? 0;
                var tags = NewTags(source, string.Empty);
                tags["lineKind"] = "aaci";
                tags["aaciKind"] = kind.ToString(CultureInfo.InvariantCulture);
                tags["aaciShipIndex"] = aaciIndex.ToString(CultureInfo.InvariantCulture);
                tags["airAttackStage"] = "2";
                tags["special"] = string.Create(CultureInfo.InvariantCulture, $"{kind}種");
                AddCombatantTags(tags, "aaci", aaciShip.Reference);
                AddEvent(phase, aaciShip.Reference, null, null, false, false, tags);
            }

            // Element 0 lists the friendly attacker indexes and element 1 the enemy ones;
            // ParseAirStage picks one by target side.
            var planeFrom = Child(section, "api_plane_from");
            // The combined stage covers escort targets and shares planeFrom with the main stage.
            ParseAirStage(source, Child(section, "api_stage3"), phase, attackKind, airBaseWave, planeFrom, escort: false);
            ParseAirStage(source, Child(section, "api_stage3_combined"), phase, attackKind, airBaseWave, planeFrom, escort: true);
            parsedSections.Add(source);
        }

        /// <summary>
        /// Two passes: the "e" arrays describe hits on enemies and the "f" arrays hits on
        /// friendlies. Within one stage, subHitIndex runs across both passes.
        /// </summary>
        private void ParseAirStage(string source, JsonElement stage, BattlePhase phase, string attackKind, int? airBaseWave, JsonElement planeFrom, bool escort)
        {
            if (stage.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            var hit = 0;
            foreach (var (side, targetsEnemy) in new[] { ("e", true), ("f", false) })
            {
                var damages = Doubles(Child(stage, $"api_{side}dam"));
                var criticals = Ints(Child(stage, $"api_{side}cl_flag"));
                var torpedoFlags = Ints(Child(stage, $"api_{side}rai_flag"));
                var bombFlags = Ints(Child(stage, $"api_{side}bak_flag"));
                // Air-base and support hits on enemies get no attacker list; hits on friendlies
                // take the enemy indexes from element 1.
                var attackers = targetsEnemy
                    ? airBaseWave is null ? Ints(ItemAt(planeFrom, 0)) : []
                    : Ints(ItemAt(planeFrom, 1));
                for (var index = 0; index < damages.Length; index++)
                {
                    // A target counts as attacked on a torpedo flag, a bomb flag or positive
                    // damage. Damage 0 with no flags produces no event.
                    var attacked = At(torpedoFlags, index, 0) > 0 || At(bombFlags, index, 0) > 0 || damages[index] > 0;
                    if (!attacked)
                    {
                        continue;
                    }

                    // The escort stage's arrays start at 0, so adding 6 routes them through
                    // FriendlyAt or EnemyAt into the escort part of the list.
                    var offset = escort ? 6 : 0;
                    var targetShip = targetsEnemy ? EnemyAt(offset + index) : FriendlyAt(offset + index);
                    var tags = NewTags(source, attackKind);
                    tags["attackIndex"] = "0";
                    tags["subHitIndex"] = (hit++).ToString(CultureInfo.InvariantCulture);
                    tags["airAttackStage"] = "3";
                    // Anything without a torpedo flag is labelled a bomb, including hits known
                    // only from damage.
                    tags["airAttackKind"] = At(torpedoFlags, index, 0) > 0 ? "torpedo" : "bomb";
                    if (airBaseWave is int wave)
                    {
                        tags["airBaseIndex"] = wave.ToString(CultureInfo.InvariantCulture);
                    }

                    // Attackers are joined as side:fleet:slot:master, for example
                    // "friendly:main:1:0" when the master id is unknown.
                    var attackerRefs = attackers
                        .Select(attacker => targetsEnemy ? FriendlyAt(attacker) : EnemyAt(attacker))
                        .Where(static ship => ship is not null)
                        .Select(static ship => ship!.Reference)
                        .ToArray();
                    if (attackerRefs.Length > 0)
                    {
                        tags["attackers"] = string.Join(",", attackerRefs.Select(DescribeRef));
                    }

                    // Air hits are never misses and carry no attacker ship; a critical flag of 1
                    // marks a critical.
                    AddHit(phase, null, targetShip, damages[index], false, At(criticals, index, 0) == 1, tags);
                }
            }
        }

        /// <summary>
        /// Injection is passed wave 0; this keeps it out of the air-state line and stamps
        /// airBaseIndex "0" on its hits.
        /// </summary>
        private void ParseAirBaseInjection()
        {
            var section = Child(data, "api_air_base_injection");
            if (section.ValueKind == JsonValueKind.Object)
            {
                ParseAir("api_air_base_injection", section, BattlePhase.AirBase, "airbase", 0);
            }
        }

        /// <summary>
        /// Waves are numbered from 1. Each wave's total is the sum of damage over the events that
        /// wave added, where events with null damage count as 0.
        /// </summary>
        private void ParseAirBaseAttacks()
        {
            var waves = Child(data, "api_air_base_attack");
            if (!IsArray(waves))
            {
                return;
            }

            var wave = 0;
            foreach (var attack in waves.EnumerateArray())
            {
                wave++;
                var before = Events.Count;
                ParseAir("api_air_base_attack", attack, BattlePhase.AirBase, "airbase", wave);
                var total = Events.Skip(before).Sum(static e => e.Damage ?? 0);
                // The base id is 0 when api_base_id is missing.
                AirBaseAssaults.Add(new BattleAirBaseAssault(wave, Int(attack, "api_base_id") ?? 0, total));
            }
        }

        /// <summary>
        /// Nothing happens without a positive api_support_flag and an api_support_info object.
        /// </summary>
        private void ParseSupport()
        {
            var flag = Int(data, "api_support_flag") ?? 0;
            var info = Child(data, "api_support_info");
            if (flag <= 0 || info.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            // Unknown flag values are kept as their number.
            var supportKind = flag switch
            {
                1 => "air",
                2 => "shelling",
                3 => "torpedo",
                4 => "asw",
                _ => flag.ToString(CultureInfo.InvariantCulture),
            };
            // The event count at this point marks where support events start, so supportKind can
            // be stamped onto those from both the air part and the shelling part.
            var before = Events.Count;
            // Wave -1 suppresses the air-state line and attacker lists, and gives support air hits
            // airBaseIndex "-1".
            ParseAir("api_support_info", Child(info, "api_support_airatack"), BattlePhase.SupportAttack, "support", -1);
            var hourai = Child(info, "api_support_hourai");
            if (hourai.ValueKind == JsonValueKind.Object)
            {
                var damages = Doubles(Child(hourai, "api_damage"));
                var criticals = Ints(Child(hourai, "api_cl_list"));
                var hit = 0;
                for (var index = 0; index < damages.Length; index++)
                {
                    // Skips indexes with no enemy ship, and dead targets that took no damage with
                    // a flag of 0. An enemy already at 0 HP with damage 0 and flag 0 is skipped,
                    // while a living enemy with the same values is recorded as a miss.
                    if (EnemyAt(index) is not { } target || (damages[index] <= 0 && At(criticals, index, 0) == 0 && target.Hp <= 0))
                    {
                        continue;
                    }

                    var tags = NewTags("api_support_info", "support");
                    tags["attackIndex"] = "0";
                    tags["subHitIndex"] = (hit++).ToString(CultureInfo.InvariantCulture);
                    // A missing flag defaults to 1 here, a normal hit, unlike the 0 used in the
                    // skip test above.
                    AddHit(BattlePhase.SupportAttack, null, target, damages[index], At(criticals, index, 1) == 0, At(criticals, index, 1) == 2, tags);
                }

                // The air part also records "api_support_info" when its section exists, so the
                // name can appear twice.
                parsedSections.Add("api_support_info");
            }

            // Events are records, so each is replaced by a copy whose tag dictionary adds
            // supportKind.
            for (var index = before; index < Events.Count; index++)
            {
                var tags = new Dictionary<string, string>(Events[index].Tags, StringComparer.Ordinal) { ["supportKind"] = supportKind };
                Events[index] = Events[index] with { Tags = tags };
            }
        }

        /// <summary>
        /// A null target means the index resolved to no ship: a warning is added, no event is
        /// written and no HP changes.
        /// </summary>
        private void AddHit(BattlePhase phase, Ship? attacker, Ship? target, double rawDamage, bool miss, bool critical, Dictionary<string, string> tags)
        {
            if (target is null)
            {
                warnings.Add(string.Create(CultureInfo.InvariantCulture, $"{tags["source"]}: target index out of range"));
                return;
            }

            // A fraction (.1) marks a hit the flagship protection took; the damage is the whole part.
            var damage = (int)Math.Floor(rawDamage);
            // The 0.05 margin absorbs floating error in the fraction. For example, 35.1 gives
            // damage 35 and a remainder of 0.1, so the hit is tagged protected.
            if (rawDamage - damage > 0.05)
            {
                tags["protected"] = "true";
            }

            var hpBefore = target.Hp;
            // HP never goes below 0, and the running Hp is updated before the labels are computed.
            var hpAfter = Math.Max(0, hpBefore - damage);
            target.Hp = hpAfter;
            var stateBefore = DamageStateLabel(hpBefore, target.MaxHp);
            var stateAfter = DamageStateLabel(hpAfter, target.MaxHp);
            // An empty label is shown as undamaged in both the before and after tags.
            tags["damageState"] = stateAfter.Length == 0 ? "無傷" : stateAfter;
            tags["damageStateBefore"] = stateBefore.Length == 0 ? "無傷" : stateBefore;
            tags["damageStateCode"] = DamageStateCode(stateAfter);
            // With max HP 40, going from 12 HP to 9 HP moves the label from 中破 (24 <= 40) to 大破
            // (36 <= 40), so the change tags are set with 大破 as the animation.
            if (!string.Equals(stateBefore, stateAfter, StringComparison.Ordinal))
            {
                tags["damageStateChanged"] = "true";
                tags["damageAnimation"] = stateAfter;
            }

            if (attacker is not null)
            {
                AddCombatantTags(tags, "attacker", attacker.Reference);
            }

            AddCombatantTags(tags, "target", target.Reference);
            // The event reports damage 0 for a miss. It is marked sunk only when HP goes from
            // above 0 to 0, so further hits on a sunk ship are not counted as sinking it.
            Events.Add(new BattleEvent(
                battleId,
                segmentId,
                Events.Count + 1,
                phase,
                attacker?.Reference,
                target.Reference,
                miss ? 0 : damage,
                hpBefore,
                hpAfter,
                critical,
                miss,
                hpBefore > 0 && hpAfter <= 0,
                tags));
        }

        /// <summary>
        /// Used for info and cut-in lines: HP before and after stay null and the event is never
        /// marked sunk.
        /// </summary>
        private void AddEvent(BattlePhase phase, CombatantRef? attacker, CombatantRef? target, int? damage, bool miss, bool critical, Dictionary<string, string> tags) =>
            Events.Add(new BattleEvent(battleId, segmentId, Events.Count + 1, phase, attacker, target, damage, null, null, critical, miss, false, tags));

        /// <summary>
        /// Every tag set carries its source; attackKind is left out when empty, as on info and
        /// cut-in lines.
        /// </summary>
        private static Dictionary<string, string> NewTags(string source, string attackKind)
        {
            var tags = new Dictionary<string, string>(StringComparer.Ordinal) { ["source"] = source };
            if (attackKind.Length > 0)
            {
                tags["attackKind"] = attackKind;
            }

            return tags;
        }

        /// <summary>
        /// Keys are prefixed, for example targetSide, targetFleet and targetSlot; the id tags are
        /// added only when the reference knows them.
        /// </summary>
        private static void AddCombatantTags(Dictionary<string, string> tags, string prefix, CombatantRef combatant)
        {
            tags[prefix + "Side"] = SideText(combatant.Side);
            tags[prefix + "Fleet"] = combatant.FleetRole == CombatantFleetRole.Escort ? "escort" : "main";
            tags[prefix + "Slot"] = combatant.Slot.ToString(CultureInfo.InvariantCulture);
            if (combatant.MasterShipId is int master)
            {
                tags[prefix + "MasterShipId"] = master.ToString(CultureInfo.InvariantCulture);
            }

            if (combatant.MemberShipId is int member)
            {
                tags[prefix + "MemberShipId"] = member.ToString(CultureInfo.InvariantCulture);
            }

            if (combatant.ShipTypeId is int shipType)
            {
                tags[prefix + "ShipTypeId"] = shipType.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// A master id of 0 stands in when none is known, so the text always has four parts.
        /// </summary>
        private static string DescribeRef(CombatantRef combatant) =>
            string.Create(
                CultureInfo.InvariantCulture,
                $"{SideText(combatant.Side)}:{(combatant.FleetRole == CombatantFleetRole.Escort ? "escort" : "main")}:{combatant.Slot}:{combatant.MasterShipId ?? 0}");

        /// <summary>
        /// Friendly, and any value other than Enemy or Friend, is written as "friendly".
        /// </summary>
        private static string SideText(CombatantSide side) => side switch
        {
            CombatantSide.Enemy => "enemy",
            CombatantSide.Friend => "friend",
            _ => "friendly",
        };
    }
}
