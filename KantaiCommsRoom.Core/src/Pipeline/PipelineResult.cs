using KantaiCommsRoom.Core.Battle.Events;
using KantaiCommsRoom.Core.Browser;
using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Core.Pipeline;

/// <summary>
/// One observed response after classification and folding. HarborUpdate is null for a response the
/// harbor state does not follow; ResourceSnapshot is set when the response changed the resources.
/// A battle response carries its segment in BattleSegments, a battle result its BattleResult.
/// MapGimmickCleared and PortGimmickCleared are the game's map-gimmick flags (api_m1 on the next node
/// or battle result, api_m_flag2 on the port); QuestSenkaReward is set by a quest that paid senka.
/// </summary>
public sealed record PipelineResult(
    ResponseClassification Classification,
    HarborUpdate? HarborUpdate,
    ResourceSnapshot? ResourceSnapshot)
{
    public IReadOnlyList<BattleSegment> BattleSegments { get; init; } = [];

    public BattleResult? BattleResult { get; init; }

    public bool MapGimmickCleared { get; init; }

    public bool PortGimmickCleared { get; init; }

    public QuestSenkaReward? QuestSenkaReward { get; init; }

    /// <summary>
    /// This looks only at HarborUpdate. Battle segments, results and gimmick flags can be set while
    /// it is false.
    /// </summary>
    public bool IsHandled => HarborUpdate is not null;
}
