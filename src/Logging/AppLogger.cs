/*
 * Appends lines of the form "yyyy-MM-dd HH:mm:ss LEVEL message" to one file, creating its
 * directory first; LogPruner parses that timestamp back. Levels are padded to five characters so
 * the columns line up.
 */
namespace AirClip.Logging;

internal sealed class AppLogger : IDisposable
{
    private readonly StreamWriter _writer;
    private readonly object _syncRoot = new();

    public AppLogger(string logPath)
    {
        var directory = Path.GetDirectoryName(logPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Append mode keeps earlier entries, ReadWrite sharing lets others open the file, and
        // AutoFlush writes each line through at once.
        _writer = new StreamWriter(new FileStream(logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
        {
            AutoFlush = true
        };
    }

    public void Info(string message) => Write("INFO ", message);

    public void Warn(string message) => Write("WARN ", message);

    public void Error(string message, Exception? exception = null)
    {
        Write("ERROR", exception is null ? message : $"{message} {exception}");
    }

    private void Write(string level, string message)
    {
        // The lock stops lines written from concurrent threads from interleaving.
        lock (_syncRoot)
        {
            _writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message}");
        }
    }

    public void Dispose() => _writer.Dispose();
}
