using KantaiCommsRoom.Core.Battle.Events;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// An evacuation the player chose: the fleet's ships after the battle, with the evacuated ones marked.
/// </summary>
internal sealed record SortieEvacuationConfirmation(int FleetId, IReadOnlyList<FriendlyShipState> FriendlyStates);
