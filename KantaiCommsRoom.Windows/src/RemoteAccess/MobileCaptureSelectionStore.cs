using System.IO;
using System.Text.Json;

namespace KantaiCommsRoom.Windows.RemoteAccess;

/// <summary>
/// Remembers which KCR window (as a hex handle) the host captures, for one process id: a saved
/// choice from another process is ignored, since window handles do not outlive their process.
/// </summary>
internal sealed class MobileCaptureSelectionStore
{
    private readonly string _path;

    public MobileCaptureSelectionStore(string directory)
    {
        _path = Path.Combine(Path.GetFullPath(directory), "capture-selection.json");
    }

    public string? Read(uint processId)
    {
        try
        {
            var selection = JsonSerializer.Deserialize<Selection>(File.ReadAllText(_path));
            return selection?.ProcessId == processId ? selection.Window : null;
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public bool TrySave(uint processId, string window)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(new Selection(processId, window)));
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private sealed record Selection(uint ProcessId, string Window);
}
