using System;
using System.IO;
using System.Text;
using Ozeki.Ext.EvsaZa.Server;

namespace Ozeki.Ext.EvsaZa.Core;

/// <summary>
/// Keeps a human-readable connection and activity log for administrators.
/// </summary>
public static class ConnectionLog
{
    /// <summary>
    /// Serializes log writes and rotation across threads.
    /// </summary>
    private static readonly object Sync = new();

    /// <summary>
    /// The maximum log-file size in bytes before it is rotated.
    /// </summary>
    private const long MaxFileBytes = 4 * 1024 * 1024;

    /// <summary>
    /// Gets the human-readable connection log path.
    /// </summary>
    public static string FilePath => Path.Combine(AppPaths.DataDirectory, "connection-log.txt");

    /// <summary>
    /// Writes a connected event for a viewer session.
    /// </summary>
    public static void ClientConnected(HostSession session)
    {
        Append(session, "CONNECTED");
    }

    /// <summary>
    /// Writes a disconnected event for a viewer session.
    /// </summary>
    public static void ClientDisconnected(HostSession session)
    {
        Append(session, "DISCONNECTED");
    }

    /// <summary>
    /// Appends a login event, with the error when the login was rejected.
    /// </summary>
    public static void Login(string clientName, string clientVersion, string viewerLabel, bool ok, string? error)
    {
        var builder = new StringBuilder();
        // Login entries have no session yet, so the viewer details come from the parameters. The
        // error line appears only on rejection.
        builder.AppendLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {(ok ? "LOGIN OK" : "LOGIN REJECTED")}");
        builder.AppendLine($"  Viewer label:   {FormatValue(viewerLabel)}");
        builder.AppendLine($"  Client name:    {FormatValue(clientName)}");
        builder.AppendLine($"  Client version: {FormatValue(clientVersion)}");

        if (!ok)
        {
            builder.AppendLine($"  Error:          {FormatValue(error)}");
        }

        builder.AppendLine();
        AppendRaw(builder);
    }

    /// <summary>
    /// Writes a file-transfer entry for a started, completed or failed viewer transfer.
    /// </summary>
    public static void Transfer(HostSession session, TransferProgress progress, bool started)
    {
        // On a non-start entry, a non-blank error marks the transfer as failed. Start entries
        // never print the error.
        var eventName = started
            ? "TRANSFER START"
            : string.IsNullOrWhiteSpace(progress.Error) ? "TRANSFER COMPLETE" : "TRANSFER FAILED";

        var builder = new StringBuilder();
        builder.AppendLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {eventName}");
        builder.AppendLine($"  Viewer:         {FormatValue(session.ViewerName)} ({FormatValue(session.ViewerId)})");
        builder.AppendLine($"  Direction:      {FormatValue(progress.Direction)}");
        builder.AppendLine($"  Path:           {FormatValue(progress.Path)}");
        builder.AppendLine($"  Bytes:          {progress.BytesTransferred} / {progress.TotalBytes}");
        if (!started && !string.IsNullOrWhiteSpace(progress.Error))
        {
            builder.AppendLine($"  Error:          {progress.Error!.Trim()}");
        }

        builder.AppendLine();
        AppendRaw(builder);
    }

    /// <summary>
    /// Writes a shell-command lifecycle entry.
    /// </summary>
    public static void Shell(
        HostSession session,
        string phase,
        string shell,
        string commandPreview,
        ShellResponseMessage? result = null)
    {
        var builder = new StringBuilder();
        builder.AppendLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} SHELL {phase.ToUpperInvariant()}");
        builder.AppendLine($"  Viewer:         {FormatValue(session.ViewerName)} ({FormatValue(session.ViewerId)})");
        builder.AppendLine($"  Shell:          {FormatValue(shell)}");
        builder.AppendLine($"  Command:        {FormatValue(commandPreview)}");

        // Result details are written only when a result is passed, so start entries show just the
        // command preview.
        if (result != null)
        {
            builder.AppendLine($"  Exit code:      {result.ExitCode}");
            builder.AppendLine($"  Duration:       {result.DurationMs} ms");
            builder.AppendLine($"  Stdout:         {result.StdOut.Length} chars");
            builder.AppendLine($"  Stderr:         {result.StdErr.Length} chars");
            if (result.TimedOut)
            {
                builder.AppendLine("  Timed out:      yes");
            }

            if (!string.IsNullOrWhiteSpace(result.Error))
            {
                builder.AppendLine($"  Error:          {result.Error!.Trim()}");
            }
        }

