/*
 * Declares the harbor state reducer, a partial sealed class that serves as several battle
 * resolvers and is disposable, together with private immutable records for fleet,
 * development-result and land-base air state.
 */
using System;
using System.Collections.Generic;
using KantaiCommsRoom.Core.Battle.Events;
using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Core.Kancolle.Parsers;

public sealed partial class HarborStateReducer : IBattleNameResolver, IBattleEquipmentResolver, IBattleShipMasterResolver, IBattleFleetContextResolver, IBattleFriendlyShipIdResolver, IDisposable
{
    private sealed partial record ShipState;
    /// <summary>
    /// Expedition is nullable, so a fleet record can exist without any expedition snapshot.
    /// </summary>
    private sealed record FleetState(int FleetId, string Name, ExpeditionSnapshot? Expedition, IReadOnlyList<int> ShipRosterIds);
    private readonly record struct DevelopmentResult(int Id, string Name, bool Success);

    /// <summary>
    /// Hit points are nullable, so a base can be recorded without known HP.
    /// </summary>
    private sealed record AirBaseState(int AreaId, int BaseId, string Name, int ActionKind,
        int Distance, int BaseDistance, int BonusDistance,
        int? CurrentHp, int? MaxHp,
        IReadOnlyList<AirBaseSquadronState> Squadrons,
        IReadOnlyList<int> StrikeTargetEdges);

    /// <summary>
    /// Each squadron carries both a slot item instance id and an equipment id.
    /// </summary>
    private sealed record AirBaseSquadronState(int SquadronId, int State, int SlotItemInstanceId,
        int EquipmentId, int AircraftCount, int MaxAircraftCount, int Condition);

    private readonly partial record struct AirBaseDistanceState(int Distance, int BaseDistance, int BonusDistance);
}
