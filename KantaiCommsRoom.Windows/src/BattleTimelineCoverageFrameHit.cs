/*
 * Holds coverage results as two immutable records: function frame hits with script identity,
 * offsets and counts, and battle-phase anchor matches that carry the frames they matched.
 */
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using KantaiCommsRoom.Core.Battle.Events;

namespace KantaiCommsRoom.Windows;

internal sealed record BattleTimelineCoverageFrameHit(
  string FunctionName,
  string ScriptUrl,
  string ScriptId,
  string ScriptSha256,
  int StartOffset,
  int EndOffset,
  int Delta,
  int Count
);

/// <summary>
/// Generated record equality compares MatchedFrames by list reference, not by its elements.
/// </summary>
internal sealed record
BattleTimelineCoverageAnchorMatch(
  BattlePhase Phase,
  string AnchorId,
  string Subtask,
  string SignalKey,
  int CoverageDelta,
  int Occurrences,
  IReadOnlyList<BattleTimelineCoverageFrameHit>
    MatchedFrames
);