        builder.AppendLine();
        AppendRaw(builder);
    }

    /// <summary>
    /// Appends one human-readable connection-log entry.
    /// </summary>
    private static void Append(HostSession session, string eventName)
    {
        // The time is taken once, so the header and the duration use the same instant.
        var now = DateTime.Now;
        var builder = new StringBuilder();
        builder.AppendLine($"{now:yyyy-MM-dd HH:mm:ss} {eventName}");
        builder.AppendLine($"  Viewer ID:      {FormatValue(session.ViewerId)}");
        builder.AppendLine($"  Client name:    {FormatValue(session.ViewerName)}");
        builder.AppendLine($"  Client version: {FormatValue(session.ViewerVersion)}");
        builder.AppendLine($"  Address:        {FormatAddress(session.ViewerAddress)}");
        builder.AppendLine($"  Connected at:   {session.ConnectedAtUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}");

        // Only the exact CONNECTED name lists the audio and clipboard requests. Every other event
        // name is treated as a session end and gets a duration and frame count.
        if (string.Equals(eventName, "CONNECTED", StringComparison.Ordinal))
        {
            builder.AppendLine($"  Audio:          {(session.ViewerRequestsAudio ? "requested" : "not requested")}");
            builder.AppendLine($"  Clipboard:      {(session.ViewerRequestsClipboard ? "requested" : "not requested")}");
        }
        else
        {
            // Both times are compared in local time. A negative span, for example after a clock
            // change, is shown as zero.
            var duration = now - session.ConnectedAtUtc.ToLocalTime();
            if (duration < TimeSpan.Zero)
            {
                duration = TimeSpan.Zero;
            }

            // Hours are not wrapped at 24. For example, 26 h 5 min 3 s prints as 26:05:03.
            builder.AppendLine($"  Duration:       {(int)duration.TotalHours:00}:{duration.Minutes:00}:{duration.Seconds:00}");
            builder.AppendLine($"  Frames sent:    {session.FramesSent}");
        }

        builder.AppendLine();
        AppendRaw(builder);
    }

    /// <summary>
    /// Writes one log entry under the lock, rotating the file first when it is too large.
    /// </summary>
    private static void AppendRaw(StringBuilder builder)
    {
        // Any I/O failure is dropped and that entry is lost, so logging never throws into session
        // or login handling.
        try
        {
            // Rotation and append share one lock, so no thread appends to a file while another
            // thread moves it.
            lock (Sync)
            {
                RotateIfNeeded();
                File.AppendAllText(FilePath, builder.ToString(), Encoding.UTF8);
            }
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
        var file = FilePath;
        var info = new FileInfo(file);

        // The size check runs before each write, so the file can exceed 4 MiB (4,194,304 bytes) by
        // at most one entry before it is rotated.
        if (!info.Exists || info.Length <= MaxFileBytes)
        {
            return;
        }

        var backup = file + ".1";

        // File.Move does not overwrite an existing target, so the old backup must be deleted
        // first.
        if (File.Exists(backup))
        {
            File.Delete(backup);
        }

        File.Move(file, backup);
    }

    /// <summary>
    /// Returns a trimmed value, or <c>unknown</c> when it is empty.
    /// </summary>
    private static string FormatValue(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "unknown" : value.Trim();
    }

    /// <summary>
    /// Strips any <c>::ffff:</c> IPv6-mapped prefix and maps an <c>unknown</c> address to
    /// <c>via relay</c>.
    /// </summary>
    private static string FormatAddress(string? address)
    {
        if (string.IsNullOrWhiteSpace(address))
        {
            return "unknown";
        }

        // An address reported as "unknown", in any letter case, is shown as a relayed connection.
        // A blank address stays "unknown".
        if (string.Equals(address, "unknown", StringComparison.OrdinalIgnoreCase))
        {
            return "via relay";
        }

        // Removes the IPv4-mapped IPv6 prefix wherever it occurs, so mapped addresses print in
        // plain IPv4 form.
        return address.Replace("::ffff:", string.Empty, StringComparison.OrdinalIgnoreCase);
    }
}
