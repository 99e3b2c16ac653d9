/*
 * Immutable records that move master data between services: the four parsed documents together,
 * version and generation stamps, a stored set file, and cache check times.
 */
using System;
using System.Collections.Generic;
using KantaiCommsRoom.Core.Akashi;
using KantaiCommsRoom.Core.Battle.Presentation;
using KantaiCommsRoom.Core.Expeditions;
using KantaiCommsRoom.Core.MasterData;
using KantaiCommsRoom.Core.QuestTracking;

namespace KantaiCommsRoom.Windows.Services;

internal sealed record MasterDataDocumentSet(
    QuestMasterDocument Quest,
    ExpeditionMasterDocument Expedition,
    KcrCommonDocument KcrCommon,
    AkashiMasterDocument Akashi);

/// <summary>
/// Both flags default to false unless the caller sets them.
/// </summary>
internal sealed record MasterDataSetSnapshot(string Version, string GeneratedAt, bool IsComplete = false, bool IsFullyLoaded = false);

internal sealed record LocalMasterDataSetFile(MasterDataSetFile File, string GeneratedAt);

internal sealed record MasterDataDocumentInfo(string DataVersion, string GeneratedAt);

/// <summary>
/// Every member defaults to null; the dictionary keeps automatic check times keyed by a string per
/// file.
/// </summary>
internal sealed record MasterDataCacheState(
    DateTimeOffset? LastAutomaticCheckAt = null,
    DateTimeOffset? LastManualRefreshAt = null,
    IReadOnlyDictionary<string, DateTimeOffset>? LastAutomaticCheckByFile = null);
