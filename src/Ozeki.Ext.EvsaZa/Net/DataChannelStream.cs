using System.Threading.Channels;
using SIPSorcery.Net;

namespace Ozeki.Ext.EvsaZa.Net;

/// <summary>A byte stream over a WebRTC data channel: reads what arrives, writes with send.</summary>
public sealed class DataChannelStream : Stream
{
    /// <summary>
    /// Unbounded, so the onmessage callback never blocks or drops a message. Each message stays its
    /// own array until it has been read out.
    /// </summary>
    private readonly Channel<byte[]> _incoming = System.Threading.Channels.Channel.CreateUnbounded<byte[]>();
    private byte[] _current = Array.Empty<byte>();
    private int _offset;

    public DataChannelStream(RTCDataChannel channel)
    {
        Channel = channel;
        channel.onmessage += (_, data) => _incoming.Writer.TryWrite(data);
    }

    public RTCDataChannel Channel { get; }
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        // This loops rather than reading once for two reasons. A zero-length message leaves
        // _offset at _current.Length, so it is skipped and never returned as 0, which would mean
        // end of stream. And TryRead can come back empty after WaitToReadAsync said data was
        // ready.
        while (_offset >= _current.Length)
        {
            // False only after Dispose has completed the writer and the queue is drained;
            // returning 0 reports end of stream.
            if (!await _incoming.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false)) return 0;
            if (_incoming.Reader.TryRead(out var next)) { _current = next; _offset = 0; }
        }
        // One call never crosses a message boundary. For example, a 100-byte message read with a
        // 30-byte buffer returns 30, 30, 30, then 10.
        var count = Math.Min(buffer.Length, _current.Length - _offset);
        _current.AsMemory(_offset, count).CopyTo(buffer);
        _offset += count;
        return count;
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// Each Write becomes exactly one data channel message. The bytes are copied because send takes
    /// a whole array.
    /// </summary>
    public override void Write(byte[] buffer, int offset, int count) => Channel.send(buffer.AsSpan(offset, count).ToArray());

    public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        Channel.send(buffer.ToArray());
        return ValueTask.CompletedTask;
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override void Flush() { }
    public override Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        // Completing the writer lets a pending ReadAsync drain what is queued and then return 0.
        if (disposing) _incoming.Writer.TryComplete();
        base.Dispose(disposing);
    }
}
