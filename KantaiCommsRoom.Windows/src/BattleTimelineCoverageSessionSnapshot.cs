/*
 * Immutable value record pairing battle, segment and session identifiers with a completion flag
 * and the ordinal, phase, source and anchor phases expected next.
 */
using System.Collections.Generic;

namespace KantaiCommsRoom.Windows;

internal sealed record BattleTimelineCoverageSessionSnapshot(
    string BattleId,
    string SegmentId,
    string SessionId,
    bool IsComplete,
    int ExpectedNextOrdinal,
    string ExpectedPhase,
    string ExpectedSource,
    IReadOnlyList<string> ExpectedAnchorPhases);
