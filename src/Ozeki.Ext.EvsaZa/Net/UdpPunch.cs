/*
 * Builds and parses a line-based text protocol for UDP probes. A client sends "prefix kind key" to
 * a server, and the server answers with the address and port it observed. ProbeAsync resolves an
 * IPv4 address, sends from one ephemeral socket up to ProbeAttempts times with a 500 ms timeout
 * each, and on the first reply that parses hands the still-open socket to a UdpProbeResult. The
 * caller can then keep using the same local port whose public mapping the reply describes. Session
 * ids are 64-bit values written as exactly 16 lowercase hex digits.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Ozeki.Ext.EvsaZa.Core;
namespace Ozeki.Ext.EvsaZa.Net;
public static class UdpPunch
{
    public const string ProbePrefix = "OZKU1";
    public const int ProbeTimeoutMilliseconds = 500;
    public const int ProbeAttempts = 3;
    /// <summary>
    /// Eight random bytes become 16 lowercase hex characters.
    /// </summary>
    public static string NewToken()
    {
        return Convert.ToHexString(
            RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
    }
    /// <summary>
    /// Reads the eight random bytes as a ulong and formats it with x16. The result always has
    /// exactly 16 digits with leading zeros, which matches the length check in TryParseSessionId.
    /// </summary>
    public static string NewSessionId()
    {
        return BitConverter.ToUInt64(
            RandomNumberGenerator.GetBytes(8), 0).ToString(
            "x16", CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// For example, 255 becomes "00000000000000ff".
    /// </summary>
    public static string FormatSessionId(ulong sessionId)
    {
        return sessionId.ToString("x16", CultureInfo.InvariantCulture);
    }
    public static bool TryParseSessionId(
        string text,
        out ulong sessionId)
    {
        sessionId = 0;
        // Only exactly 16 characters are accepted, so an unpadded "ff" is rejected even though it
        // is valid hex.
        if (string.IsNullOrWhiteSpace(text) || text.Length != 16)
        {
            return false;
        }
        return ulong.TryParse(
            text,
            NumberStyles.HexNumber,
            CultureInfo.InvariantCulture,
            out sessionId);
    }
    /// <summary>
    /// For example, BuildProbe("host", "abc") yields the ASCII bytes of "OZKU1 host abc\n".
    /// </summary>
    public static byte[] BuildProbe(string kind, string key)
    {
        return Encoding.ASCII.GetBytes(
            $"{ProbePrefix} {kind} {key}\n");
    }
    public static bool TryParseProbe(
        string text,
        out string kind,
        out string key)
    {
        kind = string.Empty;
        key = string.Empty;
        // Trim strips the trailing newline, empty entries absorb repeated spaces, and any tokens
        // beyond the third are ignored.
        var parts = (text ?? string.Empty).Trim().Split(
            ' ',
            StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3 ||
            !parts[0].Equals(ProbePrefix, StringComparison.Ordinal))
        {
            return false;
        }
        kind = parts[1];
        key = parts[2];
        // Kind must be exactly "host" or "viewer" (case-sensitive) and the key must be 1 to 128
        // characters. Kind and key stay filled in even when this returns false.
        return kind is "host" or "viewer" &&
            key.Length is > 0 and <= 128;
    }
    public static byte[] BuildProbeReply(IPEndPoint observed)
    {
        return Encoding.ASCII.GetBytes(
            $"{ProbePrefix} OK {observed.Address} {observed.Port}\n");
    }
    public static bool TryParseProbeReply(
        string text,
        out IPEndPoint observed)
    {
        observed = new IPEndPoint(IPAddress.None, 0);
        var parts = (text ?? string.Empty).Trim().Split(
            ' ',
            StringSplitOptions.RemoveEmptyEntries);
        // The prefix must match exactly, but "OK" is compared without regard to case.
        if (parts.Length < 4 ||
            !parts[0].Equals(ProbePrefix, StringComparison.Ordinal) ||
            !parts[1].Equals("OK", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        if (!IPAddress.TryParse(parts[2], out var address))
        {
            return false;
        }
        // Port 0 and values above 65535 are rejected, so a successful result always has a usable
        // port.
        if (!int.TryParse(parts[3], out var port) ||
            port is < 1 or > 65535)
        {
            return false;
        }
        observed = new IPEndPoint(address, port);
        return true;
    }
    public static async Task<UdpProbeResult?> ProbeAsync(
        string host,
        int port,
        string kind,
        string key,
        CancellationToken ct)
    {
        // Only IPv4 is looked up because the probe socket below is InterNetwork.
        var address = await ResolveIPv4Async(
            host,
            ct).ConfigureAwait(false);
        if (address is null)
        {
            return null;
        }
        // Not disposed with using: on success the socket must outlive this method.
        var server = new IPEndPoint(address, port);
        var socket = new Socket(
            AddressFamily.InterNetwork,
            SocketType.Dgram,
            ProtocolType.Udp);
        try
        {
            // One ephemeral port is bound for all attempts, so every probe leaves from the same
            // local endpoint.
            socket.Bind(new IPEndPoint(IPAddress.Any, 0));
            var request = BuildProbe(kind, key);
            // 256 bytes holds the longest well-formed reply: the prefix, OK, an IPv6 address of up
            // to 45 characters and a port.
            var buffer = new byte[256];
            for (var attempt = 0; attempt < ProbeAttempts; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                await socket.SendToAsync(
                    request,
                    SocketFlags.None,
                    server,
                    ct).ConfigureAwait(false);
                // A linked source, so the receive ends either on caller cancellation or after the
                // 500 ms attempt timeout.
                using var timeout = CancellationTokenSource
                    .CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeSpan.FromMilliseconds(
                    ProbeTimeoutMilliseconds));
                // Only the per-attempt timeout is swallowed here. Caller cancellation reaches the
                // outer catch, is logged, and the method returns null instead of throwing.
                try
                {
                    var received = await socket.ReceiveFromAsync(
                        buffer,
                        SocketFlags.None,
                        new IPEndPoint(IPAddress.Any, 0),
                        timeout.Token).ConfigureAwait(false);
                    var text = Encoding.ASCII.GetString(
                        buffer,
                        0,
                        received.ReceivedBytes);
                    // A reply that does not parse counts as a failed attempt and the probe is sent
                    // again.
                    if (TryParseProbeReply(text, out var observed))
                    {
                        // Ownership of the open socket passes to the result, which is now
                        // responsible for disposing it.
                        return new UdpProbeResult(
                            socket,
                            server,
                            observed);
                    }
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                }
            }
        }
        catch (Exception e)
        {
            // Any failure, DNS and cancellation included, ends in a debug log and a null result.
            Log.Debug(
                $"UDP probe to {host}:{port} failed: {e.Message}");
        }
        // Reached only when no attempt succeeded, so the socket is released here.
        socket.Dispose();
        return null;
    }
    public static async Task<IPAddress?> ResolveIPv4Async(
        string host,
        CancellationToken ct)
    {
        // A literal IPv6 address returns null without a DNS lookup.
        if (IPAddress.TryParse(host, out var literal))
        {
            return literal.AddressFamily == AddressFamily.InterNetwork
                ? literal
                : null;
        }
        try
        {
            var addresses = await Dns.GetHostAddressesAsync(
                host,
                ct).ConfigureAwait(false);
            // Takes the first IPv4 address in resolver order. A host with only IPv6 records yields
            // null.
            return addresses.FirstOrDefault(
                address => address.AddressFamily ==
                    AddressFamily.InterNetwork);
        }
        catch (Exception e)
        {
            Log.Debug(
                $"UDP probe DNS lookup for {host} failed: {e.Message}");
            return null;
        }
    }
}
/// <summary>
/// Owns the probe socket handed over by ProbeAsync. Interlocked.Exchange makes Dispose run once
/// even when it is called concurrently, and errors from closing the socket are swallowed.
/// </summary>
public sealed class UdpProbeResult(
    Socket socket,
    IPEndPoint serverEndPoint,
    IPEndPoint observedEndPoint) : IDisposable
{
    private int _disposed;
    public Socket Socket { get; } = socket;
    public IPEndPoint ServerEndPoint { get; } = serverEndPoint;
    public IPEndPoint ObservedEndPoint { get; } = observedEndPoint;
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        try
        {
            Socket.Dispose();
        }
        catch
        {
        }
    }
}
