/*
 * Holds one fleet's expedition check result: availability, success and great-success readiness
 * flags, the conditions each lacks, warnings, and derived status labels.
 */
namespace KantaiCommsRoom.Core.Expeditions;

public sealed record ExpeditionFleetEvaluation(
    int FleetId,
    string FleetName,
    bool IsAvailable,
    bool IsSuccessReady,
    bool IsGreatSuccessReady,
    IReadOnlyList<string> MissingSuccess,
    IReadOnlyList<string> MissingGreatSuccess,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Each label is recomputed from its flag on every read; the missing-condition lists don't
    /// affect it.
    /// </summary>
    public string SuccessStatusText => IsSuccessReady ? "成功条件OK" : "不足あり";
    public string GreatSuccessStatusText => IsGreatSuccessReady ? "大成功条件OK" : "大成功未達";
}
