using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Ozeki.Ext.EvsaZa.Common;
using Ozeki.Ext.EvsaZa.Core;

namespace Ozeki.Ext.EvsaZa.PortForward;

/// <summary>
/// The viewer's side of port forwarding: listens on local ports, and carries each accepted connection
/// as one channel of PortForward messages to the host, which dials the target.
/// </summary>
public sealed class PortForwardClient : IAsyncDisposable
{
    private readonly PeerConnection _peer;
    private readonly CancellationTokenSource _cts = new();
    private readonly ConcurrentBag<TcpListener> _listeners = new();
    private readonly ConcurrentDictionary<int, (TcpClient Client, string Target)> _channels = new();
    private int _nextChannelId;
    private int _disposed;

    public PortForwardClient(PeerConnection peer)
    {
        _peer = peer;
    }

    /// <summary>Raised with a line for the viewer's log (a forward started, a channel the host could not open).</summary>
    public event Action<string>? Log;

    /// <summary>Listens on 127.0.0.1:<paramref name="localPort"/> (0 = any free port) and returns the bound port.</summary>
    public int StartLocalForward(string remoteHost, int remotePort, int localPort)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        var listener = new TcpListener(IPAddress.Loopback, localPort);
        listener.Start();
        _listeners.Add(listener);
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _ = AcceptAsync(listener, remoteHost, remotePort);
        Log?.Invoke($"Port forward: 127.0.0.1:{port} -> {remoteHost}:{remotePort} through the host.");
        return port;
    }

    /// <summary>Handles the host's "data" and "close" for a channel.</summary>
    public async Task HandleAsync(PortForwardMessage message)
    {
        if (!_channels.TryGetValue(message.ChannelId, out var channel)) return;
        switch (message.Action)
        {
            case "data":
                if (message.Data is not { Length: > 0 }) return;
                try
                {
                    await channel.Client.GetStream().WriteAsync(message.Data, _cts.Token).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException or OperationCanceledException)
                {
                    // The local side went away; its reader ends the channel.
                }
                break;
            case "close":
                if (!_channels.TryRemove(message.ChannelId, out _)) return;
                if (!string.IsNullOrWhiteSpace(message.Error)) Log?.Invoke($"Port forward to {channel.Target} closed by the host: {message.Error}");
                channel.Client.Dispose();
                break;
        }
    }

    private async Task AcceptAsync(TcpListener listener, string remoteHost, int remotePort)
    {
        try
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync(_cts.Token).ConfigureAwait(false);
                _ = RunChannelAsync(client, remoteHost, remotePort);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
        {
        }
    }

    /// <summary>One accepted connection: "open", then "data" per read, then "close" when the local side ends.</summary>
    private async Task RunChannelAsync(TcpClient client, string remoteHost, int remotePort)
    {
        var id = Interlocked.Increment(ref _nextChannelId);
        _channels[id] = (client, $"{remoteHost}:{remotePort}");
        var token = _cts.Token;
        try
        {
            await _peer.SendAsync(MessageType.PortForward, new PortForwardMessage { ChannelId = id, Action = "open", Host = remoteHost, Port = remotePort }, token).ConfigureAwait(false);
            var stream = client.GetStream();
            var buffer = new byte[16 * 1024];
            int read;
            while ((read = await stream.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
            {
                var data = buffer.AsSpan(0, read).ToArray();
                await _peer.SendAsync(MessageType.PortForward, new PortForwardMessage { ChannelId = id, Action = "data", Data = data }, token).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            Core.Log.Debug($"Port forward channel {id}: {ex.Message}");
        }
        if (!_channels.TryRemove(id, out _)) return;
        client.Dispose();
        try
        {
            await _peer.SendAsync(MessageType.PortForward, new PortForwardMessage { ChannelId = id, Action = "close" }, token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Core.Log.Debug($"Port forward channel {id}: close not sent: {ex.Message}");
        }
    }

    /// <summary>Stops every listener and closes every local connection.</summary>
    public ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return ValueTask.CompletedTask;
        _cts.Cancel();
        foreach (var listener in _listeners) listener.Stop();
        foreach (var id in _channels.Keys)
        {
            if (_channels.TryRemove(id, out var channel)) channel.Client.Dispose();
        }
        return ValueTask.CompletedTask;
    }
}
