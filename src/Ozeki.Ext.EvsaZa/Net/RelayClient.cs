using System.Net.Sockets;
using Ozeki.Ext.EvsaZa.Common;
using Ozeki.Ext.EvsaZa.Core;

namespace Ozeki.Ext.EvsaZa.Net;

/// <summary>TLS connections to a host's direct port and to a relay, for either side.</summary>
public static class RelayClient
{
    /// <summary>TCP and TLS to host:port.</summary>
    public static async Task<PeerConnection> ConnectDirectAsync(string host, int port, CancellationToken ct)
    {
        // NoDelay sends small protocol frames at once instead of holding them back to coalesce.
        var client = new TcpClient { NoDelay = true };
        try
        {
            await client.ConnectAsync(host, port, ct).ConfigureAwait(false);
            var stream = await Tls.ConnectAsync(client, host, ct).ConfigureAwait(false);
            return new PeerConnection(stream, client);
        }
        catch
        {
            // The client is disposed only on failure. On success the returned PeerConnection owns
            // it.
            client.Dispose();
            throw;
        }
    }

    /// <summary>Asks the relay for <paramref name="targetId"/> and returns once the relay has paired the two.</summary>
    public static async Task<PeerConnection> ConnectViewerAsync(string host, int port, string targetId, CancellationToken ct)
    {
        var peer = await ConnectWithHelloAsync(host, port, new HelloMessage
        {
            Role = PeerRole.Viewer,
            TargetId = targetId,
            Version = OzekiVersion.Text
        }, ct).ConfigureAwait(false);
        try
        {
            // A null frame means the relay closed the stream.
            var reply = await peer.ReadAsync(ct).ConfigureAwait(false)
                ?? throw new IOException("The relay closed the connection before pairing.");
            // The relay answers Error when it cannot pair, for example when the host is offline. A
            // Hello means the two are paired and the stream is now bridged to the host.
            if (reply.Type == MessageType.Error) throw new InvalidOperationException(reply.As<ErrorMessage>().Message);
            if (reply.Type != MessageType.Hello) throw new InvalidDataException($"Unexpected relay reply {reply.Type}.");
            return peer;
        }
        catch
        {
            await peer.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Registers a host under <paramref name="id"/>; the relay answers only when a viewer pairs.</summary>
    public static Task<PeerConnection> ConnectHostAsync(string host, int port, string id, CancellationToken ct)
        => ConnectWithHelloAsync(host, port, new HelloMessage { Role = PeerRole.Host, Id = id, Version = OzekiVersion.Text }, ct);

    private static async Task<PeerConnection> ConnectWithHelloAsync(string host, int port, HelloMessage hello, CancellationToken ct)
    {
        // Once connected, the peer owns the TcpClient, so disposing the peer on a failed send also
        // closes the socket.
        var peer = await ConnectDirectAsync(host, port, ct).ConfigureAwait(false);
        try
        {
            await peer.SendAsync(MessageType.Hello, hello, ct).ConfigureAwait(false);
            return peer;
        }
        catch
        {
            await peer.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
