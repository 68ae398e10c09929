using System.Buffers.Binary;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Ozeki.Ext.EvsaZa.Common;
using Ozeki.Ext.EvsaZa.Core;
using Ozeki.Ext.EvsaZa.Net;

namespace EvsaZa.Tests;

public class ProtocolTests
{
    [Fact]
    public async Task PeerConnectionReadsOneFrameAndNotPastIt()
    {
        var stream = new MemoryStream();
        var writer = new PeerConnection(stream);
        await writer.SendAsync(MessageType.Ping, new PingMessage { Ticks = 42, Kind = "ping" }, default);
        // Length after exactly one frame, used to prove the reader stops there.
        var firstLength = stream.Length;
        await writer.WriteAsync(new ProtocolFrame(MessageType.FileChunk, new byte[] { 1, 2, 3 }), default);
        stream.Position = 0;

        var reader = new PeerConnection(stream);
        var first = await reader.ReadAsync(default);
        Assert.Equal(MessageType.Ping, first!.Type);
        Assert.Equal(42, first.As<PingMessage>().Ticks);
        Assert.Equal(firstLength, stream.Position);
        var second = await reader.ReadAsync(default);
        Assert.Equal(MessageType.FileChunk, second!.Type);
        Assert.Equal(new byte[] { 1, 2, 3 }, second.Payload);
        // At end of stream, ReadAsync gives null and the connection reports itself closed.
        Assert.Null(await reader.ReadAsync(default));
        Assert.False(reader.IsConnected);

        // A length header beyond what the reader accepts must throw instead of allocating a
        // buffer.
        var huge = new PeerConnection(new MemoryStream(new byte[] { 0x40, 0, 0, 0, (byte)MessageType.Frame }));
        await Assert.ThrowsAsync<InvalidDataException>(() => huge.ReadAsync(default));
    }

    [Fact]
    public async Task TlsClientRefusesAHostWhoseCertificateChanged()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        using var key = RSA.Create(2048);
        // A new key under the same subject name, so only the certificate itself differs.
        using var other = new CertificateRequest("CN=EvsaZa Host", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var served = Task.Run(async () =>
        {
            // The first session uses the host certificate from Tls.AcceptAsync.
            using (var first = await listener.AcceptTcpClientAsync())
                await (await Tls.AcceptAsync(first, default)).DisposeAsync();
            using var second = await listener.AcceptTcpClientAsync();
            await using var ssl = new SslStream(second.GetStream());
            // The server-side failure is expected and ignored, because the client aborts the
            // handshake.
            await Record.ExceptionAsync(() => ssl.AuthenticateAsServerAsync(other)); // the client breaks it off
        });

        using (var client = new TcpClient())
        {
            await client.ConnectAsync(IPAddress.Loopback, port);
            // This first connection succeeds, and it sets the certificate the client later
            // compares against.
            await (await Tls.ConnectAsync(client, "127.0.0.1", default)).DisposeAsync();
        }
        using (var client = new TcpClient())
        {
            await client.ConnectAsync(IPAddress.Loopback, port);
            await Assert.ThrowsAsync<AuthenticationException>(() => Tls.ConnectAsync(client, "127.0.0.1", default));
        }
        await served;
    }

    [Fact]
    public void FrameCodecRoundTrips()
    {
        var frame = FrameCodec.UnpackFrame(FrameCodec.PackFrame(new CapturedFrame { MonitorIndex = 1, Width = 640, Height = 480, Data = new byte[] { 9, 8, 7 } }));
        Assert.Equal((1, 640, 480), (frame.MonitorIndex, frame.Width, frame.Height));
        Assert.Equal(new byte[] { 9, 8, 7 }, frame.Data);
        // 5,000,000,000 exceeds the uint maximum of 4,294,967,295, so the offset must travel as 64
        // bits.
        var (id, offset, data) = FrameCodec.UnpackFileChunk(FrameCodec.PackFileChunk(7, 5_000_000_000L, new byte[] { 4, 5 }));
        Assert.Equal((7, 5_000_000_000L), (id, offset));
        Assert.Equal(new byte[] { 4, 5 }, data);
        // Five bytes is too short to hold a frame.
        Assert.Throws<InvalidDataException>(() => FrameCodec.UnpackFrame(new byte[5]));
    }

    [Fact]
    public async Task UdpReliableStreamCarriesBytesBetweenLoopbackSockets()
    {
        using var clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        using var serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        clientSocket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        serverSocket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        var clientEnd = (IPEndPoint)clientSocket.LocalEndPoint!;
        var serverEnd = (IPEndPoint)serverSocket.LocalEndPoint!;
        // Both ends use session 77, and each sends datagrams straight to the other's socket.
        await using var client = UdpReliableStream.CreateClient(77, serverEnd, packet => clientSocket.SendTo(packet, serverEnd));
        await using var server = UdpReliableStream.CreateServer(77, clientEnd, packet => serverSocket.SendTo(packet, clientEnd));
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // The pumps run unobserved until cts is cancelled at the end of the test.
        _ = PumpAsync(clientSocket, client, cts.Token);
        _ = PumpAsync(serverSocket, server, cts.Token);
        // The handshake must finish before any data is written.
        await client.WaitForHandshakeAsync(TimeSpan.FromSeconds(5), cts.Token);

        // With the 2048-byte receive buffer in PumpAsync, 10,000 bytes needs at least five
        // datagrams.
        var payload = new byte[10_000];
        Random.Shared.NextBytes(payload);
        await client.WriteAsync(payload, cts.Token);
        var received = new byte[payload.Length];
        await server.ReadExactlyAsync(received, cts.Token);
        Assert.Equal(payload, received);

        await server.WriteAsync(Encoding.ASCII.GetBytes("back"), cts.Token);
        var reply = new byte[4];
        await client.ReadExactlyAsync(reply, cts.Token);
        Assert.Equal("back", Encoding.ASCII.GetString(reply));
        cts.Cancel();
    }

