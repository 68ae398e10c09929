/*
 * Implements both ends of a TLS-over-TCP rendezvous relay. On the client side, a host registration
 * or a viewer query goes through ConnectWithHelloAsync, which makes a TCP connection, runs the TLS
 * handshake and sends a Hello frame; the caller then reads one reply under a 10-second linked
 * timeout. A registration hands the open connection back to its caller, while a query always
 * closes it. On the server side, Start launches an accept loop, and each client must send a Hello
 * within 15 seconds. Hosts are stored by id and polled every 2 seconds, and a viewer takes its
 * host out of that table before the two streams are pumped into each other. StopAsync cancels the
 * single token source that every server loop shares.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Ozeki.Ext.EvsaZa.Common;
using Ozeki.Ext.EvsaZa.Core;

namespace Ozeki.Ext.EvsaZa.Net;

/// <summary>Client side of the rendezvous relay: registers a host and answers state queries.</summary>
public static class RendezvousClient
{
    /// <summary>Connects to the relay and keeps the registration alive for the host's lifetime.</summary>
    public static async Task<PeerConnection> RegisterHostAsync(
        string rendezvousHost, int rendezvousPort, string id, int directPort,
        string lanAddress, string relayAddress, string hostName,
        CancellationToken ct, bool webRtc = false)
    {
        // Null LAN, relay and host-name values become empty strings, so the Hello always carries
        // non-null text for them.
        HelloMessage hello = new()
        {
            Role = PeerRole.Host,
            Id = id,
            Version = OzekiVersion.Text,
            Platform = "Windows",
            DirectPort = directPort,
            LanAddress = lanAddress ?? string.Empty,
            RelayAddress = relayAddress ?? string.Empty,
            HostName = hostName ?? string.Empty,
            RendezvousHost = rendezvousHost,
            RendezvousPort = rendezvousPort,
            WebRtc = webRtc,
        };

        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // This one limit covers the connect, TLS handshake, Hello send and first reply together.
        // ConnectTcpAsync links its own 10-second limit to this token, so the connect step ends at
        // whichever limit expires first.
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        PeerConnection? peer = null;
        try
        {
            peer = await ConnectWithHelloAsync(rendezvousHost, rendezvousPort, hello, timeout.Token).ConfigureAwait(false);
            // Only one frame is read. A reply that is neither Error nor RendezvousResponse is
            // accepted without checks, and the connection is still returned.
            ProtocolFrame? reply = await peer.ReadAsync(timeout.Token).ConfigureAwait(false);
            if (reply == null)
            {
                throw new IOException("Rendezvous server closed the connection during registration.");
            }
            if (reply.Type == MessageType.Error)
            {
                throw new InvalidOperationException(reply.As<ErrorMessage>().Message);
            }
            if (reply.Type == MessageType.RendezvousResponse)
            {
                RendezvousResponseMessage resp = reply.As<RendezvousResponseMessage>();
                // A RendezvousResponse with Ok false is a refusal; its Error text is used if
                // present, or a generic message otherwise.
                if (!resp.Ok)
                {
                    throw new InvalidOperationException(resp.Error ?? "Rendezvous registration was rejected.");
                }
                Log.Info($"Rendezvous registration acknowledged for {id}.");
            }
            // On success the caller owns the connection and keeps it open for as long as the
            // registration should last; this method does not dispose it.
            return peer;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The exception filter tells this method's own timeout apart from the caller's
            // cancellation. A caller cancel passes through as OperationCanceledException; only the
            // internal 10-second expiry becomes a TimeoutException.
            if (peer != null)
            {
                await peer.DisposeAsync().ConfigureAwait(false);
            }
            throw new TimeoutException("The rendezvous server did not acknowledge registration within 10 seconds");
        }
        catch
        {
            // Any other failure disposes the partly built connection before rethrowing. The
            // TimeoutException thrown by the sibling catch above is not caught here.
            if (peer != null)
            {
                await peer.DisposeAsync().ConfigureAwait(false);
            }
            throw;
        }
    }

    /// <summary>Asks the rendezvous server where a host can be reached.</summary>
    public static async Task<RendezvousResponseMessage> QueryAsync(
        string rendezvousHost, int rendezvousPort, string targetId, CancellationToken ct, string? udpToken = null)
    {
        // A viewer Hello names the wanted host through TargetId, not Id. A null UDP token is sent
        // as an empty string.
        HelloMessage hello = new()
        {
            Role = PeerRole.Viewer,
            TargetId = targetId,
            Version = OzekiVersion.Text,
            Platform = "Windows",
            RendezvousHost = rendezvousHost,
            RendezvousPort = rendezvousPort,
            UdpToken = udpToken ?? string.Empty,
        };
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        PeerConnection? peer = null;
        try
        {
            peer = await ConnectWithHelloAsync(rendezvousHost, rendezvousPort, hello, timeout.Token).ConfigureAwait(false);
            ProtocolFrame? reply = await peer.ReadAsync(timeout.Token).ConfigureAwait(false);
            if (reply == null)
            {
                throw new IOException("Rendezvous server closed the connection before answering.");
            }
            if (reply.Type == MessageType.Error)
            {
                throw new InvalidOperationException(reply.As<ErrorMessage>().Message);
            }
            // Unlike registration, a query demands a RendezvousResponse and rejects any other
            // reply type.
            if (reply.Type != MessageType.RendezvousResponse)
            {
                throw new InvalidDataException($"Unexpected rendezvous reply {reply.Type}.");
            }
            RendezvousResponseMessage response = reply.As<RendezvousResponseMessage>();
            Log.Info($"Rendezvous answer for {targetId}: ok={response.Ok}, strategy={response.Strategy}, " +
                     $"direct={response.PublicAddress}:{response.DirectPort}, relay={response.RelayAddress}.");
            return response;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException("The rendezvous server did not answer within 10 seconds");
        }
        finally
        {
            // The query connection is single use, so the finally block closes it on success,
            // failure and timeout alike.
            if (peer != null)
            {
                await peer.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Splits "host:port" syntax; IPv6 endpoints must be bracketed — "[::1]:35800". The port must be
    /// between 1 and 65535.
    /// </summary>
    public static bool TryParseEndpoint(string? text, out string host, out int port)
    {
        // Both outputs are reset first. On the bracketed path, host is assigned before the port is
        // checked, so a false result can leave host set.
        host = string.Empty;
        port = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        string source = text.Trim();
        if (source.StartsWith('['))
        {
            int closing = source.IndexOf(']');
            // A value of -1 (no closing bracket) and a value of 1 (empty "[]") are both rejected.
            if (closing <= 1)
            {
                return false;
            }
            host = source.Substring(1, closing - 1);
            // The colon must come right after the bracket, so "[::1]" with no port returns false.
            if (closing + 1 >= source.Length || source[closing + 1] != ':')
            {
                return false;
            }
            // For "[::1]:35800", closing is 4, host becomes "::1", and the port is parsed from
            // index 6 as 35800. Empty or non-numeric port text fails TryParse.
            return int.TryParse(source.AsSpan(closing + 2), out port) && port > 0 && port <= 65535;
        }
        int colon = source.LastIndexOf(':');
        // A colon at index 0 means an empty host, a missing colon gives -1, and a trailing colon
        // means an empty port; all three fail.
        if (colon <= 0 || colon == source.Length - 1)
        {
            return false;
        }
        host = source.Substring(0, colon).Trim();
        return host.Length > 0 && int.TryParse(source.AsSpan(colon + 1), out port) && port > 0 && port <= 65535;
    }

    /// <summary>Best-effort LAN IPv4 discovery for reporting in registrations.</summary>
    public static string GetLocalIPv4()
    {
        try
        {
            using Socket socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Connecting a UDP socket sends no packet. It only makes the OS pick a route and a
            // local address, which LocalEndPoint then reports.
            socket.Connect(new IPEndPoint(IPAddress.Parse("8.8.8.8"), 65530));
            if (socket.LocalEndPoint is IPEndPoint endpoint)
            {
                return endpoint.Address.ToString();
            }
        }
        catch (Exception ex)
        {
            Log.Debug("LAN address detection failed: " + ex.Message);
        }
        try
        {
            // As a fallback, the first non-loopback IPv4 address that DNS resolves for this
            // machine's own name is used.
            foreach (IPAddress address in Dns.GetHostAddresses(Dns.GetHostName()))
            {
                if (address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address))
                {
                    return address.ToString();
                }
            }
        }
        catch (Exception ex)
        {
            Log.Debug("LAN address fallback failed: " + ex.Message);
        }
        // When both methods fail, the empty string is returned, which RegisterHostAsync also
        // accepts as a LAN address.
        return string.Empty;
    }

    private static async Task<PeerConnection> ConnectWithHelloAsync(
        string host, int port, HelloMessage hello, CancellationToken ct)
    {
        TcpClient client = await ConnectTcpAsync(host, port, ct).ConfigureAwait(false);
        try
        {
            SslStream stream = await Tls.ConnectAsync(client, host, ct).ConfigureAwait(false);
            PeerConnection peer = new(stream, client);
            // Hello is always the first frame on a rendezvous connection; the server closes any
            // connection whose first frame is something else.
            await peer.SendAsync(MessageType.Hello, hello, ct).ConfigureAwait(false);
            Log.Info($"Rendezvous connection to {host}:{port} established as {hello.Role}.");
            return peer;
        }
        catch
        {
            // If TLS setup or the Hello send fails, only the TcpClient is disposed here before the
            // error is rethrown.
            client.Dispose();
            throw;
        }
    }

    private static async Task<TcpClient> ConnectTcpAsync(string host, int port, CancellationToken ct)
    {
        // Nagle's algorithm is turned off and both socket buffers are set to 256 KiB.
        TcpClient client = new()
        {
            NoDelay = true,
            ReceiveBufferSize = 256 * 1024,
            SendBufferSize = 256 * 1024,
        };
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            // If this connect is cancelled or fails, the client is disposed before the exception
            // propagates.
            await client.ConnectAsync(host, port, timeout.Token).ConfigureAwait(false);
        }
        catch
        {
            client.Dispose();
            throw;
        }
        return client;
    }
}

/// <summary>
/// TCP rendezvous relay. Hosts register under their id; viewers asking for that id are paired and the
/// two TCP streams are blindly bridged, so the relay needs no knowledge of EvsaZa specifics.
/// </summary>
public sealed class RendezvousServer : IAsyncDisposable
{
    /// <summary>
    /// Host ids are compared ordinally and map to one live connection each, so a newer registration
    /// under the same id replaces the older one.
    /// </summary>
    private readonly ConcurrentDictionary<string, PeerConnection> _hosts = new(StringComparer.Ordinal);
    /// <summary>
    /// The accept loop, client handlers, registration loops and bridges all share this token;
    /// StopAsync cancels it once.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private TcpListener? _listener;
    private Task? _acceptLoop;

    /// <summary>
    /// The port is read back from the listener, so Start(0) reports the port the OS actually chose.
    /// </summary>
    public int Port { get; private set; }

    /// <summary>Address actually bound; "0.0.0.0" means all interfaces.</summary>
    public string BoundAddress { get; private set; } = "0.0.0.0";

    /// <summary>Number of hosts currently registered with the relay.</summary>
    public int RegisteredHostCount => _hosts.Count;

    public event Action<string>? Log;

    public void Start(int port, string address = "0.0.0.0")
    {
        // Start works only once. StopAsync does not clear _listener, so a stopped server cannot be
        // started again.
        if (_listener != null)
        {
            throw new InvalidOperationException("Relay server is already running.");
        }
        IPAddress bind = address == "0.0.0.0" || address == "*" ? IPAddress.Any : IPAddress.Parse(address);
        _listener = new TcpListener(bind, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        BoundAddress = address;
        // The loop is not awaited here; StopAsync awaits it later.
        _acceptLoop = AcceptLoopAsync(_cts.Token);
        Report($"Relay listening on {address}:{Port}");
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener!.AcceptTcpClientAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancelling the shared token ends the pending accept this way. After StopAsync
                // stops the listener, other accept errors lead back to the while check, which then
                // exits.
                break;
            }
            catch (Exception ex)
            {
                Report("Relay accept error: " + ex.Message);
                continue;
            }
            // Each client is handled in the background, so a slow handshake does not hold up later
            // accepts. Handler errors are caught inside HandleClientAsync.
            _ = Task.Run(() => HandleClientAsync(client, ct), ct);
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
    {
        PeerConnection? peer = null;
        try
        {
            Configure(client);
            SslStream stream = await Tls.AcceptAsync(client, ct).ConfigureAwait(false);
            peer = new PeerConnection(stream, client);
            using CancellationTokenSource handshakeTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 15-second limit applies only to reading the Hello; the TLS handshake above is
            // bounded by the server token alone.
            handshakeTimeout.CancelAfter(TimeSpan.FromSeconds(15));
            ProtocolFrame? hello = await peer.ReadAsync(handshakeTimeout.Token).ConfigureAwait(false);
            // A closed stream or a first frame that is not Hello ends the connection without any
            // reply.
            if (hello == null || hello.Type != MessageType.Hello)
            {
                await peer.DisposeAsync().ConfigureAwait(false);
                return;
            }
            HelloMessage message = hello.As<HelloMessage>();
            // Any role other than Host is treated as a viewer.
            if (message.Role == PeerRole.Host)
            {
                await RegisterHostAsync(peer, message, ct).ConfigureAwait(false);
            }
            else
            {
                await PairViewerAsync(peer, message, ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            Report("Relay connection failed: " + ex.Message);
            if (peer != null)
            {
                await peer.DisposeAsync().ConfigureAwait(false);
            }
            else
            {
                client.Dispose();
            }
        }
    }

    private async Task RegisterHostAsync(PeerConnection peer, HelloMessage hello, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(hello.Id))
        {
            await peer.SendErrorAsync("Host id is required.", ct).ConfigureAwait(false);
            await peer.DisposeAsync().ConfigureAwait(false);
            return;
        }
        // The older connection for this id is closed. Its own polling loop then sees on its next
        // tick that the entry no longer points to it, and returns.
        if (_hosts.TryRemove(hello.Id, out PeerConnection? previous))
        {
            await previous.DisposeAsync().ConfigureAwait(false);
        }
        _hosts[hello.Id] = peer;
        Report($"Host {hello.Id} registered from {peer.RemoteEndPoint}");
        // Keep the registration open until the host disconnects; detect its half of the connection.
        while (!ct.IsCancellationRequested)
        {
            // When the server stops, Task.Delay throws OperationCanceledException.
            // HandleClientAsync catches it, reports it and disposes this peer.
            await Task.Delay(2000, ct).ConfigureAwait(false);
            // If the entry is missing or holds another connection, a viewer has taken this host or
            // a newer registration has replaced it. That path now owns the connection, so this
            // loop returns without disposing it.
            if (!_hosts.TryGetValue(hello.Id, out PeerConnection? current) || !ReferenceEquals(current, peer))
            {
                return;
            }
            if (!IsSocketAlive(peer))
            {
                _hosts.TryRemove(hello.Id, out _);
                await peer.DisposeAsync().ConfigureAwait(false);
                Report($"Host {hello.Id} disconnected from relay.");
                return;
            }
        }
    }

    private async Task PairViewerAsync(PeerConnection viewer, HelloMessage hello, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(hello.TargetId))
        {
            await viewer.SendErrorAsync("Viewer must provide a target id.", ct).ConfigureAwait(false);
            await viewer.DisposeAsync().ConfigureAwait(false);
            return;
        }
        // TryRemove makes pairing exclusive: a registered host connection goes to at most one
        // viewer, and the host must register again to be reachable afterwards.
        if (!_hosts.TryRemove(hello.TargetId, out PeerConnection? host))
        {
            await viewer.SendErrorAsync($"Host {hello.TargetId} is offline.", ct).ConfigureAwait(false);
            await viewer.DisposeAsync().ConfigureAwait(false);
            Report($"Viewer {hello.TargetId} requested, but host is offline.");
            return;
        }
        Report($"Bridging viewer to host {hello.TargetId}.");
        try
        {
            // Both sides receive the same Hello, with the Host role and the viewer's Web flag.
            // After that the relay copies raw bytes and reads no more frames.
            await host.SendAsync(MessageType.Hello, new HelloMessage
            {
                Role = PeerRole.Host,
                Id = hello.TargetId,
                TargetId = hello.TargetId,
                Version = OzekiVersion.Text,
                Web = hello.Web,
            }, ct).ConfigureAwait(false);
            await viewer.SendAsync(MessageType.Hello, new HelloMessage
            {
                Role = PeerRole.Host,
                Id = hello.TargetId,
                TargetId = hello.TargetId,
                Version = OzekiVersion.Text,
                Web = hello.Web,
            }, ct).ConfigureAwait(false);
            await BridgeAsync(host, viewer, ct).ConfigureAwait(false);
        }
        finally
        {
            // Both connections are disposed however the bridge ends; the host is already gone from
            // _hosts.
            await host.DisposeAsync().ConfigureAwait(false);
            await viewer.DisposeAsync().ConfigureAwait(false);
            Report($"Bridge for host {hello.TargetId} closed.");
        }
    }

    private static async Task BridgeAsync(PeerConnection host, PeerConnection viewer, CancellationToken ct)
    {
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Task up = PumpAsync(host.Stream, viewer.Stream, linked.Token);
        Task down = PumpAsync(viewer.Stream, host.Stream, linked.Token);
        // Whichever direction ends first, by end of stream, error or cancellation, cancels the
        // linked token so the other direction stops too.
        await Task.WhenAny(up, down).ConfigureAwait(false);
        linked.Cancel();
        try
        {
            // Errors from either pump are ignored here; PumpAsync already swallows its own.
            await Task.WhenAll(up, down).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    private static async Task PumpAsync(Stream source, Stream destination, CancellationToken ct)
    {
        // Each direction uses its own 64 KiB buffer.
        byte[] buffer = new byte[64 * 1024];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                int read = await source.ReadAsync(buffer, ct).ConfigureAwait(false);
                // A read of zero means the source has closed, which ends this direction.
                if (read <= 0)
                {
                    break;
                }
                await destination.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                // Each chunk is flushed before the next read, so relayed data is not held back
                // waiting for more bytes.
                await destination.FlushAsync(ct).ConfigureAwait(false);
            }
        }
        catch
        {
        }
    }

    private static bool IsSocketAlive(PeerConnection peer)
    {
        try
        {
            Socket? socket = peer.TcpClient?.Client;
            if (socket == null)
            {
                return false;
            }
            // Poll with a zero timeout returns true if data is waiting or if the connection was
            // closed. A readable socket with nothing available is taken as closed, while an idle
            // open socket polls false and counts as alive.
            bool readable = socket.Poll(0, SelectMode.SelectRead);
            return !readable || socket.Available != 0;
        }
        catch
        {
            // Any exception, such as one from a socket that is already disposed, counts the host
            // as gone.
            return false;
        }
    }

    private static void Configure(TcpClient client)
    {
        client.NoDelay = true;
        client.ReceiveBufferSize = 256 * 1024;
        client.SendBufferSize = 256 * 1024;
        // TCP keep-alive lets the OS detect dead peers on idle registrations that are only polled.
        client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
    }

    private void Report(string message)
    {
        // The namespace-qualified name is used because this class's Log event hides the shared
        // logger.
        Core.Log.Info("Relay: " + message);
        Log?.Invoke(message);
    }

    public async Task StopAsync()
    {
        // The cancelled token acts as the stopped flag, so later calls return at once.
        if (_cts.IsCancellationRequested)
        {
            return;
        }
        _cts.Cancel();
        // The token is cancelled before the listener stops so the accept loop exits instead of
        // retrying. Bridged pairs are no longer in _hosts and end through that same token.
        _listener?.Stop();
        foreach (PeerConnection host in _hosts.Values)
        {
            await host.DisposeAsync().ConfigureAwait(false);
        }
        _hosts.Clear();
        if (_acceptLoop != null)
        {
            try
            {
                // The accept loop's result is awaited only so that it finishes before "stopped" is
                // reported; its errors are ignored.
                await _acceptLoop.ConfigureAwait(false);
            }
            catch
            {
            }
        }
        Report("Relay stopped.");
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        // The token source is disposed only after StopAsync has cancelled it and the accept loop
        // has ended.
        _cts.Dispose();
    }
}
