using KantaiCommsRoom.Core.Battle.Events;
using KantaiCommsRoom.Core.Browser;
using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Core.Pipeline;

/// <summary>
/// One observed response after classification and folding. HarborUpdate is null for a response the
/// harbor state does not follow; ResourceSnapshot is set when the response changed the resources.
/// A battle response carries its segment in BattleSegments, a battle result its BattleResult.
/// </summary>
public sealed record PipelineResult(
    ResponseClassification Classification,
    HarborUpdate? HarborUpdate,
    ResourceSnapshot? ResourceSnapshot)
{
    public IReadOnlyList<BattleSegment> BattleSegments { get; init; } = [];

    public BattleResult? BattleResult { get; init; }

    public bool IsHandled => HarborUpdate is not null;
}
