using KantaiCommsRoom.Core.Browser;
using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Core.Pipeline;

/// <summary>
/// One observed response after classification and folding. HarborUpdate is null for a response the
/// harbor state does not follow; ResourceSnapshot is set when the response changed the resources.
/// </summary>
public sealed record PipelineResult(
    ResponseClassification Classification,
    HarborUpdate? HarborUpdate,
    ResourceSnapshot? ResourceSnapshot)
{
    public bool IsHandled => HarborUpdate is not null;
}