    private static async Task PumpAsync(Socket socket, UdpReliableStream stream, CancellationToken ct)
    {
        var buffer = new byte[2048];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var result = await socket.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), ct);
                // Datagrams tagged with another session are dropped.
                if (UdpReliableStream.TryReadSession(buffer.AsSpan(0, result.ReceivedBytes), out var session, out _) && session == stream.SessionId)
                    stream.HandleDatagram(buffer.AsSpan(0, result.ReceivedBytes));
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
    }

    [Fact]
    public async Task UdpReliableStreamDeliversEachPacketOnceWhenItsReadBufferIsFull()
    {
        await using var stream = UdpReliableStream.CreateServer(5, new IPEndPoint(IPAddress.Loopback, 9), _ => { });
        void Data(uint seq, int length)
        {
            // Layout as written here: magic at 0, 1 at byte 4, kind at 5, session at 8, sequence
            // at 16, payload length at 28, payload from 30.
            var datagram = new byte[30 + length];
            BinaryPrimitives.WriteUInt32BigEndian(datagram, 0x4F5A4B55u);
            datagram[4] = 1;
            datagram[5] = (byte)UdpPacketKind.Data;
            BinaryPrimitives.WriteUInt64BigEndian(datagram.AsSpan(8), 5);
            BinaryPrimitives.WriteUInt32BigEndian(datagram.AsSpan(16), seq);
            BinaryPrimitives.WriteUInt16BigEndian(datagram.AsSpan(28), (ushort)length);
            // Each payload byte equals the low byte of seq, so the source packet can be read back
            // from the data.
            datagram.AsSpan(30).Fill((byte)seq);
            stream.HandleDatagram(datagram);
        }
        // 16 MiB less 2048 bytes waits unread; packet 16384 arrives early, then 16383 leaves no room for it.
        for (uint seq = 1; seq <= 16382; seq++) Data(seq, 1024);
        Data(16384, 1024);
        // 16382 × 1024 = 16,775,168 bytes, which is 2048 short of 16 MiB. Adding 1100 leaves 948,
        // less than packet 16384's 1024.
        Data(16383, 1100);
        // Everything through packet 16383 is readable; 16384 is still held back.
        var delivered = new byte[16382 * 1024 + 1100];
        await stream.ReadExactlyAsync(delivered);
        // (byte)16383 is 255, so the last byte came from packet 16383.
        Assert.Equal(255, delivered[^1]);

        // The sender, not yet acknowledged, sends both again: 16384 follows, 16383 is not repeated.
        Data(16383, 1100);
        Data(16384, 1024);
        // (byte)16384 is 0, so all zeros show packet 16384 arrived, exactly once.
        var next = new byte[1024];
        await stream.ReadExactlyAsync(next);
        Assert.All(next, b => Assert.Equal(0, b));
    }

    [Fact]
    public void UdpPunchParsersAcceptOnlyWellFormedText()
    {
        Assert.True(UdpPunch.TryParseProbe(Encoding.ASCII.GetString(UdpPunch.BuildProbe("viewer", "abc123")), out var kind, out var key));
        Assert.Equal(("viewer", "abc123"), (kind, key));
        // "relay" is not an accepted kind, and a different leading word is rejected too.
        Assert.False(UdpPunch.TryParseProbe("OZKU1 relay abc", out _, out _));
        Assert.False(UdpPunch.TryParseProbe("HELLO host abc", out _, out _));

        var observed = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 40000);
        Assert.True(UdpPunch.TryParseProbeReply(Encoding.ASCII.GetString(UdpPunch.BuildProbeReply(observed)), out var parsed));
        Assert.Equal(observed, parsed);
        // Port 0 and a non-IP address are both rejected.
        Assert.False(UdpPunch.TryParseProbeReply("OZKU1 OK 127.0.0.1 0", out _));
        Assert.False(UdpPunch.TryParseProbeReply("OZKU1 OK not-an-ip 40000", out _));

        // Round-trips a full 64-bit value with its top bit set.
        Assert.True(UdpPunch.TryParseSessionId(UdpPunch.FormatSessionId(0xABCDEF0123456789), out var session));
        Assert.Equal(0xABCDEF0123456789, session);
        Assert.False(UdpPunch.TryParseSessionId("xyz", out _));
    }
}
