using System;
using System.IO;
using System.Text;

namespace Ozeki.Ext.EvsaZa.Core;

/// <summary>
/// A small rolling-file logger used by the host. Writes to <see cref="AppPaths.LogDirectory"/> and is
/// safe to call from any thread.
/// </summary>
public static class Log
{
    /// <summary>
    /// Serializes file writes and rotation across threads.
    /// </summary>
    private static readonly object Sync = new();

    /// <summary>
    /// The current log file path.
    /// </summary>
    private static readonly string LogFile = Path.Combine(AppPaths.LogDirectory, "evsaza.log");

    /// <summary>
    /// The maximum log-file size in bytes before it is rotated.
    /// </summary>
    private const long MaxFileBytes = 4 * 1024 * 1024;

    /// <summary>
    /// Raised for every log entry, with its level and the fully formatted text.
    /// </summary>
    public static event Action<LogLevel, string>? EntryWritten;

    /// <summary>
    /// Writes a debug-level log entry.
    /// </summary>
    public static void Debug(string message) => Write(LogLevel.Debug, message);

    /// <summary>
    /// Writes an info-level log entry.
    /// </summary>
    public static void Info(string message) => Write(LogLevel.Info, message);

    /// <summary>
    /// Writes a warning-level log entry.
    /// </summary>
    public static void Warn(string message) => Write(LogLevel.Warn, message);

    /// <summary>
    /// Writes an error-level log entry.
    /// </summary>
    public static void Error(string message) => Write(LogLevel.Error, message);

    /// <summary>
    /// Writes an error-level log entry appending the exception text.
    /// </summary>
    public static void Error(string message, Exception ex) => Write(LogLevel.Error, $"{message}: {ex}");

    /// <summary>
    /// Formats a timestamped entry, appends it to the log file (rotating first when oversized), and
    /// publishes it through <see cref="EntryWritten"/>. All failures are swallowed so logging never
    /// crashes the host.
    /// </summary>
    private static void Write(LogLevel level, string message)
    {
        // Local time with milliseconds, and the level is upper-cased, so LogLevel.Warn is written
        // as "[WARN]".
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level.ToString().ToUpperInvariant()}] {message}";

        try
        {
            lock (Sync)
            {
                // Rotation runs inside the same lock as the append, so no thread can append to a
                // file while it is being moved.
                RotateIfNeeded();
                File.AppendAllText(LogFile, line + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch
        {
        }

        // The event is raised outside the lock and even when the file write failed, so subscribers
        // still see every entry. A throwing handler is swallowed like a write error.
        try
        {
            EntryWritten?.Invoke(level, line);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Moves the current log file to a <c>.1</c> backup once it exceeds the size cap, replacing any
    /// previous backup, so only two generations are kept.
    /// </summary>
    private static void RotateIfNeeded()
    {
        var info = new FileInfo(LogFile);

        // The size is checked before the append, so a file can pass the cap by one entry. A file
        // of exactly 4,194,304 bytes is kept; rotation happens on the first write after it grows
        // past that.
        if (info.Exists && info.Length > MaxFileBytes)
        {
            var backup = LogFile + ".1";

            // File.Move without overwrite throws when the target exists, so the old backup is
            // removed first.
            if (File.Exists(backup))
            {
                File.Delete(backup);
            }

            File.Move(LogFile, backup);
        }
    }
}
