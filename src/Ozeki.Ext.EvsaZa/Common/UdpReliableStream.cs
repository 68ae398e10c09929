/*
 * Turns raw datagrams into a Stream. HandleDatagram feeds parsed packets in, Write splits data
 * into numbered segments sent through the supplied delegate, and Read drains an ordered byte
 * queue. One lock, _sync, guards the shared state; the receive path, writers, readers and the
 * background loop started by both factories all take it. The client sends Syn until a SynAck
 * arrives, while the server counts as established at once. The loop retries Syn, sends keepalive
 * ACKs, retransmits overdue segments and closes the stream after 20 s of silence or too many
 * retries.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Ozeki.Ext.EvsaZa.Core;
namespace Ozeki.Ext.EvsaZa.Common
{
    /// <summary>
    /// A small reliable, ordered byte stream over one already-punched UDP peer.
    /// Loss recovery uses cumulative ACKs plus a 32-packet ACK bitmask; congestion control
    /// stays intentionally simple: bounded send window, retransmission timeout and capped backoff.
    /// </summary>
    public sealed class UdpReliableStream : Stream
    {
        /// <summary>
        /// Header layout: magic (bytes 0-3), version 1 (4), kind (5), two zero bytes (6-7), session
        /// (8-15), seq (16-19), ack (20-23), ack bitmask (24-27), payload length (28-29). A full
        /// data datagram is therefore at most 30 + 1152 = 1182 bytes.
        /// </summary>
        private const int HeaderSize = 30;
        private const int MaxPayload = 1152;
        /// <summary>
        /// With full payloads, 512 unacknowledged segments is 589,824 bytes (576 KiB) in flight.
        /// </summary>
        private const int WindowPackets = 512;
        /// <summary>
        /// Out-of-order segments are kept only up to 1023 sequences ahead of _recvNext.
        /// </summary>
        private const int OutOfOrderLimit = 1024;
        /// <summary>
        /// Cap on ordered bytes waiting for Read; past it, incoming data is dropped and stays
        /// unacknowledged, so the peer resends it.
        /// </summary>
        private const int MaxQueuedBytes = 16 * 1024 * 1024;
        private const int SynRetryMilliseconds = 250;
        private const int InitialRtoMilliseconds = 200;
        private const int MaxRtoMilliseconds = 2000;
        private const int MaxRetries = 16;
        private const int ReceiveTimeoutMilliseconds = 20000;
        private const uint Magic = 0x4F5A4B55u;
        private readonly object _sync = new();
        private readonly Action<byte[]> _send;
        private readonly IPEndPoint _remote;
        private readonly bool _isClient;
        private readonly SemaphoreSlim _readSignal = new(0);
        private readonly Dictionary<uint, OutSegment> _unacked = new();
        private readonly Dictionary<uint, byte[]> _outOfOrder = new();
        private readonly Queue<byte[]> _readQueue = new();
        private readonly CancellationTokenSource _lifetime = new();
        private Task? _retransmitLoop;
        private ulong _sessionId;
        /// <summary>
        /// Data sequences start at 1; control packets are sent with seq 0.
        /// </summary>
        private uint _sendSeq = 1;
        /// <summary>
        /// Next in-order sequence expected; it is also the cumulative ACK sent to the peer.
        /// </summary>
        private uint _recvNext = 1;
        /// <summary>
        /// Bytes already consumed from the array at the head of _readQueue.
        /// </summary>
        private int _headOffset;
        /// <summary>
        /// Counts only ordered bytes in _readQueue; buffered out-of-order segments are not
        /// included.
        /// </summary>
        private long _queuedBytes;
        private long _lastSendUtcTicks;
        /// <summary>
        /// Starts at construction, so the idle timeout applies even if nothing ever arrives.
        /// </summary>
        private long _lastReceiveUtcTicks = DateTime.UtcNow.Ticks;
        private long _lastSynUtcTicks;
        private bool _established;
        private bool _closed;
        /// <summary>
        /// An int so DisposeAsync can claim it with Interlocked.Exchange.
        /// </summary>
        private int _disposed;

        private UdpReliableStream(ulong sessionId, IPEndPoint remote, Action<byte[]> send, bool isClient)
        {
            _sessionId = sessionId;
            _remote = remote;
            _send = send;
            _isClient = isClient;
        }

        /// <summary>
        /// The loop resends Syn every 250 ms until a SynAck arrives.
        /// </summary>
        public static UdpReliableStream CreateClient(ulong sessionId, IPEndPoint remote, Action<byte[]> send)
        {
            var stream = new UdpReliableStream(sessionId, remote, send, true);
            stream.StartRetransmitLoop();
            stream.SendSyn();
            return stream;
        }

        /// <summary>
        /// Established immediately; it answers with a SynAck now and again for every Syn received
        /// later.
        /// </summary>
        public static UdpReliableStream CreateServer(ulong sessionId, IPEndPoint remote, Action<byte[]> send)
        {
            var stream = new UdpReliableStream(sessionId, remote, send, false);
            stream.StartRetransmitLoop();
            lock (stream._sync) { stream._established = true; stream.SendControl(UdpPacketKind.SynAck); }
            return stream;
        }

        public ulong SessionId => _sessionId;
        public IPEndPoint RemoteEndPoint => _remote;
        public bool IsEstablished { get { lock (_sync) return _established; } }
        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override bool CanTimeout => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        /// <summary>
        /// Checks magic, version and kind without full parsing, so a caller can route a datagram,
        /// or create a server stream for it, before any stream exists. Unlike TryParse it does not
        /// check the payload length.
        /// </summary>
        public static bool TryReadSession(ReadOnlySpan<byte> datagram, out ulong sessionId, out UdpPacketKind kind)
        {
            sessionId = 0;
            kind = UdpPacketKind.Ack;
            if (datagram.Length < HeaderSize) return false;
            if (BinaryPrimitives.ReadUInt32BigEndian(datagram) != Magic) return false;
            if (datagram[4] != 1) return false;
            kind = (UdpPacketKind)datagram[5];
            sessionId = BinaryPrimitives.ReadUInt64BigEndian(datagram[8..]);
            return kind is >= UdpPacketKind.Syn and <= UdpPacketKind.Fin;
        }

        /// <summary>
        /// Polls every 25 ms. A stream that closes before the handshake completes also ends in the
        /// TimeoutException.
        /// </summary>
        public async Task WaitForHandshakeAsync(TimeSpan timeout, CancellationToken ct)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < deadline)
            {
                ct.ThrowIfCancellationRequested();
                lock (_sync) { if (_established) return; if (_closed) break; }
                await Task.Delay(25, ct).ConfigureAwait(false);
            }
            throw new TimeoutException("The UDP hole-punch handshake did not complete.");
        }

        /// <summary>
        /// Drops malformed packets and other sessions; any accepted packet refreshes the idle
        /// timer. Data is always answered with an ACK, even when it is a duplicate or was dropped,
        /// so the peer learns the current _recvNext.
        /// </summary>
        public void HandleDatagram(ReadOnlySpan<byte> datagram)
        {
            if (!TryParse(datagram, out var kind, out var session, out var seq, out var ack, out var ackBits, out var payload)) return;
            // _sessionId is only assigned in the constructor, so it is read outside the lock.
            if (session != _sessionId) return;
            lock (_sync)
            {
                if (_closed && kind != UdpPacketKind.Fin) return;
                _lastReceiveUtcTicks = DateTime.UtcNow.Ticks;
                switch (kind)
                {
                    case UdpPacketKind.Syn:
                        if (!_isClient) { _established = true; SendControl(UdpPacketKind.SynAck); }
                        break;
                    case UdpPacketKind.SynAck:
                        // Only the first SynAck counts; the server's later replies to repeated
                        // Syns are ignored.
                        if (_isClient && !_established) { _established = true; _sendSeq = 1; SendAck(); }
                        break;
                    case UdpPacketKind.Data:
                        ReceiveData(seq, payload);
                        SendAck();
                        break;
                    case UdpPacketKind.Ack:
                        ProcessAck(ack, ackBits);
                        break;
                    case UdpPacketKind.Fin:
                        CloseInternal();
                        break;
                }
            }
        }

        /// <summary>
        /// With _recvNext at 5 and segments 6 and 7 buffered, the arrival of 5 appends 5, 6 and 7
        /// and leaves _recvNext at 8. Sequences below _recvNext are duplicates and are dropped.
        /// </summary>
        private void ReceiveData(uint seq, ReadOnlySpan<byte> payload)
        {
            if (seq < _recvNext) return;
            if (_queuedBytes + payload.Length > MaxQueuedBytes) return;
            if (seq == _recvNext)
            {
                AppendOrdered(payload);
                // If the queue cap is reached while draining, the segment is put back under the
                // current _recvNext, which then does not advance past it.
                while (_outOfOrder.Remove(++_recvNext, out var next))
                {
                    if (_queuedBytes + next.Length > MaxQueuedBytes) { _outOfOrder[_recvNext] = next; break; }
                    AppendOrdered(next);
                }
            }
            else if (seq < _recvNext + OutOfOrderLimit)
            {
                // TryAdd keeps the first copy of a duplicate. The payload is copied because the
                // span points into the caller's datagram.
                _outOfOrder.TryAdd(seq, payload.ToArray());
            }
        }

        /// <summary>
        /// Releases the semaphore only when its count is zero, so it works as a single wake-up flag
        /// and readers re-check the queue under the lock.
        /// </summary>
        private void AppendOrdered(ReadOnlySpan<byte> payload)
        {
            if (payload.Length == 0) return;
            _readQueue.Enqueue(payload.ToArray());
            _queuedBytes += payload.Length;
            if (_readSignal.CurrentCount == 0) _readSignal.Release();
        }

        /// <summary>
        /// ack is the peer's next expected sequence, and bit i of ackBits marks ack + i as
        /// received. For example, ack 10 with bits 0b110 removes everything below 10 plus 11 and
        /// 12, while 10 stays for retransmission.
        /// </summary>
        private void ProcessAck(uint ack, uint ackBits)
        {
            // Ignore impossible future ACKs. Blindly jumping to them would corrupt the send window.
            if (ack > _sendSeq) return;
            if (ack > 1)
            {
                foreach (var old in _unacked.Keys.Where(k => k < ack).ToList()) _unacked.Remove(old);
            }
            for (int i = 0; i < 32; i++)
            {
                if ((ackBits & (1u << i)) == 0) continue;
                var seq = ack + (uint)i;
                if (seq > 0 && seq < _sendSeq) _unacked.Remove(seq);
            }
            // Wakes writers waiting in Write for window space.
            Monitor.PulseAll(_sync);
        }

        /// <summary>
        /// Sets bit i (1 to 31) when _recvNext + i is buffered; bit 0 stays clear because _recvNext
        /// is by definition missing. With _recvNext at 5 and segments 7 and 8 buffered, bits 2 and
        /// 3 are set, giving 12.
        /// </summary>
        private uint BuildAckBits()
        {
            uint bits = 0;
            for (int i = 1; i < 32; i++)
                if (_outOfOrder.ContainsKey(_recvNext + (uint)i)) bits |= 1u << i;
            return bits;
        }

        private void SendAck() => SendPacket(UdpPacketKind.Ack, 0, _recvNext, BuildAckBits(), ReadOnlySpan<byte>.Empty);
        private void SendSyn()
        {
            _lastSynUtcTicks = DateTime.UtcNow.Ticks;
            SendControl(UdpPacketKind.Syn);
        }

        private void SendControl(UdpPacketKind kind) => SendPacket(kind, 0, _recvNext, BuildAckBits(), ReadOnlySpan<byte>.Empty);

        /// <summary>
        /// Each packet carries the current ACK state and updates the send time used for keepalives.
        /// A send delegate that throws closes the stream instead of propagating.
        /// </summary>
        private void SendPacket(UdpPacketKind kind, uint seq, uint ack, uint ackBits, ReadOnlySpan<byte> payload)
        {
            var datagram = new byte[HeaderSize + payload.Length];
            BinaryPrimitives.WriteUInt32BigEndian(datagram, Magic);
            datagram[4] = 1; datagram[5] = (byte)kind; datagram[6] = 0; datagram[7] = 0;
            BinaryPrimitives.WriteUInt64BigEndian(datagram.AsSpan(8), _sessionId);
            BinaryPrimitives.WriteUInt32BigEndian(datagram.AsSpan(16), seq);
            BinaryPrimitives.WriteUInt32BigEndian(datagram.AsSpan(20), ack);
            BinaryPrimitives.WriteUInt32BigEndian(datagram.AsSpan(24), ackBits);
            BinaryPrimitives.WriteUInt16BigEndian(datagram.AsSpan(28), (ushort)payload.Length);
            payload.CopyTo(datagram.AsSpan(HeaderSize));
            _lastSendUtcTicks = DateTime.UtcNow.Ticks;
            try { _send(datagram); }
            catch (Exception ex) { Log.Debug("UDP send failed: " + ex.Message); CloseInternal(); }
        }

        private static bool TryParse(ReadOnlySpan<byte> datagram, out UdpPacketKind kind, out ulong session, out uint seq, out uint ack, out uint ackBits, out ReadOnlySpan<byte> payload)
        {
            kind = UdpPacketKind.Ack; session = 0; seq = ack = ackBits = 0; payload = ReadOnlySpan<byte>.Empty;
            if (datagram.Length < HeaderSize || BinaryPrimitives.ReadUInt32BigEndian(datagram) != Magic || datagram[4] != 1) return false;
            kind = (UdpPacketKind)datagram[5]; if (kind is < UdpPacketKind.Syn or > UdpPacketKind.Fin) return false;
            session = BinaryPrimitives.ReadUInt64BigEndian(datagram[8..]);
            seq = BinaryPrimitives.ReadUInt32BigEndian(datagram[16..]);
            ack = BinaryPrimitives.ReadUInt32BigEndian(datagram[20..]);
            ackBits = BinaryPrimitives.ReadUInt32BigEndian(datagram[24..]);
            ushort len = BinaryPrimitives.ReadUInt16BigEndian(datagram[28..]);
            // The declared length must fit both the 1152-byte limit and the datagram; bytes after
            // it are ignored. The payload span aliases the datagram.
            if (len > MaxPayload || HeaderSize + len > datagram.Length) return false;
            payload = datagram.Slice(HeaderSize, len);
            return true;
        }

        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
        /// <summary>
        /// Copies across as many queued chunks as fit and tracks partial chunks through
        /// _headOffset: a 1152-byte chunk read into 1000 bytes leaves 152 for the next call. Queued
        /// data is still returned after close; 0 comes only when the stream is closed and empty.
        /// The 50 ms wait bounds how long a missed signal can stall the loop.
        /// </summary>
        public override int Read(Span<byte> buffer)
        {
            while (true)
            {
                lock (_sync)
                {
                    if (_queuedBytes > 0)
                    {
                        var copied = 0;
                        while (copied < buffer.Length && _readQueue.Count > 0)
                        {
                            var first = _readQueue.Peek();
                            var count = Math.Min(first.Length - _headOffset, buffer.Length - copied);
                            first.AsSpan(_headOffset, count).CopyTo(buffer.Slice(copied));
                            copied += count; _headOffset += count; _queuedBytes -= count;
                            if (_headOffset == first.Length) { _readQueue.Dequeue(); _headOffset = 0; }
                        }
                        return copied;
                    }
                    if (_closed) return 0;
                }
                _readSignal.Wait(50);
            }
        }

        /// <summary>
        /// If cancellation interrupts the wait, 0 is returned when the stream is closed, and
        /// otherwise the exception propagates.
        /// </summary>
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                lock (_sync)
                {
                    if (_queuedBytes > 0)
                    {
                        var copied = 0;
                        while (copied < buffer.Length && _readQueue.Count > 0)
                        {
                            var first = _readQueue.Peek();
                            var count = Math.Min(first.Length - _headOffset, buffer.Length - copied);
                            first.AsSpan(_headOffset, count).CopyTo(buffer.Span[copied..]);
                            copied += count; _headOffset += count; _queuedBytes -= count;
                            if (_headOffset == first.Length) { _readQueue.Dequeue(); _headOffset = 0; }
                        }
                        return copied;
                    }
                    if (_closed) return 0;
                }
                try { await _readSignal.WaitAsync(50, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (_closed || _lifetime.IsCancellationRequested) { return 0; }
            }
        }

        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));
        /// <summary>
        /// Splits data into segments of at most 1152 bytes, so 3000 bytes become 1152, 1152 and 696
        /// under three consecutive sequences. Each segment is stored in _unacked before it is sent.
        /// Returns once the data is sent, not once it is acknowledged, and throws IOException if
        /// the stream is or becomes closed.
        /// </summary>
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            lock (_sync)
            {
                var sent = 0;
                while (sent < buffer.Length)
                {
                    while (!_closed && _unacked.Count >= WindowPackets) Monitor.Wait(_sync, 50);
                    if (_closed) throw new IOException("The UDP stream is closed.");
                    var count = Math.Min(MaxPayload, buffer.Length - sent);
                    var seq = _sendSeq++;
                    var segment = new OutSegment(seq, buffer.Slice(sent, count).ToArray());
                    _unacked[seq] = segment;
                    SendPacket(UdpPacketKind.Data, seq, _recvNext, BuildAckBits(), segment.Data);
                    sent += count;
                }
            }
        }

        /// <summary>
        /// Completes synchronously and can block on a full window, just like Write.
        /// </summary>
        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            Write(buffer.Span);
            return ValueTask.CompletedTask;
        }

        public override void Flush() { }
        public override Task FlushAsync(CancellationToken ct) => Task.CompletedTask;
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        private void StartRetransmitLoop()
        {
            _retransmitLoop = Task.Run(RetransmitLoopAsync);
        }

        /// <summary>
        /// Runs every 50 ms under _sync until the stream closes. Overdue segments back off by 1.6
        /// times, up to 2000 ms: 200, 320, 512, 819, 1310, then 2000. A segment's 17th due
        /// retransmission closes the stream, about 27 s after its first send.
        /// </summary>
        private async Task RetransmitLoopAsync()
        {
            var ct = _lifetime.Token;
            while (!ct.IsCancellationRequested)
            {
                try { await Task.Delay(50, ct).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
                lock (_sync)
                {
                    if (_closed) break;
                    var now = DateTime.UtcNow.Ticks;
                    if (_isClient && !_established && (now - _lastSynUtcTicks) / TimeSpan.TicksPerMillisecond >= SynRetryMilliseconds)
                        SendSyn();
                    var idleMilliseconds = (now - _lastReceiveUtcTicks) / TimeSpan.TicksPerMillisecond;
                    if (idleMilliseconds > ReceiveTimeoutMilliseconds)
                    {
                        Log.Debug($"UDP stream {_sessionId:x16} timed out after {idleMilliseconds}ms without traffic.");
                        CloseInternal();
                        break;
                    }
                    // Keepalive: an ACK after 2000 ms without sending stops the peer's idle
                    // timeout from firing on a quiet stream.
                    if ((now - _lastSendUtcTicks) / TimeSpan.TicksPerMillisecond >= InitialRtoMilliseconds * 10)
                        SendAck();
                    foreach (var seg in _unacked.Values.ToList())
                    {
                        if ((now - seg.LastSentUtcTicks) / TimeSpan.TicksPerMillisecond < seg.RtoMilliseconds) continue;
                        seg.Retries++;
                        if (seg.Retries > MaxRetries)
                        {
                            Log.Debug($"UDP stream {_sessionId:x16} gave up after retransmitting sequence {seg.Seq}.");
                            CloseInternal(); return;
                        }
                        seg.LastSentUtcTicks = now;
                        seg.RtoMilliseconds = Math.Min(MaxRtoMilliseconds, (long)(seg.RtoMilliseconds * 1.6));
                        SendPacket(UdpPacketKind.Data, seg.Seq, _recvNext, BuildAckBits(), seg.Data);
                    }
                }
            }
        }

        /// <summary>
        /// Idempotent. It wakes blocked writers and readers and cancels _lifetime to end the
        /// retransmit loop; Monitor.PulseAll requires _sync to be held.
        /// </summary>
        private void CloseInternal()
        {
            if (_closed) return;
            _closed = true;
            Monitor.PulseAll(_sync);
            if (_readSignal.CurrentCount == 0) _readSignal.Release();
            try { _lifetime.Cancel(); } catch { }
        }

        /// <summary>
        /// Runs once. It sends Fin only if the stream is still open, then waits for the loop to
        /// finish before disposing the semaphore and token source that the loop uses.
        /// </summary>
        public override async ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            lock (_sync)
            {
                if (!_closed)
                {
                    try { SendControl(UdpPacketKind.Fin); } catch { }
                }
                CloseInternal();
            }
            if (_retransmitLoop != null)
            {
                try { await _retransmitLoop.ConfigureAwait(false); } catch { }
            }
            _readSignal.Dispose(); _lifetime.Dispose();
            GC.SuppressFinalize(this);
        }

        protected override void Dispose(bool disposing)
        {
            // Blocks on DisposeAsync, so synchronous Dispose also sends Fin and waits for the
            // loop.
            if (disposing) DisposeAsync().AsTask().GetAwaiter().GetResult();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Retransmission state of one sent segment. LastSentUtcTicks starts at construction
        /// because Write sends the segment right away.
        /// </summary>
        private sealed class OutSegment
        {
            public OutSegment(uint seq, byte[] data)
            {
                Seq = seq; Data = data; LastSentUtcTicks = DateTime.UtcNow.Ticks; RtoMilliseconds = InitialRtoMilliseconds;
            }
            public uint Seq; public byte[] Data; public long LastSentUtcTicks; public long RtoMilliseconds; public int Retries;
        }
    }
}
