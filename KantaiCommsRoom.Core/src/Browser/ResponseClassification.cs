namespace KantaiCommsRoom.Core.Browser;

/// <summary>
/// RouteName is the path after /kcsapi/ (for example "api_port/port"), empty for a URL outside the
/// game API.
/// </summary>
public sealed record ResponseClassification(
    KancolleResponseKind Kind,
    string RouteName,
    bool IsActualPort,
    bool ShouldFetchBody);
