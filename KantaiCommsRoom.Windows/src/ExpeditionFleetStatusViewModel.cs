using KantaiCommsRoom.Core.Expeditions;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// One fleet's line in the expedition viewer's status panel. The panel shows the item's text, so
/// ToString gives the whole line.
/// </summary>
public sealed record ExpeditionFleetStatusViewModel(
    string Header,
    string StatusText,
    IReadOnlyList<string> DetailLines)
{
    public static ExpeditionFleetStatusViewModel MissingMaster(int fleetId) =>
        new(FleetFormat.ToFleetHeader(fleetId), "遠征マスタ 未読込", []);

    /// <summary>
    /// A fleet that cannot leave shows why; otherwise the status texts of the evaluation. The lines
    /// list what is missing for success, then for great success, then the warnings.
    /// </summary>
    public static ExpeditionFleetStatusViewModel FromEvaluation(int fleetId, ExpeditionFleetEvaluation evaluation)
    {
        // The great-success text is added only once success is ready. An unavailable fleet shows
        // its first missing reason, or "出撃不可" when there is none.
        var statusText = !evaluation.IsAvailable
            ? evaluation.MissingSuccess.FirstOrDefault() ?? "出撃不可"
            : evaluation.IsSuccessReady
                ? $"{evaluation.SuccessStatusText} / {evaluation.GreatSuccessStatusText}"
                : evaluation.SuccessStatusText;
        // Skipping one entry for an unavailable fleet drops the reason already used as the status
        // text, so it is not listed twice.
        var lines = evaluation.MissingSuccess
            .Skip(evaluation.IsAvailable ? 0 : 1)
            .Concat(evaluation.MissingGreatSuccess.Select(line => "大成功: " + line))
            .Concat(evaluation.Warnings)
            .ToArray();
        return new ExpeditionFleetStatusViewModel(FleetFormat.ToFleetHeader(fleetId), statusText, lines);
    }

    public override string ToString() =>
        DetailLines.Count == 0
            ? $"{Header}: {StatusText}"
            : $"{Header}: {StatusText} ({string.Join(" / ", DetailLines)})";
}
