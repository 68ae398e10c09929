using System.Buffers.Binary;
using System.Text;
using Newtonsoft.Json;
using Ozeki.Ext.EvsaZa.Core;

namespace Ozeki.Ext.EvsaZa.Common;

/// <summary>The one-byte type that precedes every frame's payload on the wire.</summary>
public enum MessageType : byte
{
    /// <summary>
    /// Byte values follow declaration order from 1, so Frame is 7 and PunchRequest is 24. Inserting
    /// or reordering members changes the wire format, so new members belong at the end.
    /// </summary>
    Hello = 1,
    RendezvousResponse,
    Error,
    LoginRequest,
    LoginResponse,
    Config,
    Frame,
    Audio,
    Mouse,
    Key,
    Clipboard,
    SessionControl,
    Ping,
    Pong,
    Disconnect,
    FileRequest,
    FileResponse,
    FileChunk,
    FileDone,
    ShellRequest,
    ShellResponse,
    PortForward,
    Whiteboard,
    PunchRequest
}

/// <summary>Packet kinds of <see cref="UdpReliableStream"/>.</summary>
public enum UdpPacketKind : byte { Syn = 1, SynAck, Data, Ack, Fin }

/// <summary>One message as it travels between peers: its type and its payload.</summary>
public sealed class ProtocolFrame(MessageType type, byte[] payload)
{
    public MessageType Type { get; } = type;
    public byte[] Payload { get; } = payload;

    /// <summary>Reads the JSON payload as <typeparamref name="T"/>.</summary>
    public T As<T>() => JsonCodec.Deserialize<T>(Payload);
}

/// <summary>JSON payloads of the control messages.</summary>
public static class JsonCodec
{
    public static string Serialize(object? value) => JsonConvert.SerializeObject(value);

    public static byte[] SerializeToBytes(object? value) => Encoding.UTF8.GetBytes(Serialize(value));

    /// <summary>
    /// A JSON "null" payload throws instead of returning null.
    /// </summary>
    public static T Deserialize<T>(byte[] payload)
        => JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(payload))
           ?? throw new InvalidDataException($"Empty {typeof(T).Name} payload.");
}

/// <summary>Binary payloads: screen frames, audio and file chunks, all big-endian.</summary>
public static class FrameCodec
{
    /// <summary>monitor (4), width (4), height (4), JPEG bytes.</summary>
    public static byte[] PackFrame(CapturedFrame frame)
    {
        // A frame on monitor 0 with 50,000 JPEG bytes packs into 50,012 bytes.
        var buffer = new byte[12 + frame.Data.Length];
        BinaryPrimitives.WriteInt32BigEndian(buffer, frame.MonitorIndex);
        BinaryPrimitives.WriteInt32BigEndian(buffer.AsSpan(4), frame.Width);
        BinaryPrimitives.WriteInt32BigEndian(buffer.AsSpan(8), frame.Height);
        frame.Data.CopyTo(buffer, 12);
        return buffer;
    }

    public static CapturedFrame UnpackFrame(byte[] payload)
    {
        // The range copies the image bytes out of the payload.
        if (payload.Length < 12) throw new InvalidDataException("Frame payload is too short.");
        return new CapturedFrame
        {
            MonitorIndex = BinaryPrimitives.ReadInt32BigEndian(payload),
            Width = BinaryPrimitives.ReadInt32BigEndian(payload.AsSpan(4)),
            Height = BinaryPrimitives.ReadInt32BigEndian(payload.AsSpan(8)),
            Data = payload[12..]
        };
    }

    /// <summary>sample rate (4), channels (2), bits per sample (2), PCM bytes.</summary>
    public static byte[] PackAudio(AudioPacket packet)
    {
        var buffer = new byte[8 + packet.Data.Length];
        BinaryPrimitives.WriteInt32BigEndian(buffer, packet.SampleRate);
        // Channels and bits per sample travel as 16-bit values. Anything above 32767 wraps on the
        // cast.
        BinaryPrimitives.WriteInt16BigEndian(buffer.AsSpan(4), (short)packet.Channels);
        BinaryPrimitives.WriteInt16BigEndian(buffer.AsSpan(6), (short)packet.BitsPerSample);
        packet.Data.CopyTo(buffer, 8);
        return buffer;
    }

    public static AudioPacket UnpackAudio(byte[] payload)
    {
        if (payload.Length < 8) throw new InvalidDataException("Audio payload is too short.");
        return new AudioPacket
        {
            SampleRate = BinaryPrimitives.ReadInt32BigEndian(payload),
            Channels = BinaryPrimitives.ReadInt16BigEndian(payload.AsSpan(4)),
            BitsPerSample = BinaryPrimitives.ReadInt16BigEndian(payload.AsSpan(6)),
            Data = payload[8..]
        };
    }

    /// <summary>transfer id (4), offset (8), data.</summary>
    public static byte[] PackFileChunk(int id, long offset, ReadOnlySpan<byte> data)
    {
        // Transfer 5 at offset 65536 with 100 bytes gives a 112-byte payload. The 64-bit offset
        // keeps positions exact in files past 4 GiB.
        var buffer = new byte[12 + data.Length];
        BinaryPrimitives.WriteInt32BigEndian(buffer, id);
        BinaryPrimitives.WriteInt64BigEndian(buffer.AsSpan(4), offset);
        data.CopyTo(buffer.AsSpan(12));
        return buffer;
    }

    /// <summary>
    /// Returns the transfer id, the offset and a copy of the data, in that order.
    /// </summary>
    public static (int, long, byte[]) UnpackFileChunk(byte[] payload)
    {
        if (payload.Length < 12) throw new InvalidDataException("File chunk payload is too short.");
        return (BinaryPrimitives.ReadInt32BigEndian(payload), BinaryPrimitives.ReadInt64BigEndian(payload.AsSpan(4)), payload[12..]);
    }
}
