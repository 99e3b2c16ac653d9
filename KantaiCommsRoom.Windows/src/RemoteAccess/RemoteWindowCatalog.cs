using System.Globalization;

namespace KantaiCommsRoom.Windows.RemoteAccess;

/// <summary>
/// The KCR windows a viewer may switch the cast to. Ids are the windows' handles in uppercase hex,
/// the form the capture selection is saved in; picking another window saves it and restarts the
/// host so the next run captures it.
/// </summary>
internal sealed class RemoteWindowCatalog
{
    private readonly uint _processId;
    private readonly nint _mainWindow;
    private readonly nint _captureWindow;
    private readonly Func<string, bool> _select;
    private readonly Action _restart;

    public RemoteWindowCatalog(uint processId, nint mainWindow, nint captureWindow, Func<string, bool> select, Action restart)
    {
        _processId = processId;
        _mainWindow = mainWindow;
        _captureWindow = captureWindow;
        _select = select;
        _restart = restart;
    }

    public IReadOnlyList<RemoteWindowEntry> List() =>
        KcrWindowGeometry.EnumeratePresentationWindows(_processId)
            .Select(window => new RemoteWindowEntry(
                ToId(window),
                KcrWindowGeometry.GetTitle(window),
                window == _mainWindow,
                window == _captureWindow))
            .ToArray();

    public bool TrySelect(string id)
    {
        var window = KcrWindowGeometry.EnumeratePresentationWindows(_processId)
            .FirstOrDefault(candidate => string.Equals(ToId(candidate), id, StringComparison.OrdinalIgnoreCase));
        // 0 means no presentation window has that id. Choosing the window already captured, or a
        // failed save, returns false without a restart.
        if (window == 0 || window == _captureWindow || !_select(ToId(window)))
        {
            return false;
        }
        _restart();
        return true;
    }

    /// <summary>
    /// Uppercase hex with no prefix or padding, e.g. handle 0x1A2B gives "1A2B".
    /// </summary>
    private static string ToId(nint window) => window.ToInt64().ToString("X", CultureInfo.InvariantCulture);
}

internal sealed record RemoteWindowEntry(string Id, string Title, bool Main, bool Current);
