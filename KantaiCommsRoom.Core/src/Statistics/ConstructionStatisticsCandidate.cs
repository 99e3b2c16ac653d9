/*
 * Holds one observed construction as an immutable positional record: the resources spent, the
 * large-construction flag, the secretary ship and the resulting ship.
 */
using System;

namespace KantaiCommsRoom.Core.Statistics;

public sealed record ConstructionStatisticsCandidate(
    string RecordId,
    DateTimeOffset StartObservedAt,
    int HeadquartersLevel,
    int Fuel,
    int Ammo,
    int Steel,
    int Bauxite,
    int DevelopmentMaterial,
    bool LargeConstruction,
    int? SecretaryShipId,
    int ResultShipId,
    int OwnedSameNameCountBefore);
