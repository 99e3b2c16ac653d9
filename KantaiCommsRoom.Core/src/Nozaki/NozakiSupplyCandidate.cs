/*
 * Holds one fleet ship the supply estimator lists as a candidate.
 */
using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Core.Nozaki;

public sealed record NozakiSupplyCandidate(ShipSnapshot Ship);
