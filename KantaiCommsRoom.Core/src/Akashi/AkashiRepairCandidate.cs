/*
 * Pairs a ship snapshot with the number of hit points it is missing.
 */
using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Core.Akashi;

public sealed record AkashiRepairCandidate(ShipSnapshot Ship, int MissingHp);
