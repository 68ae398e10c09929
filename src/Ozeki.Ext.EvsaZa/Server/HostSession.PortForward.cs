using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading.Channels;
using Ozeki.Ext.EvsaZa.Common;
using Ozeki.Ext.EvsaZa.Core;

namespace Ozeki.Ext.EvsaZa.Server;

/// <summary>Port forwarding: the host dials what the viewer asks for and carries the bytes as PortForward messages.</summary>
public sealed partial class HostSession
{
    private readonly ConcurrentDictionary<int, ForwardChannel> _forwards = new();

    /// <summary>One forwarded connection: the socket the host dialed and the viewer's bytes waiting to be written to it.</summary>
    private sealed class ForwardChannel(int id)
    {
        public int Id { get; } = id;
        public CancellationTokenSource Cts { get; } = new();
        public Channel<byte[]> Outgoing { get; } = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
        public TcpClient Client { get; } = new();

        public void Close()
        {
            Outgoing.Writer.TryComplete();
            Cts.Cancel();
            Client.Dispose();
        }
    }

    /// <summary>"open" dials in the background, "data" queues bytes for the channel's socket, "close" ends the channel.</summary>
    private partial Task HandlePortForwardAsync(PortForwardMessage message, CancellationToken ct)
    {
        switch (message.Action)
        {
            case "open":
                var channel = new ForwardChannel(message.ChannelId);
                if (_forwards.TryAdd(channel.Id, channel)) _ = RunForwardAsync(channel, message.Host, message.Port);
                break;
            case "data":
                if (message.Data is { Length: > 0 } && _forwards.TryGetValue(message.ChannelId, out var open)) open.Outgoing.Writer.TryWrite(message.Data);
                break;
            case "close":
                if (_forwards.TryRemove(message.ChannelId, out var closed)) closed.Close();
                break;
            default:
                throw new InvalidDataException($"Unknown port forward action '{message.Action}'.");
        }
        return Task.CompletedTask;
    }

    /// <summary>Dials Host:Port and pumps both ways; when this side ends the channel it tells the viewer with "close".</summary>
    private async Task RunForwardAsync(ForwardChannel channel, string host, int port)
    {
        var token = channel.Cts.Token;
        string error = string.Empty;
        try
        {
            await channel.Client.ConnectAsync(host, port, token).ConfigureAwait(false);
            _service.Report($"Port forward {channel.Id}: connected to {host}:{port}.");
            var stream = channel.Client.GetStream();
            _ = WriteForwardAsync(channel, stream);
            var buffer = new byte[16 * 1024];
            int read;
            while ((read = await stream.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
            {
                var data = buffer.AsSpan(0, read).ToArray();
                await SendAsync(MessageType.PortForward, new PortForwardMessage { ChannelId = channel.Id, Action = "data", Data = data }, token).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            error = ex.Message;
            _service.Report($"Port forward {channel.Id} to {host}:{port} ended: {error}");
        }
        catch (Exception) { }
        channel.Close();
        if (!_forwards.TryRemove(channel.Id, out _)) return;
        try
        {
            await SendAsync(MessageType.PortForward, new PortForwardMessage { ChannelId = channel.Id, Action = "close", Error = error }, _cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Core.Log.Debug($"Host session: port forward close not sent: {ex.Message}");
        }
    }

    /// <summary>Writes the viewer's bytes to the dialed socket in order; a failed write ends the channel.</summary>
    private static async Task WriteForwardAsync(ForwardChannel channel, NetworkStream stream)
    {
        try
        {
            await foreach (var data in channel.Outgoing.Reader.ReadAllAsync(channel.Cts.Token).ConfigureAwait(false))
                await stream.WriteAsync(data, channel.Cts.Token).ConfigureAwait(false);
        }
        catch (Exception) { }
        channel.Close();
    }

    partial void StopPortForwards()
    {
        foreach (var id in _forwards.Keys)
        {
            if (_forwards.TryRemove(id, out var channel)) channel.Close();
        }
    }
}
