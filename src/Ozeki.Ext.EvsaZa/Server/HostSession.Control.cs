using System.ComponentModel;
using System.Runtime.InteropServices;
using Ozeki.Ext.EvsaZa.Clipboard;
using Ozeki.Ext.EvsaZa.Common;
using Ozeki.Ext.EvsaZa.Core;

namespace Ozeki.Ext.EvsaZa.Server;

// Clipboard both ways, session control and the whiteboard all viewers of this host share.
public sealed partial class HostSession
{
    private ClipboardWatcher? _clipboard;

    [DllImport("user32.dll", SetLastError = true)] private static extern bool LockWorkStation();

    /// <summary>Watches the host's clipboard while the viewer asked for clipboard and its Config enables it.</summary>
    partial void ConfigureClipboard(ConfigMessage config)
    {
        if (!ViewerRequestsClipboard || !config.EnableClipboard)
        {
            StopClipboard();
            return;
        }
        if (_clipboard is not null) return;
        var watcher = new ClipboardWatcher(true, 400);
        watcher.Changed += message => _ = SendClipboardAsync(message);
        _clipboard = watcher;
    }

    partial void StopClipboard() => Interlocked.Exchange(ref _clipboard, null)?.Dispose();

    partial void ApplyClipboard(ClipboardMessage message)
    {
        _service.OnClipboardReceived(message);
        _clipboard?.ApplyRemote(message);
    }

    /// <summary>Sends a change of the host's clipboard to the viewer.</summary>
    private async Task SendClipboardAsync(ClipboardMessage message)
    {
        try
        {
            await _peer.SendAsync(MessageType.Clipboard, message, _cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Core.Log.Debug("Host: clipboard send failed: " + ex.Message);
        }
    }

    private async partial Task HandleSessionControlAsync(SessionControlMessage message, CancellationToken ct)
    {
        if (message.Action != "lock")
        {
            await _peer.SendErrorAsync($"Unknown session action '{message.Action}'.", ct).ConfigureAwait(false);
            return;
        }
        if (!OperatingSystem.IsWindows())
        {
            _service.Report($"Viewer {ViewerName} asked to lock the workstation; there is no workstation lock on this platform.");
            return;
        }
        if (!LockWorkStation()) throw new Win32Exception(Marshal.GetLastWin32Error());
        _service.Report($"Viewer {ViewerName} locked the workstation.");
    }

    /// <summary>Applies a stroke or a clear to the shared board and sends it to every viewer, the sender included.</summary>
    private async partial Task HandleWhiteboardAsync(WhiteboardMessage message, CancellationToken ct)
    {
        var board = _service.Whiteboard;
        switch (message.Action)
        {
            case "stroke":
                var sent = message.Stroke ?? throw new InvalidDataException("The whiteboard stroke message carries no stroke.");
                var stroke = board.BeginStroke(sent.Color, sent.Width, sent.Erase);
                foreach (var point in sent.Points) board.AddPoint(stroke, point.X, point.Y);
                break;
            case "clear":
                board.Clear();
                break;
            default:
                throw new InvalidDataException($"Unknown whiteboard action '{message.Action}'.");
        }
        foreach (var session in _service.Sessions)
        {
            try
            {
                await session.SendAsync(MessageType.Whiteboard, message, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Core.Log.Debug($"Host: whiteboard to {session.ViewerName} failed: {ex.Message}");
            }
        }
    }
}
