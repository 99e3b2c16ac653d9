namespace KantaiCommsRoom.Core.Kancolle.Models;

/// <summary>
/// One node arrival. NodeNo is the game's cell number (0 or less before any node); EventId,
/// EventKindId and EventColorNo are api_event_id, api_event_kind and api_color_no, and NextRoute is
/// api_next (0 at a dead end).
/// </summary>
public sealed record VoyageNodeRecord(
    int Sequence,
    DateTimeOffset ObservedAt,
    int NodeNo,
    string? NodeLabel,
    string EventKind,
    int EventId,
    int EventKindId,
    int EventColorNo,
    bool IsBoss,
    int NextRoute,
    string? BattleId,
    string? FormationText,
    string? ResourceText);
