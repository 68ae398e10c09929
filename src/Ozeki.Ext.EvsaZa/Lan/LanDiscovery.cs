/*
 * Finds other instances on the local network over UDP broadcast. StartAnnouncing serializes this
 * instance's identity as JSON, and a timer broadcasts it every three seconds. StartListening binds
 * the discovery port, and a background loop turns each datagram into a LanPeer, keeping the latest
 * one per Id in a dictionary guarded by _sync and raising PeerFound. Packets carrying
 * IdentityProvider.LocalId are dropped, so LocalId must be set before listening. Dispose cancels
 * the loop and releases the timer and both sockets.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Ozeki.Ext.EvsaZa.Core;
namespace Ozeki.Ext.EvsaZa.Lan;
/// <summary>
/// Used both as the broadcast payload and as the stored record of a discovered peer. The receiver
/// overwrites Address and LastSeenUtc.
/// </summary>
public sealed class LanPeer
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public int Port { get; set; }
    public DateTime LastSeenUtc { get; set; } = DateTime.UtcNow;
}
public sealed class LanDiscovery : IDisposable
{
    public const int DefaultPort = 21117;
    private readonly object _sync = new();
    /// <summary>
    /// Keyed by peer Id with ordinal comparison, so ids that differ only in case are separate
    /// peers; each new announcement replaces the older entry.
    /// </summary>
    private readonly Dictionary<string, LanPeer> _peers = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _cts = new();
    private UdpClient? _listener;
    private UdpClient? _sender;
    private System.Threading.Timer? _announceTimer;
    private bool _disposed;
    public event Action<LanPeer>? PeerFound;
    public IReadOnlyList<LanPeer> Peers
    {
        get
        {
            lock (_sync)
            {
                // Copies the values under the lock, so callers enumerate a snapshot while the
                // listener thread keeps writing.
                return _peers.Values.ToList();
            }
        }
    }
    public void StartAnnouncing(string id, string name, int directPort, int discoveryPort = DefaultPort)
    {
        _sender = new UdpClient { EnableBroadcast = true };
        // The listener replaces this address with the datagram's source address.
        var packet = new LanPeer { Id = id, Name = name, Port = directPort, Address = "0.0.0.0" };
        // Serialized once, so every tick resends the same bytes; a new name or port needs a new
        // call.
        var payload = JsonSerializer.SerializeToUtf8Bytes(packet);
        // Due time 0 sends the first announcement at once, then every 3000 ms on a thread-pool
        // thread.
        _announceTimer = new System.Threading.Timer(_ => Announce(payload, discoveryPort), null, 0, 3000);
        Log.Info($"LAN discovery announcing {id} on UDP {discoveryPort}.");
    }
    private void Announce(byte[] payload, int port)
    {
        try
        {
            _sender?.Send(payload, payload.Length, new IPEndPoint(IPAddress.Broadcast, port));
        }
        catch (Exception e)
        {
            // Failures are only logged, so one failed broadcast does not stop later ticks.
            Log.Debug("LAN announce failed: " + e.Message);
        }
    }
    public void StartListening(int discoveryPort = DefaultPort)
    {
        // At most one listener per instance; repeat calls are ignored.
        if (_listener is not null)
        {
            return;
        }
        try
        {
            _listener = new UdpClient();
            // ReuseAddress is set before Bind so that more than one process on the host can bind
            // the same discovery port.
            _listener.Client.SetSocketOption(SocketOptionLevel.Socket,
                SocketOptionName.ReuseAddress, true);
            _listener.Client.Bind(new IPEndPoint(IPAddress.Any, discoveryPort));
            // Runs in the background without being awaited; the loop ends through _cts.
            _ = Task.Run(() => ListenAsync(_listener, _cts.Token));
            Log.Info($"LAN discovery listening on UDP {discoveryPort}.");
        }
        catch (Exception e)
        {
            Log.Warn("LAN discovery listener failed: " + e.Message);
            // Cleared so that a later call can try again.
            _listener?.Dispose();
            _listener = null;
        }
    }
    private async Task ListenAsync(UdpClient listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var received = await listener.ReceiveAsync(ct).ConfigureAwait(false);
                // Malformed JSON throws; the general catch below logs it and the loop keeps
                // receiving.
                var peer = JsonSerializer.Deserialize<LanPeer>(received.Buffer);
                if (peer is null || string.IsNullOrWhiteSpace(peer.Id))
                {
                    continue;
                }
                if (peer.Id == IdentityProvider.LocalId)
                {
                    continue;
                }
                // The packet's source IP replaces whatever address the payload carried.
                peer.Address = received.RemoteEndPoint.Address.ToString();
                peer.LastSeenUtc = DateTime.UtcNow;
                lock (_sync)
                {
                    _peers[peer.Id] = peer;
                }
                // Raised outside the lock on the listener thread for every announcement, including
                // the three-second repeats of known peers.
                PeerFound?.Invoke(peer);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception e)
            {
                Log.Debug("LAN receive failed: " + e.Message);
            }
        }
    }
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // Cancels before disposing the listener, so the pending receive ends with
        // OperationCanceledException and the loop breaks.
        _cts.Cancel();
        _announceTimer?.Dispose();
        _sender?.Dispose();
        _listener?.Dispose();
        _cts.Dispose();
    }
}
public static class IdentityProvider
{
    /// <summary>
    /// Must be assigned before StartListening for this instance's own announcements to be ignored.
    /// </summary>
    public static string LocalId { get; set; } = string.Empty;
}
