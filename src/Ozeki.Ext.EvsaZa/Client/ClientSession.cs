/*
 * Connects a viewer to a remote host and then runs the session. ConnectAsync creates the instance
 * and runs ConnectCoreAsync, which tries these paths in order: a literal ip:port target over TCP,
 * a UDP hole punch carrying TLS, the public and LAN TCP endpoints from the rendezvous reply, and
 * finally a relay. It then performs the login exchange on whichever PeerConnection succeeded.
 * After login a background read loop dispatches incoming messages to events, the audio player, the
 * clipboard watcher, the port forwarder, the file transfer client and any pending shell requests.
 * DisposeAsync sends a best-effort disconnect, cancels the shared token and tears the components
 * down in a fixed order.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Ozeki.Ext.EvsaZa.Audio;
using Ozeki.Ext.EvsaZa.Clipboard;
using Ozeki.Ext.EvsaZa.Common;
using Ozeki.Ext.EvsaZa.Core;
using Ozeki.Ext.EvsaZa.FileTransfer;
using Ozeki.Ext.EvsaZa.Net;
using Ozeki.Ext.EvsaZa.PortForward;

namespace Ozeki.Ext.EvsaZa.Client;

/// <summary>
/// Owns every connection resource it creates. If ConnectAsync fails, the partly built instance is
/// disposed, so callers only ever receive sessions that completed login.
/// </summary>
public sealed class ClientSession : IAsyncDisposable
{
    /// <summary>
    /// Cancelled once, in DisposeAsync. This stops the read loop, the UDP receive loop and the
    /// fire-and-forget sends that pass this token.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private readonly EvsaZaSettings _settings;
    /// <summary>
    /// Serialises the SendTo calls that the UDP stream's send callback makes on the shared probe
    /// socket.
    /// </summary>
    private readonly object _udpSendSync = new();
    /// <summary>
    /// Pending shell commands keyed by request id. SendShellCommandAsync adds and removes entries,
    /// the read loop completes them on ShellResponse, and FailPendingShellRequests faults whatever
    /// remains when the session ends.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<ShellResponseMessage>> _shellRequests = new();
    /// <summary>
    /// _peer is the logical connection that all messages use. _transport holds the relay connection
    /// beneath it when the relay path wins, and the two are disposed separately.
    /// </summary>
    private PeerConnection? _peer;
    private PeerConnection? _transport;
    /// <summary>
    /// Set only when the UDP hole punch succeeds. _udpProbe is kept alongside it because the stream
    /// sends and receives through the probe's socket.
    /// </summary>
    private UdpReliableStream? _udpStream;
    private UdpProbeResult? _udpProbe;
    private FileTransferClient? _files;
    private PortForwardClient? _forward;
    private AudioPlayer? _player;
    private ClipboardWatcher? _clipboard;
    /// <summary>
    /// The read loop task. During disposal it is awaited for up to two seconds before the peer it
    /// reads from is disposed.
    /// </summary>
    private Task? _readLoop;
    /// <summary>
    /// Holds 0 or 1. The Interlocked.Exchange on it lets DisposeAsync run its body only once.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Monitor index stamped onto every mouse message. It starts at the primary monitor reported at
    /// login.
    /// </summary>
    private int _selectedMonitor;
    /// <summary>
    /// Written atomically by PingAsync with the ticks placed in the outgoing ping.
    /// </summary>
    private long _lastPingTicks;

    /// <summary>
    /// True from the start of connection setup until the first screen frame arrives. While set, the
    /// read loop and SendAsync trace non-bulk messages. It is volatile because the read loop clears
    /// it on another thread.
    /// </summary>
    private volatile bool _setupTrace = false;

    /// <summary>
    /// Handlers run on the thread that produced the data, so most of these fire from the background
    /// read loop.
    /// </summary>
    public event Action<CapturedFrame>? FrameReceived;
    public event Action<AudioPacket>? AudioReceived;
    public event Action<ClipboardMessage>? ClipboardReceived;
    public event Action<WhiteboardMessage>? WhiteboardReceived;
    public event Action<LoginResponseMessage>? Connected;
    public event Action<ConnectionState>? StateChanged;
    public event Action<string>? Log;
    public event Action<string>? HostError;
    public event Action<TransferProgress>? TransferProgress;
    public event Action<ShellResponseMessage>? ShellResponseReceived;
    public event Action<long>? LatencyUpdated;
    
    public string TargetId { get; }
    /// <summary>
    /// A display label set by whichever connection path succeeded. It is also the last-resort value
    /// of PeerLabel.
    /// </summary>
    public string Transport { get; private set; } = "Unknown";
    public LoginResponseMessage? Handshake { get; private set; }
    public IReadOnlyList<MonitorDescriptor> Monitors => Handshake?.Monitors ?? Array.Empty<MonitorDescriptor>();
    public ConnectionState State { get; private set; }
    /// <summary>
    /// Requires both the logical state and a live peer. After the peer drops, State can still read
    /// Connected until the read loop's finally block sets Disconnected.
    /// </summary>
    public bool IsConnected => State == ConnectionState.Connected && _peer?.IsConnected == true;
    public int SelectedMonitor => _selectedMonitor;
    public AudioPlayer? Audio => _player;

    /// <summary>
    /// Uses the first description available: the peer's remote endpoint, then the UDP stream
    /// endpoint with a udp prefix, then the relay endpoint with a relay prefix, and finally the
    /// transport label.
    /// </summary>
    private string PeerLabel =>
        _peer?.RemoteEndPoint?.ToString()
        ?? (_udpStream is not null ? $"udp {_udpStream.RemoteEndPoint}" : null)
        ?? (_transport?.RemoteEndPoint is not null ? $"relay {_transport.RemoteEndPoint}" : null)
        ?? Transport;

    private string PeerHost => HostOnly(PeerLabel);

    private static string HostOnly(string? endpoint)
    {
        var value = (endpoint ?? string.Empty).Trim();
        if (value.Length == 0) return "host";
        if (value.StartsWith("udp ", StringComparison.OrdinalIgnoreCase)) value = value[4..].Trim();
        else if (value.StartsWith("relay ", StringComparison.OrdinalIgnoreCase)) value = value[6..].Trim();
        // Bracketed IPv6 is handled first because the address itself contains colons. A value with
        // no closing bracket falls through to the last-colon split.
        if (value.StartsWith('['))
        {
            var close = value.IndexOf(']');
            if (close > 0) return value[1..close];
        }
        // Splits at the last colon, so "example.host:5900" yields "example.host". A value with no
        // colon, or with a colon only at index 0, is returned unchanged.
        var separator = value.LastIndexOf(':');
        return separator <= 0 ? value : value[..separator];
    }

    /// <summary>
    /// Trace lines use -&gt; for outgoing steps and &lt;- for incoming ones, and show only the host
    /// part of the endpoint.
    /// </summary>
    private void TraceOut(string host, string message) => Report($"-> {HostOnly(host)} [{message}]");
    private void TraceIn(string host, string message) => Report($"<- {HostOnly(host)} [{message}]");

    /// <summary>
    /// Negative indices are ignored. An index beyond the monitor list is accepted as given.
    /// </summary>
    public void SelectMonitor(int index) { if (index >= 0) _selectedMonitor = index; }

    private ClientSession(EvsaZaSettings settings, string targetId)
    { _settings = settings; TargetId = targetId; }

    /// <summary>
    /// Attaches the optional progress callback before connecting so that setup trace lines reach
    /// it. On any failure, including cancellation, the half-built session is disposed, disposal
    /// errors are swallowed, and the original exception is rethrown.
    /// </summary>
    public static async Task<ClientSession> ConnectAsync(EvsaZaSettings settings, string targetId, string password,
        string? relayHost = null, int? relayPort = null, string? twoFactorCode = null, CancellationToken ct = default,
        Action<string>? progress = null)
    {
        var session = new ClientSession(settings, targetId);
        if (progress is not null) session.Log += progress;
        try { await session.ConnectCoreAsync(password, relayHost, relayPort, twoFactorCode, ct).ConfigureAwait(false); return session; }
        catch { try { await session.DisposeAsync().ConfigureAwait(false); } catch { } throw; }
    }

    private async Task ConnectCoreAsync(string password, string? relayHost, int? relayPort, string? twoFactorCode, CancellationToken ct)
    {
        // Turns setup tracing on. It stays on until the read loop sees the first Frame message.
        _setupTrace = true;
        SetState(ConnectionState.Connecting);
        Report($"Attempt: target {TargetId} " +
               $"(rendezvous={(string.IsNullOrWhiteSpace(_settings.RendezvousAddress) ? "off" : _settings.RendezvousAddress)}, " +
               $"relay={_settings.ConnectionAddress}, udp={(_settings.UseRendezvous ? "enabled" : "disabled")}).");
        // Explicit relay arguments override the settings. This is the relay used when the
        // rendezvous reply supplies none.
        var host = relayHost ?? _settings.RelayHost;
        var port = relayPort ?? _settings.RelayPort;
        var request = new LoginRequestMessage
        {
            Id = _settings.Id,
            Password = password,
            ClientName = _settings.DisplayName,
            Version = OzekiVersion.Text,
            TwoFactorCode = twoFactorCode,
            RequestAudio = _settings.EnableAudio,
            RequestClipboard = _settings.EnableClipboard
        };
        // Stays null until some path succeeds. Each later path runs only while it is still null.
        PeerConnection? peer = null;

        // Use the configured signaling and relay addresses exactly as entered. UDP hole punching
        // uses the same host for control and candidate exchange.
        if (TryParseDirectEndpoint(TargetId, out var directHost, out var directPort))
        {
            // A literal ip:port target skips rendezvous, UDP and relay entirely. Failure here,
            // including the eight-second timeout, is not caught and propagates out of
            // ConnectAsync.
            TraceOut(directHost, $"TCP direct :{directPort}");
            // Linked to the caller's token, so either the caller or the timeout can cancel the
            // dial.
            using var directTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            directTimeout.CancelAfter(TimeSpan.FromSeconds(8));
            peer = await RelayClient.ConnectDirectAsync(directHost, directPort, directTimeout.Token).ConfigureAwait(false);
            Transport = "Direct";
            TraceIn(directHost, $"TCP direct TLS established from {peer.RemoteEndPoint}");
        }
        else
        {
            // One signaling exchange for UDP hole punching. Bind a local UDP endpoint
            // first, then report its public observed address; simultaneous probes punch outbound
            // mappings on both NATs without opening an inbound firewall rule.
            RendezvousResponseMessage? rendezvous = null;
            UdpProbeResult? udpProbe = null;
            // An empty token means the rendezvous query is sent without a UDP probe token.
            var udpToken = string.Empty;
            if (_settings.UseRendezvous && !string.IsNullOrWhiteSpace(_settings.RendezvousHost))
            {
                // The same token is passed to the rendezvous query below, pairing the probe with
                // that query.
                udpToken = UdpPunch.NewToken();
                TraceOut(_settings.RendezvousHost, $"UDP probe :{_settings.RendezvousPort} token={udpToken}");
                udpProbe = await UdpPunch.ProbeAsync(
                    _settings.RendezvousHost,
                    _settings.RendezvousPort,
                    "viewer",
                    udpToken,
                    ct).ConfigureAwait(false);
                // A null probe result is treated as no response. Clearing the token makes the
                // rendezvous query go out with no UDP token.
                if (udpProbe is null)
                {
                    udpToken = string.Empty;
                    TraceIn(_settings.RendezvousHost, "UDP probe no response; UDP hole punch unavailable");
                }
                else
                    TraceIn(_settings.RendezvousHost, $"UDP probe observed {udpProbe.ObservedEndPoint}");
                // Cancellation by the caller propagates. Any other rendezvous failure discards the
                // probe and leaves rendezvous null, which skips every rendezvous-based path and
                // goes straight to the relay fallback with the configured relay.
                try { rendezvous = await QueryRendezvousAsync(TargetId, ct, udpToken).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    TraceIn(_settings.RendezvousHost, "rendezvous failed: " + ex.Message);
                    Report($"Rendezvous query failed: {ex.Message}. " + $"Trying configured relay {host}:{port}.");
                    udpProbe?.Dispose();
                    udpProbe = null;
                    udpToken = string.Empty;
                }
            }

            // Try the verified UDP endpoint that was already exercised from this local socket.
            // The shared reliable UDP tunnel then carries TLS. If any UDP setup step fails, close
            // the reusable socket and continue through the existing TCP/punch/LAN/relay paths.
            if (udpProbe is not null && rendezvous is not null
                && rendezvous.Ok
                && UdpPunch.TryParseSessionId(rendezvous.SessionId, out var udpSession)
                && IPAddress.TryParse(rendezvous.UdpAddress, out var udpAddress)
                && rendezvous.UdpPort is > 0 and <= 65535)
            {
                // This UDP path needs the probe socket, an Ok reply, a parsable session id, a
                // literal IP in UdpAddress and a port from 1 to 65535. Host names are not resolved
                // here.
                var udpRemote = new IPEndPoint(udpAddress, rendezvous.UdpPort);
                // Reuses the socket that performed the probe, so datagrams leave from the same
                // local port the rendezvous server observed.
                var udpSocket = udpProbe.Socket;
                UdpReliableStream? udpStream = null;
                try
                {
                    var udpHost = udpRemote.Address.ToString();
                    TraceOut(udpHost, $"UDP punch {udpRemote} session={rendezvous.SessionId}");
                    // The stream's outgoing packets go through this callback to the fixed remote
                    // endpoint while holding the send lock.
                    udpStream = UdpReliableStream.CreateClient(udpSession, udpRemote, packet =>
                    {
                        lock (_udpSendSync)
                            udpSocket.SendTo(packet, SocketFlags.None, udpRemote);
                    });
                    // The receive loop starts before the handshake wait because the handshake
                    // reply arrives through it. It runs on the session token rather than ct, so it
                    // keeps running after setup.
                    _ = Task.Run(() => UdpReceiveLoopAsync(udpSocket, udpStream, _cts.Token), _cts.Token);
                    // Allows four seconds for the UDP handshake, then ten more for TLS over the
                    // reliable stream. Both limits are also bounded by the caller's token.
                    await udpStream.WaitForHandshakeAsync(TimeSpan.FromSeconds(4), ct).ConfigureAwait(false);
                    TraceIn(udpHost, $"UDP punch handshake from {udpRemote} observed={udpProbe.ObservedEndPoint}");
                    using var udpTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    udpTimeout.CancelAfter(TimeSpan.FromSeconds(10));
                    TraceOut(udpHost, $"TLS over UDP host={TargetId} endpoint={udpRemote}");
                    // TargetId is passed as the TLS host name, the same as on the relay path.
                    var stream = await Tls.ConnectOverStreamAsync(udpStream, TargetId, udpTimeout.Token).ConfigureAwait(false);
                    TraceIn(udpHost, $"TLS over UDP established {udpRemote}");
                    peer = new PeerConnection(stream);
                    // Ownership moves into the fields. Nulling the locals stops the catch and
                    // finally blocks from disposing the stream and socket that are now in use.
                    _udpStream = udpStream;
                    _udpProbe = udpProbe;
                    udpStream = null;
                    udpProbe = null;
                    Transport = "Direct (UDP hole punch)";
                    Report("UDP hole-punch connection established.");
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    // Only non-cancellation failures fall back to TCP. If the caller cancelled,
                    // the exception escapes and ConnectAsync disposes the session.
                    Report("UDP hole punch failed: " + ex.Message + ". Trying TCP direct, then relay.");
                    if (udpStream is not null) await udpStream.DisposeAsync().ConfigureAwait(false);
                }
                finally
                {
                    // Runs on both success and failure. On success the local is already null, so
                    // the probe is closed here only after a failed attempt.
                    udpProbe?.Dispose();
                    udpProbe = null;
                }
            }
            else
            {
                // The probe is not needed when the UDP path is not attempted.
                udpProbe?.Dispose();
                udpProbe = null;
            }

            // Try the observed public TCP endpoint. This is a best-effort hole punch: if dialing fails (remote
            // firewall, a symmetric NAT with a closed session, ICMP unreachable) we fall back to the relay.
            if (peer is null && rendezvous is not null && rendezvous.Ok
                && rendezvous.Strategy.Equals("direct", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(rendezvous.PublicAddress)
                && rendezvous.DirectPort is > 0 and <= 65535)
            {
                // Tried only when the rendezvous reply chose the direct strategy and gave a public
                // address and a valid port. Six seconds bound the dial.
                try
                {
                    TraceOut(rendezvous.PublicAddress, $"TCP punch :{rendezvous.DirectPort}");
                    using var directTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    directTimeout.CancelAfter(TimeSpan.FromSeconds(6));
                    peer = await RelayClient.ConnectDirectAsync(rendezvous.PublicAddress, rendezvous.DirectPort, directTimeout.Token).ConfigureAwait(false);
                    Transport = "Direct (hole punch)";
                    TraceIn(rendezvous.PublicAddress, $"TCP punch TLS established from {peer.RemoteEndPoint}");
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    // The failure is reported and peer stays null, so the LAN and relay steps
                    // still run.
                    Report($"Direct attempt to {rendezvous.PublicAddress}:{rendezvous.DirectPort} failed: " +
                           ex.Message + ". Falling back to relay.");
                }
            }

            // Try the LAN rendezvous address. Ignore a null address and an exact
            // PublicAddress duplicate; otherwise this is just another best-effort TCP dial before
            // falling back to the relay path.
            if (peer is null && rendezvous is not null && rendezvous.Ok
                && !string.IsNullOrWhiteSpace(rendezvous.LanAddress)
                && rendezvous.DirectPort is > 0 and <= 65535
                && !string.Equals(rendezvous.LanAddress, rendezvous.PublicAddress, StringComparison.OrdinalIgnoreCase))
            {
                // Reuses DirectPort. A LanAddress equal to PublicAddress, ignoring case, is
                // skipped by the condition above.
                try
                {
                    TraceOut(rendezvous.LanAddress, $"TCP LAN :{rendezvous.DirectPort}");
                    using var directTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    directTimeout.CancelAfter(TimeSpan.FromSeconds(6));
                    peer = await RelayClient.ConnectDirectAsync(rendezvous.LanAddress, rendezvous.DirectPort, directTimeout.Token).ConfigureAwait(false);
                    Transport = "Direct (LAN)";
                    TraceIn(rendezvous.LanAddress, $"TCP LAN TLS established from {peer.RemoteEndPoint}");
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    // Failure leaves peer null and falls through to the relay step.
                    Report($"LAN direct attempt to {rendezvous.LanAddress}:{rendezvous.DirectPort} failed: " +
                           ex.Message + ". Falling back to relay.");
                }
            }

            // Fallback: use the relay supplied by the rendezvous server, otherwise the configured relay.
            if (peer is null)
            {
                // Defaults to the overriding or configured relay. A parsable RelayAddress in the
                // rendezvous reply takes precedence, even when the reply is not Ok.
                string fallbackHost = host;
                int fallbackPort = port;
                bool usedRendezvousRelay = false;

                if (rendezvous is not null
                    && !string.IsNullOrWhiteSpace(rendezvous.RelayAddress)
                    && RendezvousClient.TryParseEndpoint(rendezvous.RelayAddress, out var rHost, out var rPort))
                {
                    fallbackHost = rHost;
                    fallbackPort = rPort;
                    usedRendezvousRelay = true;
                    Report($"Using rendezvous-provided relay fallback {fallbackHost}:{fallbackPort}.");
                }
                else if (rendezvous is not null && !string.IsNullOrWhiteSpace(rendezvous.Error))
                {
                    // The rendezvous error is reported only when no usable relay address was
                    // given.
                    Report("Rendezvous: " + rendezvous.Error);
                }

                // Checked after the relay choice, so the rendezvous messages are still logged
                // before giving up.
                if (!_settings.AllowRelayFallback)
                    throw new IOException("No direct connection could be established and relay fallback is disabled.");

                TraceOut(fallbackHost, $"relay connect :{fallbackPort} host={TargetId}");
                using var relayTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                relayTimeout.CancelAfter(TimeSpan.FromSeconds(15));
                // The same fifteen-second source covers both pairing at the relay and the TLS
                // handshake over the relayed stream.
                var relay = await RelayClient.ConnectViewerAsync(fallbackHost, fallbackPort, TargetId, relayTimeout.Token).ConfigureAwait(false);
                try
                {
                    TraceIn(fallbackHost, $"relay paired via {relay.RemoteEndPoint}");
                    TraceOut(fallbackHost, "TLS host=" + TargetId + " through relay");
                    // TLS runs end to end over the relay stream, so the relay carries only
                    // ciphertext.
                    var stream = await Tls.ConnectOverStreamAsync(relay.Stream, TargetId, relayTimeout.Token).ConfigureAwait(false);
                    peer = new PeerConnection(stream);
                    // The relay connection is kept in _transport for disposal. If TLS fails, the
                    // catch disposes it because no field owns it yet.
                    _transport = relay;
                    TraceIn(fallbackHost, $"TLS established; relay forwards encrypted bytes only");
                }
                catch
                {
                    await relay.DisposeAsync().ConfigureAwait(false);
                    throw;
                }
                // Records whether the relay came from the rendezvous reply or from configuration.
                Transport = usedRendezvousRelay ? "Relay (rendezvous fallback)" : "Relay";
            }
        }

        if (peer is null)
            throw new IOException("Could not establish a connection to the remote host.");
        // From here the session owns the peer. If a later step throws, ConnectAsync's disposal
        // releases it.
        _peer = peer;
        _files = new FileTransferClient(peer) { DownloadDirectory = _settings.DownloadDirectory };
        // File transfer progress is re-raised through this session's own TransferProgress event.
        _files.Progress += p => TransferProgress?.Invoke(p);
        SetState(ConnectionState.Authenticating);

        TraceOut(PeerLabel, $"LOGIN id={request.Id} clipboard={request.RequestClipboard} audio={request.RequestAudio} endpoint={PeerLabel}");
        // Login is the first message on the new connection, and the reply must be the very next
        // frame read.
        await peer.SendAsync(MessageType.LoginRequest, request, ct).ConfigureAwait(false);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Gives the host thirty seconds to answer login. A null read means the host closed the
        // stream.
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        var reply = await peer.ReadAsync(timeout.Token).ConfigureAwait(false) ?? throw new IOException("Host closed the connection during login.");
        // An Error frame and a non-Ok LoginResponse both surface as InvalidOperationException, and
        // any other reply type is InvalidDataException. Only the non-Ok case sets the Failed state
        // first.
        if (reply.Type == MessageType.Error) throw new InvalidOperationException(reply.As<ErrorMessage>().Message);
        if (reply.Type != MessageType.LoginResponse) throw new InvalidDataException($"Unexpected login reply {reply.Type}.");
        var response = reply.As<LoginResponseMessage>();
        TraceIn(PeerLabel, $"LOGIN ok={response.Ok} host={response.HostName} " +
               $"platform={response.Platform} monitors={response.Monitors.Count} endpoint={PeerLabel}");
        if (!response.Ok) { SetState(ConnectionState.Failed); throw new InvalidOperationException(response.Error ?? "Host rejected the connection."); }

        Handshake = response;
        // Starts on the monitor flagged primary. It falls back to index 0 when none is flagged or
        // the list is empty.
        _selectedMonitor = response.Monitors.FirstOrDefault(m => m.Primary)?.Index ?? 0;
        // Audio playback needs both the host's consent in the reply and the local setting.
        if (response.AudioEnabled && _settings.EnableAudio) _player = new AudioPlayer();
        // State becomes Connected before the Connected event fires, so handlers see IsConnected as
        // true and can send.
        SetState(ConnectionState.Connected);
        Report($"Connected to {response.HostName} ({response.Platform}, EvsaZa {response.Version}).");
        Connected?.Invoke(response);
        // The read loop starts last, so no message is dispatched before Handshake and the monitor
        // selection are set.
        _readLoop = Task.Run(() => ReadLoopAsync(_cts.Token), _cts.Token);
    }

    /// <summary>
    /// The only reader of the peer after login. It runs until cancellation, end of stream, a
    /// Disconnect message or an exception. In every case the finally block fails pending shell
    /// commands and sets Disconnected.
    /// </summary>
    private async Task ReadLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var frame = await _peer!.ReadAsync(ct).ConfigureAwait(false);
                if (frame is null) break;
                // While setup tracing is on, each incoming type is logged until the first Frame,
                // which switches tracing off for both directions.
                if (_setupTrace)
                {
                    if (frame.Type == MessageType.Frame) { _setupTrace = false; TraceIn(PeerLabel, $"first screen frame {frame.Payload.Length} bytes"); }
                    else if (frame.Type != MessageType.LoginResponse) TraceIn(PeerLabel, $"{frame.Type} {frame.Payload.Length} bytes");
                }
                switch (frame.Type)
                {
                    case MessageType.Frame:
                        // Event handlers run inline on this loop, so a slow subscriber delays
                        // every later message.
                        var image = FrameCodec.UnpackFrame(frame.Payload);
                        FrameReceived?.Invoke(image);
                        break;
                    case MessageType.Audio:
                        var audio = FrameCodec.UnpackAudio(frame.Payload);
                        _player?.Add(audio);
                        AudioReceived?.Invoke(audio);
                        break;
                    case MessageType.Clipboard:
                        var clip = frame.As<ClipboardMessage>();
                        _clipboard?.ApplyRemote(clip);
                        ClipboardReceived?.Invoke(clip);
                        break;
                    case MessageType.Ping:
                        var ping = frame.As<PingMessage>();
                        // The pong is awaited inside the loop, so reading pauses until it has been
                        // sent.
                        await SendAsync(MessageType.Pong, new PingMessage { Ticks = ping.Ticks, Kind = "pong" }, ct).ConfigureAwait(false);
                        break;
                    case MessageType.Pong:
                        var pong = frame.As<PingMessage>();
                        // Round trip in milliseconds from the ticks this side put in its ping.
                        // Example: 1,200,000 elapsed ticks divided by 10,000 ticks per millisecond
                        // gives 120 ms. Negative results are dropped.
                        var rtt = (DateTime.UtcNow.Ticks - pong.Ticks) / TimeSpan.TicksPerMillisecond;
                        if (rtt >= 0) LatencyUpdated?.Invoke(rtt);
                        break;
                    case MessageType.Disconnect:
                        Report("Host closed the session.");
                        // Returning still runs the finally block, which marks the session
                        // Disconnected.
                        return;
                    case MessageType.Error:
                        var errorMessage = frame.As<ErrorMessage>().Message;
                        Report("Host error: " + errorMessage);
                        HostError?.Invoke(errorMessage);
                        break;
                    case MessageType.PortForward:
                        // Port-forward messages are ignored until StartLocalPortForward has
                        // created the forwarder.
                        if (_forward is not null) await _forward.HandleAsync(frame.As<PortForwardMessage>()).ConfigureAwait(false);
                        break;
                    case MessageType.Whiteboard:
                        WhiteboardReceived?.Invoke(frame.As<WhiteboardMessage>());
                        break;
                    case MessageType.ShellResponse:
                        var response = frame.As<ShellResponseMessage>();
                        // A response with an empty id, or with no waiting request, still reaches
                        // the event. TryRemove lets only one completion happen per id.
                        if (!string.IsNullOrEmpty(response.RequestId) && _shellRequests.TryRemove(response.RequestId, out var pending))
                            pending.TrySetResult(response);
                        ShellResponseReceived?.Invoke(response);
                        break;
                    default:
                        // Every other message type is handed to the file transfer client.
                        _files?.HandleFrame(frame);
                        break;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Report("Session ended: " + ex.Message); }
        finally
        {
            FailPendingShellRequests();
            SetState(ConnectionState.Disconnected);
        }
    }

    /// <summary>
    /// Faults each remaining shell task with IOException. TrySetException leaves tasks that already
    /// completed or were cancelled untouched. Called both when the read loop ends and during
    /// disposal.
    /// </summary>
    private void FailPendingShellRequests()
    {
        foreach (var request in _shellRequests)
            request.Value.TrySetException(new IOException("The remote session ended before the shell command completed."));
        _shellRequests.Clear();
    }

    /// <summary>
    /// The synchronous senders fire and forget on the session token and do nothing when not
    /// connected. The Async variants use the caller's token instead. Both mouse methods overwrite
    /// MonitorIndex with the selected monitor.
    /// </summary>
    public void SendMouse(MouseMessage message)
    { if (!IsConnected) return; message.MonitorIndex = _selectedMonitor; _ = SendAsync(MessageType.Mouse, message, _cts.Token); }
    public async Task SendMouseAsync(MouseMessage message, CancellationToken ct = default)
    { if (!IsConnected) return; message.MonitorIndex = _selectedMonitor; await SendAsync(MessageType.Mouse, message, ct).ConfigureAwait(false); }
    public void SendKey(KeyMessage message) { if (IsConnected) _ = SendAsync(MessageType.Key, message, _cts.Token); }
    public async Task SendKeyAsync(KeyMessage message, CancellationToken ct = default)
    { if (!IsConnected) return; await SendAsync(MessageType.Key, message, ct).ConfigureAwait(false); }
    public void SendClipboard(ClipboardMessage message) { if (IsConnected) _ = SendAsync(MessageType.Clipboard, message, _cts.Token); }
    public async Task SendClipboardAsync(ClipboardMessage message, CancellationToken ct = default)
    { if (!IsConnected) return; await SendAsync(MessageType.Clipboard, message, ct).ConfigureAwait(false); }
    public void SendSessionControl(SessionControlMessage message)
    { if (IsConnected) _ = SendAsync(MessageType.SessionControl, message, _cts.Token); }
    public async Task<ShellResponseMessage> SendShellCommandAsync(ShellRequestMessage request, CancellationToken ct = default)
    {
        // Throws only when both IsConnected and the peer check are false, so a command can still
        // go out while State lags behind an open peer.
        if (!IsConnected && _peer?.IsConnected != true) throw new InvalidOperationException("The viewer is not connected to a remote host.");
        // A missing id is generated and written into the caller's request object.
        if (string.IsNullOrWhiteSpace(request.RequestId)) request.RequestId = Guid.NewGuid().ToString("N");
        // Continuations run asynchronously, so completing the task from the read loop does not run
        // the caller's code on that loop.
        var pending = new TaskCompletionSource<ShellResponseMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Request ids must be unique among the commands still running.
        if (!_shellRequests.TryAdd(request.RequestId, pending)) throw new InvalidOperationException("A shell command with this request id is already running.");
        // Defaults to 60 s and is clamped to 0.5–300 s, and the wait allows 15 s more than that.
        // Example: TimeoutMs 0 gives 60,000, so the task is cancelled after 75 seconds with no
        // reply.
        var timeoutMs = Math.Clamp(request.TimeoutMs <= 0 ? 60_000 : request.TimeoutMs, 500, 300_000);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromMilliseconds(timeoutMs + 15_000));
        using var registration = timeout.Token.Register(() => pending.TrySetCanceled(timeout.Token));
        // The send uses ct, not the timeout token. SendAsync only reports send failures, so the
        // wait then ends through the timeout or session end. The finally block removes the entry
        // however the wait ended.
        try { await SendAsync(MessageType.ShellRequest, request, ct).ConfigureAwait(false); return await pending.Task.ConfigureAwait(false); }
        finally { _shellRequests.TryRemove(request.RequestId, out _); }
    }

    public async Task SetConfigAsync(ConfigMessage config, CancellationToken ct = default)
    {
        if (!IsConnected) return;
        // A non-negative index also updates the local selection, so later mouse messages target
        // that monitor.
        if (config.MonitorIndex >= 0) _selectedMonitor = config.MonitorIndex;
        TraceOut(PeerLabel, $"CONFIG monitor={config.MonitorIndex} quality={config.Quality} " +
                $"fps={config.Fps} width={config.MaxWidth} clipboard={config.EnableClipboard} audio={config.EnableAudio}");
        await SendAsync(MessageType.Config, config, ct).ConfigureAwait(false);
    }
    public async Task PingAsync(CancellationToken ct = default)
    {
        if (!IsConnected) return;
        var now = DateTime.UtcNow.Ticks;
        Interlocked.Exchange(ref _lastPingTicks, now);
        await SendAsync(MessageType.Ping, new PingMessage { Ticks = now }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Does nothing while a watcher already exists. Local clipboard changes are forwarded only
    /// while connected.
    /// </summary>
    public void StartClipboardSync()
    {
        if (_clipboard is not null) return;
        _clipboard = new ClipboardWatcher(true, 400);
        _clipboard.Changed += message => { if (IsConnected) _ = SendAsync(MessageType.Clipboard, message, _cts.Token); };
        Report("Local clipboard synchronization enabled.");
    }
    /// <summary>
    /// Exchange detaches the watcher atomically, so it is disposed at most once and a later
    /// StartClipboardSync creates a fresh one.
    /// </summary>
    public void StopClipboardSync() { Interlocked.Exchange(ref _clipboard, null)?.Dispose(); }
    /// <summary>
    /// Both audio toggles resend a full configuration built from settings, with only EnableAudio
    /// changed. Values passed to an earlier SetConfigAsync call are not carried over. StopAudio
    /// stops the player but keeps it.
    /// </summary>
    public void StartAudio()
    { _player ??= new AudioPlayer(); _ = SetConfigAsync(new ConfigMessage { MonitorIndex=_selectedMonitor, Quality=_settings.ImageQuality, MaxWidth=_settings.MaxFrameWidth, Fps=_settings.FramesPerSecond, EnableAudio=true, EnableClipboard=_settings.EnableClipboard }); }
    public void StopAudio()
    { _player?.Stop(); _ = SetConfigAsync(new ConfigMessage { MonitorIndex=_selectedMonitor, Quality=_settings.ImageQuality, MaxWidth=_settings.MaxFrameWidth, Fps=_settings.FramesPerSecond, EnableAudio=false, EnableClipboard=_settings.EnableClipboard }); }

    /// <summary>
    /// These file operations need the client created during connection setup. Before it exists they
    /// throw synchronously rather than returning a faulted task.
    /// </summary>
    public Task<IReadOnlyList<FileEntryInfo>> GetRemoteDrivesAsync(CancellationToken ct = default)
        => _files?.GetDrivesAsync(ct) ?? throw new InvalidOperationException("Session is not connected.");
    public Task<IReadOnlyList<FileEntryInfo>> ListRemoteAsync(string? path, CancellationToken ct = default)
        => _files?.ListAsync(path, ct) ?? throw new InvalidOperationException("Session is not connected.");
    public Task DownloadAsync(string remotePath, string? localPath = null, CancellationToken ct = default)
        => _files?.DownloadAsync(remotePath, localPath, ct) ?? throw new InvalidOperationException("Session is not connected.");
    public Task UploadAsync(string localPath, string remotePath, CancellationToken ct = default)
        => _files?.UploadAsync(localPath, remotePath, ct) ?? throw new InvalidOperationException("Session is not connected.");
    public Task DeleteRemoteAsync(string remotePath, CancellationToken ct = default)
        => _files?.DeleteAsync(remotePath, ct) ?? throw new InvalidOperationException("Session is not connected.");
    public Task CreateRemoteDirectoryAsync(string remotePath, CancellationToken ct = default)
        => _files?.CreateDirectoryAsync(remotePath, ct) ?? throw new InvalidOperationException("Session is not connected.");
    public Task RenameRemoteAsync(string remotePath, string destinationPath, CancellationToken ct = default)
        => _files?.RenameAsync(remotePath, destinationPath, ct) ?? throw new InvalidOperationException("Session is not connected.");

    /// <summary>
    /// The forwarder is created on the first call and reused afterwards, with its log lines routed
    /// through Report.
    /// </summary>
    public int StartLocalPortForward(string remoteHost, int remotePort, int localPort = 0)
    {
        if (_peer is null) throw new InvalidOperationException("Session is not connected.");
        if (_forward is null)
        {
            _forward = new PortForwardClient(_peer);
            _forward.Log += message => Report(message);
        }
        return _forward.StartLocalForward(remoteHost, remotePort, localPort);
    }
    public void SendWhiteboard(WhiteboardMessage message)
    { if (IsConnected) _ = SendAsync(MessageType.Whiteboard, message, _cts.Token); }

    /// <summary>
    /// Reads _peer once so the rest of the method uses a single reference. Bulk and input types are
    /// left out of setup tracing. Failures other than cancellation are reported and not rethrown,
    /// while cancellation propagates.
    /// </summary>
    private async Task SendAsync<T>(MessageType type, T value, CancellationToken ct)
    {
        var peer = _peer;
        if (peer is null) return;
        if (_setupTrace && type is not (MessageType.Frame or MessageType.Audio or MessageType.Mouse or MessageType.Key
                or MessageType.Clipboard or MessageType.Whiteboard or MessageType.Config))
            TraceOut(PeerLabel, type.ToString());
        try { await peer.SendAsync(type, value, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { Report("Send failed: " + ex.Message); }
    }

    /// <summary>
    /// Logs the query and the full reply. A null reply is returned without logging, and the caller
    /// then skips every rendezvous-based path.
    /// </summary>
    private async Task<RendezvousResponseMessage?> QueryRendezvousAsync(string targetId, CancellationToken ct, string udpProbeToken)
    {
        TraceOut(_settings.RendezvousHost, $"rendezvous :{_settings.RendezvousPort} host={targetId} " +
            $"udpToken={(string.IsNullOrEmpty(udpProbeToken) ? "none" : udpProbeToken)}");
        var response = await RendezvousClient.QueryAsync(
            _settings.RendezvousHost,
            _settings.RendezvousPort,
            targetId,
            ct,
            udpProbeToken).ConfigureAwait(false);
        if (response is not null)
        {
            TraceIn(_settings.RendezvousHost,
                $"rendezvous ok={response.Ok} strategy={response.Strategy} " +
                $"public={response.PublicAddress}:{response.DirectPort} lan={response.LanAddress} " +
                $"udp={response.UdpAddress}:{response.UdpPort} relay={response.RelayAddress} " +
                $"webrtc={response.WebRtc}");
            TraceIn(_settings.RendezvousHost, $"rendezvous data {JsonCodec.Serialize(response)}");
            if (!string.IsNullOrWhiteSpace(response.Error))
            {
                TraceIn(_settings.RendezvousHost, "rendezvous error " + response.Error);
            }
        }
        return response;
    }

    /// <summary>
    /// Reads datagrams from the shared probe socket and passes only those from the stream's remote
    /// address and port to the stream, dropping the rest. Ends quietly on cancellation or when the
    /// socket is disposed.
    /// </summary>
    private static async Task UdpReceiveLoopAsync(Socket socket, UdpReliableStream stream, CancellationToken ct)
    {
        // A single 2048-byte buffer is reused, so each span handed to HandleDatagram covers only
        // the current datagram.
        var buffer = new byte[2048];
        var any = new IPEndPoint(IPAddress.Any, 0);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var result = await socket.ReceiveFromAsync(buffer, SocketFlags.None, any, ct).ConfigureAwait(false);
                if (result.ReceivedBytes <= 0) continue;
                var remote = (IPEndPoint)result.RemoteEndPoint;
                if (remote.Port == stream.RemoteEndPoint.Port && remote.Address.Equals(stream.RemoteEndPoint.Address))
                    stream.HandleDatagram(buffer.AsSpan(0, result.ReceivedBytes));
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
        catch (Exception ex) { Core.Log.Debug("UDP receive loop ended: " + ex.Message); }
    }

    // A target in the form ip:port is a direct LAN connection.
    private static bool TryParseDirectEndpoint(string target, out string host, out int port)
    {
        host = string.Empty;
        port = 0;
        var separator = target.LastIndexOf(':');
        if (separator <= 0 || separator == target.Length - 1) return false;
        host = target[..separator];
        return int.TryParse(target[(separator + 1)..], out port) && port is > 0 and <= 65535;
    }

    /// <summary>
    /// Sends each trace line both to the debug log and to the Log event, which includes any
    /// progress callback passed to ConnectAsync.
    /// </summary>
    private void Report(string message) { Core.Log.Debug("ClientSession: " + message); Log?.Invoke(message); }
    /// <summary>
    /// Raises StateChanged even when the new state equals the old one.
    /// </summary>
    private void SetState(ConnectionState state) { State = state; StateChanged?.Invoke(state); }

    /// <summary>
    /// Runs once. A Disconnect message is attempted, with a two-second limit, only while connected.
    /// The finally block then tears everything down even if that send throws.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try
        {
            if (_peer is not null && IsConnected)
            {
                try { using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2)); await _peer.SendAsync(MessageType.Disconnect, new { reason="viewer closed" }, timeout.Token).ConfigureAwait(false); } catch { }
            }
        }
        finally
        {
            // Cancelling first tells the read loop and the UDP receive loop to stop before their
            // resources are released.
            _cts.Cancel();
            StopClipboardSync();
            try { if (_forward is not null) await _forward.DisposeAsync().ConfigureAwait(false); } catch { }
            try { if (_files is not null) await _files.DisposeAsync().ConfigureAwait(false); } catch { }
            _player?.Dispose();
            // The UDP stream is disposed and the read loop is given two seconds to finish before
            // the peer it reads from is disposed. The relay transport under the peer goes next,
            // and the probe socket last.
            try { if (_udpStream is not null) await _udpStream.DisposeAsync().ConfigureAwait(false); } catch { }
            if (_readLoop is not null) { try { await _readLoop.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); } catch { } }
            try { if (_peer is not null) await _peer.DisposeAsync().ConfigureAwait(false); } catch { }
            try { if (_transport is not null) await _transport.DisposeAsync().ConfigureAwait(false); } catch { }
            _udpProbe?.Dispose();
            _cts.Dispose();
            // Also fails requests that remain if the read loop did not finish within the
            // two-second wait.
            FailPendingShellRequests();
            SetState(ConnectionState.Disconnected);
        }
    }
}
