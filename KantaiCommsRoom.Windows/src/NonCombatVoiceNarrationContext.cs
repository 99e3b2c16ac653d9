/*
 * Two immutable records, one holding the inputs for non-combat voice narration and the other the
 * four strings of a resulting narration request.
 */
using System;
using System.Collections.Generic;
using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// ShipYomiByRosterId is keyed by roster ID, and the caller passes in the current time as Now.
/// </summary>
internal sealed record NonCombatVoiceNarrationContext(
    HarborSnapshot Snapshot,
    bool Enabled,
    bool Suppress,
    bool FirstFleetConditionRecoveryPending,
    bool FirstFleetConditionRecoveryCompleted,
    bool AllowExpeditionIdleNarration,
    int PlayerCombinedFleetType,
    IReadOnlyDictionary<int, string> ShipYomiByRosterId,
    DateTimeOffset Now);

internal sealed record NonCombatVoiceNarrationRequest(
    string Badge,
    string Subject,
    string Situation,
    string FleetCommunicationText);
