/*
 * Immutable positional records capture, at one moment, the running release, process path, base
 * directory, commit, and the name, version, hashes and rule count of the loaded common data.
 */
using System;

namespace KantaiCommsRoom.Windows.Services;

public sealed record BattleLogBundleRuntimeSnapshot(
    DateTimeOffset CapturedAt,
    string RunningReleaseId,
    string ProcessPath,
    string AppBaseDirectory,
    string GitCommit,
    BattleLogBundleLoadedKcrCommonSnapshot LoadedKcrCommon);

/// <summary>
/// Size is nullable, so this snapshot can hold no size at all.
/// </summary>
public sealed record BattleLogBundleLoadedKcrCommonSnapshot(
    string Name,
    string DataVersion,
    string Sha256,
    string SourceContentHash,
    string MasterSource,
    long? Size,
    string MainJsSha256,
    int RuleCount);
