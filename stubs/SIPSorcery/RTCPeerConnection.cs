// Stand-in for the SIPSorcery WebRTC library (SIPSorcery.Net), which NuGet does not serve here.
// Only what WebRtcSession and DataChannelStream call, written from those callers: it answers an
// offer with an answer built from it, offers one loopback host candidate, then reports gathering
// complete. No remote peer exists, so no data channel ever opens.
using System.Text;

namespace SIPSorcery.Net;

public enum RTCSdpType { offer, answer }

public enum SetDescriptionResultEnum { OK, Error }

public enum RTCIceGatheringState { @new, gathering, complete }

public enum RTCPeerConnectionState { @new, connecting, connected, disconnected, failed, closed }

public enum RTCIceConnectionState { @new, checking, connected, completed, disconnected, failed, closed }

public enum RTCSctpTransportState { Connecting, Connected, Closed }

public sealed class RTCIceServer
{
    public string urls { get; set; } = string.Empty;
}

public sealed class RTCConfiguration
{
    public List<RTCIceServer> iceServers { get; set; } = new();
}

public sealed class RTCSessionDescriptionInit
{
    public RTCSdpType type { get; set; }
    public string sdp { get; set; } = string.Empty;
}

public sealed class RTCIceCandidate
{
    public string candidate { get; set; } = string.Empty;
    public string address { get; set; } = string.Empty;
    public ushort port { get; set; }
    public string type { get; set; } = "host";
}

public sealed class RTCSctpTransport
{
    public RTCSctpTransportState state { get; internal set; } = RTCSctpTransportState.Closed;
}

public sealed class RTCDataChannel
{
    public string label { get; set; } = string.Empty;
    public event Action<RTCDataChannel, byte[]>? onmessage;

    /// <summary>Without a remote peer the bytes go nowhere.</summary>
    public void send(byte[] data)
    {
    }
}

public sealed class RTCPeerConnection : IDisposable
{
    private RTCSessionDescriptionInit? _remote;
    private bool _closed;

    /// <summary>The ICE servers are not asked: the only candidate is a loopback host candidate.</summary>
    public RTCPeerConnection(RTCConfiguration? configuration)
    {
    }

    public event Action<RTCIceCandidate>? onicecandidate;
    public event Action<RTCIceGatheringState>? onicegatheringstatechange;
    public event Action<RTCDataChannel>? ondatachannel;
    public event Action<RTCPeerConnectionState>? onconnectionstatechange;

    public RTCPeerConnectionState connectionState { get; private set; } = RTCPeerConnectionState.@new;
    public RTCIceConnectionState iceConnectionState { get; private set; } = RTCIceConnectionState.@new;
    public RTCSctpTransport? sctp { get; private set; }
    public List<RTCDataChannel> DataChannels { get; } = new();
    public RTCSessionDescriptionInit? localDescription { get; private set; }

    public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit description)
    {
        if (_closed || string.IsNullOrWhiteSpace(description.sdp) || !description.sdp.TrimStart().StartsWith("v=0", StringComparison.Ordinal))
        {
            return SetDescriptionResultEnum.Error;
        }
        _remote = description;
        return SetDescriptionResultEnum.OK;
    }

    /// <summary>An answer that mirrors the offer's media sections with this side's own session line.</summary>
    public RTCSessionDescriptionInit createAnswer()
    {
        if (_remote is null) throw new InvalidOperationException("No remote offer was set.");
        var builder = new StringBuilder();
        builder.Append("v=0\r\n");
        builder.Append($"o=- {Environment.TickCount64} 1 IN IP4 127.0.0.1\r\n");
        builder.Append("s=-\r\n");
        builder.Append("t=0 0\r\n");
        foreach (var line in _remote.sdp.Split('\n').Select(l => l.TrimEnd('\r')))
        {
            if (line.StartsWith("m=", StringComparison.Ordinal) || line.StartsWith("c=", StringComparison.Ordinal)
                || line.StartsWith("a=mid:", StringComparison.Ordinal) || line.StartsWith("a=sctp-port:", StringComparison.Ordinal))
            {
                builder.Append(line).Append("\r\n");
            }
            else if (line == "a=setup:actpass")
            {
                builder.Append("a=setup:passive\r\n");
            }
        }
        return new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = builder.ToString() };
    }

    public Task setLocalDescription(RTCSessionDescriptionInit description)
    {
        localDescription = description;
        onicegatheringstatechange?.Invoke(RTCIceGatheringState.gathering);
        var port = (ushort)Random.Shared.Next(49152, 65535);
        onicecandidate?.Invoke(new RTCIceCandidate
        {
            candidate = $"candidate:1 1 udp 2130706431 127.0.0.1 {port} typ host",
            address = "127.0.0.1",
            port = port,
            type = "host"
        });
        onicegatheringstatechange?.Invoke(RTCIceGatheringState.complete);
        return Task.CompletedTask;
    }

    public Task<RTCDataChannel> createDataChannel(string label, object? init)
    {
        var channel = new RTCDataChannel { label = label };
        DataChannels.Add(channel);
        return Task.FromResult(channel);
    }

    public void close()
    {
        if (_closed) return;
        _closed = true;
        connectionState = RTCPeerConnectionState.closed;
        iceConnectionState = RTCIceConnectionState.closed;
        onconnectionstatechange?.Invoke(RTCPeerConnectionState.closed);
    }

    public void Dispose() => close();
}
