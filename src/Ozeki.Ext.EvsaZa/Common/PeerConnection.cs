using System.Buffers.Binary;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using Ozeki.Ext.EvsaZa.Core;

namespace Ozeki.Ext.EvsaZa.Common;

/// <summary>
/// Frames messages over a stream: a 4-byte big-endian payload length, one type byte, the payload.
/// Reads take exactly one frame and never read ahead, so the same stream can carry a TLS handshake next.
/// </summary>
public sealed class PeerConnection : IAsyncDisposable
{
    /// <summary>The largest payload a frame may announce: far above a full-size screen frame or file chunk.</summary>
    private const int MaxPayloadLength = 64 * 1024 * 1024;
    /// <summary>
    /// Separate locks let one reader and one writer work at once while keeping frames from
    /// interleaving.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly SemaphoreSlim _readLock = new(1, 1);
    private volatile bool _closed;
    private int _disposed;

    public PeerConnection(Stream stream)
    {
        Stream = stream;
    }

    public PeerConnection(SslStream stream, TcpClient client)
    {
        Stream = stream;
        TcpClient = client;
    }

    public Stream Stream { get; }
    public TcpClient? TcpClient { get; }
    public EndPoint? RemoteEndPoint
    {
        get { try { return TcpClient?.Client?.RemoteEndPoint; } catch { return null; } }
    }
    /// <summary>
    /// A connection without a TcpClient counts as connected until a read or write fails, the stream
    /// ends or it is disposed.
    /// </summary>
    public bool IsConnected => !_closed && Volatile.Read(ref _disposed) == 0 && (TcpClient?.Connected ?? true);

    public Task SendAsync<T>(MessageType type, T value, CancellationToken ct)
        => WriteAsync(new ProtocolFrame(type, JsonCodec.SerializeToBytes(value)), ct);

    public Task SendErrorAsync(string message, CancellationToken ct)
        => SendAsync(MessageType.Error, new ErrorMessage { Message = message }, ct);

    public async Task WriteAsync(ProtocolFrame frame, CancellationToken ct)
    {
        // Header and payload go out in one write. A 300-byte Frame payload is sent as 00 00 01 2C
        // 07 followed by the 300 bytes.
        var buffer = new byte[5 + frame.Payload.Length];
        BinaryPrimitives.WriteInt32BigEndian(buffer, frame.Payload.Length);
        buffer[4] = (byte)frame.Type;
        frame.Payload.CopyTo(buffer, 5);
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await Stream.WriteAsync(buffer, ct).ConfigureAwait(false);
            await Stream.FlushAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            // Any write failure marks the connection closed before rethrowing.
            _closed = true;
            throw;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>Reads one frame; null at the end of the stream.</summary>
    public async Task<ProtocolFrame?> ReadAsync(CancellationToken ct)
    {
        await _readLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var header = new byte[5];
            if (!await ReadExactlyAsync(header, ct).ConfigureAwait(false)) return null;
            var length = BinaryPrimitives.ReadInt32BigEndian(header);
            // Checked before allocating, so a bad header cannot request a huge buffer. A header
            // with the top bit set reads as negative.
            if (length < 0 || length > MaxPayloadLength) throw new InvalidDataException($"Invalid frame length {length}.");
            var payload = new byte[length];
            if (!await ReadExactlyAsync(payload, ct).ConfigureAwait(false)) return null;
            // The type byte is cast without checking, so unknown values pass through to the
            // caller.
            return new ProtocolFrame((MessageType)header[4], payload);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _closed = true;
            throw;
        }
        finally
        {
            _readLock.Release();
        }
    }

    private async Task<bool> ReadExactlyAsync(byte[] buffer, CancellationToken ct)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            var read = await Stream.ReadAsync(buffer.AsMemory(offset), ct).ConfigureAwait(false);
            // Zero bytes read means the peer ended the stream, even in the middle of a frame.
            if (read <= 0)
            {
                _closed = true;
                return false;
            }
            offset += read;
        }
        return true;
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call disposes. Later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _closed = true;
        try { await Stream.DisposeAsync().ConfigureAwait(false); } catch { }
        TcpClient?.Dispose();
    }
}
