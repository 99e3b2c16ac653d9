using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace KantaiCommsRoom.Windows.RemoteAccess;

/// <summary>
/// The host's end of the KCR input pipe: one JSON line per pointer event. The pipe is restricted
/// to the current user on both ends.
/// </summary>
internal sealed class RemotePointerPipeSender : IDisposable
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(3);
    private readonly NamedPipeClientStream _pipe;
    private readonly StreamWriter _writer;
    private readonly object _sync = new();

    private RemotePointerPipeSender(NamedPipeClientStream pipe)
    {
        _pipe = pipe;
        // UTF-8 without a byte order mark, so the first line parses as JSON. AutoFlush pushes
        // every event out at once instead of buffering it.
        _writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
    }

    /// <summary>
    /// Returns null for a blank name or when the pipe cannot be opened within three seconds.
    /// Callers then have no sink and relay nothing.
    /// </summary>
    public static RemotePointerPipeSender? TryCreate(string? pipeName)
    {
        if (string.IsNullOrWhiteSpace(pipeName))
        {
            return null;
        }
        var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
        try
        {
            pipe.Connect(ConnectTimeout);
            return new RemotePointerPipeSender(pipe);
        }
        catch (Exception exception) when (exception is TimeoutException or IOException or UnauthorizedAccessException)
        {
            pipe.Dispose();
            return null;
        }
    }

    public bool TrySend(RemotePointerPipeMessage message)
    {
        // The lock writes one whole line at a time, so concurrent events never interleave and none
        // is written during Dispose.
        lock (_sync)
        {
            try
            {
                _writer.WriteLine(JsonSerializer.Serialize(message));
                return true;
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException)
            {
                return false;
            }
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            // Disposing the writer flushes it, which can throw once the other end has closed. The
            // pipe is disposed either way.
            try
            {
                _writer.Dispose();
            }
            catch (IOException)
            {
            }
            _pipe.Dispose();
        }
    }
}

/// <summary>
/// One pointer event on the input pipe, at a point in physical screen pixels.
/// </summary>
internal sealed record RemotePointerPipeMessage(RemotePointerInputKind Kind, double ScreenX, double ScreenY, int WheelDelta);
