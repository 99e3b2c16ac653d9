/*
 * Opens the file only on the first Write and then keeps it open in append mode with AutoFlush, so
 * each line reaches the file as soon as it is written. Write and Dispose share one lock, so lines
 * from different threads never interleave and no write can start on a writer that is being
 * disposed. After Dispose every later Write is ignored.
 */
using System.IO;
using System.Text;

namespace KantaiCommsRoom.Windows.Services;

/// <summary>
/// Appends timestamped diagnostic lines of the image caches and the browser layer to one text
/// file. A line that cannot be written is dropped, so diagnostics never break the caller.
/// </summary>
public sealed class DebugLogWriter : IDisposable
{
    private readonly string path;
    private readonly object gate = new();
    private StreamWriter? writer;
    private bool disposed;

    public DebugLogWriter(string path)
    {
        this.path = path;
    }

    public void Write(string message)
    {
        lock (gate)
        {
            if (disposed)
            {
                return;
            }

            try
            {
                // If opening throws, writer stays null and the next Write tries to open the file
                // again.
                if (writer is null)
                {
                    var directory = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    // FileShare.ReadWrite lets other readers and writers open the file while this
                    // writer holds it.
                    writer = new StreamWriter(
                        new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite),
                        new UTF8Encoding(encoderShouldEmitUTF8Identifier: false))
                    {
                        AutoFlush = true
                    };
                }

                // The timestamp includes the UTC offset, for example "2024-01-02 03:04:05.678
                // +09:00 message".
                writer.WriteLine(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz") + " " + message);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            // Set before the writer is released, so a later Write returns instead of reopening the
            // file.
            disposed = true;
            writer?.Dispose();
            writer = null;
        }
    }
}
