using KantaiCommsRoom.Core.Browser;
using KantaiCommsRoom.Core.Kancolle.Calculations;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.Security.Sanitizer;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// Decides from the game's state and responses whether the player is in the flow of an event
/// sortie, where the sally-area misdeploy warning applies.
/// </summary>
internal interface IEventSortieContextGate
{
    bool IsInEventSortieContext { get; }

    int? Area { get; }

    EventSortieContextReason Reason { get; }

    /// <summary>
    /// Snapshots, cached images and responses are separate signals that the gate observes.
    /// </summary>
    void ObserveSnapshot(HarborSnapshot snapshot);

    void ObserveImageCached(string normalizedPath, DateTimeOffset observedAt, HarborSnapshot snapshot);

    /// <summary>
    /// The request is optional; callers without the sanitized request can leave it null.
    /// </summary>
    void ObserveResponse(
        ResponseClassification classification,
        HarborSnapshot snapshot,
        DateTimeOffset observedAt,
        SanitizedGameRequest? request = null);
}
