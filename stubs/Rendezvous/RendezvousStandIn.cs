// Stand-in for the hosted rendezvous service that RendezvousClient and UdpPunch talk to (not the relay:
// that is the library's own RendezvousServer). Built from the library's own Tls, PeerConnection,
// messages and UdpPunch helpers; binds 127.0.0.1 only.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Ozeki.Ext.EvsaZa.Common;
using Ozeki.Ext.EvsaZa.Core;
using Ozeki.Ext.EvsaZa.Net;

namespace Rendezvous;

/// <summary>
/// Answers UDP probes with the observed endpoint, keeps registered hosts on their TCP connection,
/// and tells a viewer where its host is, asking the host to punch toward the viewer's UDP endpoint
/// when both probed.
/// </summary>
public sealed class RendezvousStandIn : IAsyncDisposable
{
    private readonly CancellationTokenSource _cts = new();
    private readonly ConcurrentDictionary<string, Registration> _hosts = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<(string Kind, string Key), IPEndPoint> _probes = new();
    private readonly List<Task> _loops = new();
    private TcpListener? _listener;
    private Socket? _udp;

    /// <summary>The bound port, TCP and UDP.</summary>
    public int Port { get; private set; }

    public event Action<string>? Log;

    /// <summary>Listens on 127.0.0.1:<paramref name="port"/> (0 = any free port); <paramref name="udp"/> false leaves UDP off.</summary>
    public void Start(int port, bool udp = true)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        if (udp)
        {
            _udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            _udp.Bind(new IPEndPoint(IPAddress.Loopback, Port));
            _loops.Add(UdpLoopAsync(_udp, _cts.Token));
        }
        _loops.Add(AcceptLoopAsync(_cts.Token));
        Report($"Rendezvous stand-in listening on 127.0.0.1:{Port} ({(udp ? "TCP and UDP" : "TCP only")}).");
    }

    private async Task UdpLoopAsync(Socket socket, CancellationToken ct)
    {
        var buffer = new byte[512];
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var result = await socket.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), ct);
                var observed = (IPEndPoint)result.RemoteEndPoint;
                if (!UdpPunch.TryParseProbe(Encoding.ASCII.GetString(buffer, 0, result.ReceivedBytes), out var kind, out var key)) continue;
                _probes[(kind, key)] = observed;
                await socket.SendToAsync(UdpPunch.BuildProbeReply(observed), SocketFlags.None, observed, ct);
                Report($"UDP probe from {kind} {key} at {observed}.");
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { }
        }
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener!.AcceptTcpClientAsync(ct); }
            catch (Exception) { break; }
            _ = Task.Run(() => HandleAsync(client, ct));
        }
    }

    private async Task HandleAsync(TcpClient client, CancellationToken ct)
    {
        PeerConnection? peer = null;
        try
        {
            var observed = (IPEndPoint)client.Client.RemoteEndPoint!;
            peer = new PeerConnection(await Tls.AcceptAsync(client, ct), client);
            var frame = await peer.ReadAsync(ct);
            if (frame?.Type != MessageType.Hello) return;
            var hello = frame.As<HelloMessage>();
            if (hello.Role == PeerRole.Host) await ServeHostAsync(peer, hello, observed, ct);
            else await AnswerViewerAsync(peer, hello, ct);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            Report("Connection failed: " + ex.Message);
        }
        finally
        {
            if (peer is not null) await peer.DisposeAsync();
            else client.Dispose();
        }
    }

    /// <summary>Registers the host under its ID and holds the connection until it closes.</summary>
    private async Task ServeHostAsync(PeerConnection peer, HelloMessage hello, IPEndPoint observed, CancellationToken ct)
    {
        var registration = new Registration(hello, observed.Address.ToString(), peer);
        _hosts[hello.Id] = registration;
        try
        {
            await peer.SendAsync(MessageType.RendezvousResponse, new RendezvousResponseMessage { Ok = true }, ct);
            Report($"Host {hello.Id} ({hello.HostName}) registered from {observed}, direct port {hello.DirectPort}.");
            while (await peer.ReadAsync(ct) is not null) { }
        }
        finally
        {
            if (_hosts.TryRemove(new KeyValuePair<string, Registration>(hello.Id, registration)))
                Report($"Host {hello.Id} unregistered.");
        }
    }

    /// <summary>Tells a viewer where its host is; with both UDP probes known, first asks the host to punch.</summary>
    private async Task AnswerViewerAsync(PeerConnection peer, HelloMessage hello, CancellationToken ct)
    {
        if (!_hosts.TryGetValue(hello.TargetId, out var host))
        {
            Report($"Viewer asked for {hello.TargetId}, which is not registered.");
            await peer.SendAsync(MessageType.RendezvousResponse, new RendezvousResponseMessage
            {
                Ok = false,
                Error = $"Host {hello.TargetId} is not registered."
            }, ct);
            return;
        }
        var response = new RendezvousResponseMessage
        {
            Ok = true,
            Strategy = "direct",
            PublicAddress = host.PublicAddress,
            DirectPort = host.Hello.DirectPort,
            LanAddress = host.Hello.LanAddress,
            RelayAddress = host.Hello.RelayAddress,
            WebRtc = host.Hello.WebRtc
        };
        if (hello.UdpToken.Length > 0 && _probes.TryRemove(("viewer", hello.UdpToken), out var viewerUdp)
            && _probes.TryGetValue(("host", hello.TargetId), out var hostUdp))
        {
            response.SessionId = UdpPunch.NewSessionId();
            response.UdpAddress = hostUdp.Address.ToString();
            response.UdpPort = hostUdp.Port;
            await host.Peer.SendAsync(MessageType.PunchRequest, new PunchRequestMessage
            {
                SessionId = response.SessionId,
                Address = viewerUdp.Address.ToString(),
                Port = viewerUdp.Port
            }, ct);
            Report($"Asked host {hello.TargetId} to punch toward {viewerUdp} (session {response.SessionId}).");
        }
        await peer.SendAsync(MessageType.RendezvousResponse, response, ct);
        Report($"Viewer sent to host {hello.TargetId} at {response.PublicAddress}:{response.DirectPort}" +
               (response.SessionId.Length > 0 ? $", UDP {response.UdpAddress}:{response.UdpPort}." : "."));
    }

    private void Report(string message) => Log?.Invoke(message);

    public async ValueTask DisposeAsync()
    {
        if (_cts.IsCancellationRequested) return;
        _cts.Cancel();
        _listener?.Stop();
        _udp?.Dispose();
        foreach (var host in _hosts.Values) await host.Peer.DisposeAsync();
        try { await Task.WhenAll(_loops); } catch { }
        _cts.Dispose();
    }

    private sealed record Registration(HelloMessage Hello, string PublicAddress, PeerConnection Peer);
}
