namespace DeskBridge.Core.Diagnostics;

/// <summary>
/// The program's IAppLogger: appends one time-stamped line per message to the communication log.
/// </summary>
public sealed class FileAppLogger(string filePath) : IAppLogger
{
    private readonly object _writeLock = new();

    public string FilePath { get; } = filePath;

    public void Info(string message)
    {
        Append("INFO", message);
    }

    public void Warning(string message)
    {
        Append("WARN", message);
    }

    private void Append(string level, string message)
    {
        lock (_writeLock)
        {
            File.AppendAllText(FilePath, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {level} {message}{Environment.NewLine}");
        }
    }
}
