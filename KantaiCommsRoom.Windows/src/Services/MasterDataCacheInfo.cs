/*
 * Records describing master-data cache state, per-file load details, refresh progress and refresh
 * outcomes, where a result bundles the quest document with optional expedition, Akashi and common
 * documents.
 */
using KantaiCommsRoom.Core.Akashi;
using KantaiCommsRoom.Core.Battle.Presentation;
using KantaiCommsRoom.Core.Expeditions;
using KantaiCommsRoom.Core.QuestTracking;

namespace KantaiCommsRoom.Windows.Services;

public sealed record MasterDataCacheInfo(
	string DataVersion,
	string Source,
	string CacheDirectory,
	DateTimeOffset? LastAutomaticCheckAt,
	DateTimeOffset? LastManualRefreshAt,
	DateTimeOffset? NextManualRefreshAvailableAt,
	bool CanManualRefresh,
	string GeneratedAt = "");

public sealed record LoadedMasterDataFileInfo(
	string Name,
	string Version,
	string Sha256,
	long Size,
	string Source);

/// <summary>
/// Completed and Total are plain counts; nothing here enforces Completed not exceeding Total.
/// </summary>
public sealed record MasterDataRefreshProgress(string Stage, int Completed, int Total);

/// <summary>
/// The three trailing documents default to null when not given, so readers must null-check them.
/// </summary>
public sealed record MasterDataRefreshResult(
	QuestMasterDocument Document,
	MasterDataCacheInfo Info,
	bool RemoteChecked,
	bool RateLimited,
	string Message,
	ExpeditionMasterDocument? ExpeditionDocument = null,
	AkashiMasterDocument? AkashiDocument = null,
	KcrCommonDocument? KcrCommonDocument = null);
