/*
 * Answers a WebRTC offer as the non-initiating side using SIPSorcery, and exposes the data channel
 * labelled "evsaza" as a stream. Construct the session with an optional STUN URL, then call
 * AcceptOfferAsync: it applies the offer and returns an answer SDP with the gathered candidates
 * already inside. After sending that answer, await WaitForDataChannelAsync. Handlers registered in
 * the constructor feed three pieces of shared state: a queue of candidate strings, a
 * gathering-complete signal, and the channel result, which fails if the connection fails or
 * closes. The diagnostic properties report the nominated candidate pair by reading SIPSorcery
 * internals through reflection and fall back to empty strings.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using Ozeki.Ext.EvsaZa.Common;
using Ozeki.Ext.EvsaZa.Core;
using SIPSorcery.Net;
namespace Ozeki.Ext.EvsaZa.Net;
public sealed class WebRtcSession : IAsyncDisposable
{
    /// <summary>
    /// Looked up once per process. If the library has no such field this is null, and the candidate
    /// descriptions stay empty.
    /// </summary>
    private static readonly FieldInfo? IceChannelField = typeof(RTCPeerConnection)
        .GetField(
            "_rtpIceChannel",
            BindingFlags.Instance | BindingFlags.NonPublic);
    private readonly RTCPeerConnection _peer;
    /// <summary>
    /// Completing with RunContinuationsAsynchronously keeps awaiting code off SIPSorcery's event
    /// thread.
    /// </summary>
    private readonly TaskCompletionSource<DataChannelStream> _dataChannel = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<bool> _gatheringComplete = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// A concurrent queue because candidates arrive on library threads while AppendCandidates
    /// enumerates them.
    /// </summary>
    private readonly ConcurrentQueue<string> _candidates = new();
    private int _disposed;
    public WebRtcSession(string stunUrl)
    {
        var configuration = new RTCConfiguration();
        // Without a STUN URL no ICE servers are configured, so no server-reflexive candidates are
        // gathered.
        if (!string.IsNullOrWhiteSpace(stunUrl))
        {
            configuration.iceServers =
            [
                new RTCIceServer { urls = stunUrl }
            ];
        }
        _peer = new RTCPeerConnection(configuration);
        _peer.onicecandidate += candidate =>
        {
            if (!string.IsNullOrWhiteSpace(candidate?.candidate))
            {
                _candidates.Enqueue(candidate.candidate);
            }
        };
        _peer.onicegatheringstatechange += state =>
        {
            if (state == RTCIceGatheringState.complete)
            {
                _gatheringComplete.TrySetResult(true);
            }
        };
        _peer.ondatachannel += channel =>
        {
            // Channels with any other label are ignored. Only the first matching channel completes
            // the task, because later TrySetResult calls have no effect.
            if (!string.Equals(channel.label, "evsaza", StringComparison.Ordinal))
            {
                return;
            }
            _dataChannel.TrySetResult(new DataChannelStream(channel));
        };
        _peer.onconnectionstatechange += state =>
        {
            // Faults the channel task so waiters stop early. It also releases the gathering wait,
            // so AcceptOfferAsync does not sit out its full six seconds.
            if (state is RTCPeerConnectionState.failed or
                RTCPeerConnectionState.closed)
            {
                _dataChannel.TrySetException(
                    new IOException(
                        $"The WebRTC peer connection is {state}."));
                _gatheringComplete.TrySetResult(true);
            }
        };
    }
    public RTCPeerConnectionState ConnectionState => _peer.connectionState;
    public RTCIceConnectionState IceConnectionState => _peer.iceConnectionState;
    public RTCSctpTransportState? SctpState => _peer.sctp?.state;
    public int DataChannelCount => _peer.DataChannels.Count;
    /// <summary>
    /// Empty until ICE has nominated a pair or when the reflection path is unavailable.
    /// </summary>
    public string RemoteCandidateDescription
    {
        get
        {
            return TryGetNominatedCandidates(
                out _,
                out var remote) && remote is not null
                ? FormatCandidate(remote)
                : string.Empty;
        }
    }
    public string LocalCandidateDescription
    {
        get
        {
            return TryGetNominatedCandidates(
                out var local,
                out _) && local is not null
                ? FormatCandidate(local)
                : string.Empty;
        }
    }
    /// <summary>
    /// Empty unless both ends are known; otherwise formatted as "local -&gt; remote".
    /// </summary>
    public string SelectedCandidatePair
    {
        get
        {
            var local = LocalCandidateDescription;
            var remote = RemoteCandidateDescription;
            return local.Length > 0 && remote.Length > 0
                ? $"{local} -> {remote}"
                : string.Empty;
        }
    }
    /// <summary>
    /// Follows the non-public _rtpIceChannel field to its NominatedEntry property and then to the
    /// LocalCandidate and RemoteCandidate fields. A missing member yields null at that step, and
    /// any exception gives false.
    /// </summary>
    private bool TryGetNominatedCandidates(
        out RTCIceCandidate? local,
        out RTCIceCandidate? remote)
    {
        local = null;
        remote = null;
        try
        {
            var transport = IceChannelField?.GetValue(_peer);
            var entry = transport?.GetType().GetProperty(
                "NominatedEntry",
                BindingFlags.Instance | BindingFlags.Public)?.GetValue(transport);
            if (entry is null)
            {
                return false;
            }
            local = entry.GetType().GetField(
                "LocalCandidate",
                BindingFlags.Instance | BindingFlags.Public)?.GetValue(entry)
                as RTCIceCandidate;
            remote = entry.GetType().GetField(
                "RemoteCandidate",
                BindingFlags.Instance | BindingFlags.Public)?.GetValue(entry)
                as RTCIceCandidate;
            return local is not null && remote is not null;
        }
        catch
        {
            return false;
        }
    }
    private static string FormatCandidate(RTCIceCandidate candidate)
    {
        var address = candidate.address ?? string.Empty;
        // IPv6 addresses are bracketed so the port stays distinct. For example, fe80::1 on port
        // 5000 of type host formats as "[fe80::1]:5000 (host)".
        if (address.Contains(':') && !address.StartsWith('['))
        {
            address = "[" + address + "]";
        }
        return $"{address}:{candidate.port} ({candidate.type})";
    }
    public async Task<string> AcceptOfferAsync(
        string offerSdp,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(offerSdp))
        {
            throw new ArgumentException(
                "The WebRTC offer is empty.",
                nameof(offerSdp));
        }
        // The offer must be applied before createAnswer. Any result other than OK stops the
        // exchange with an exception.
        var remoteResult = _peer.setRemoteDescription(
            new RTCSessionDescriptionInit
            {
                type = RTCSdpType.offer,
                sdp = offerSdp
            });
        if (remoteResult != SetDescriptionResultEnum.OK)
        {
            throw new InvalidOperationException(
                $"The WebRTC offer was rejected: {remoteResult}.");
        }
        var answer = _peer.createAnswer();
        await _peer.setLocalDescription(answer).ConfigureAwait(false);
        // Opens a local channel labelled "evsaza-host" without awaiting it, and logs only
        // failures. This class never returns it; the stream comes only from ondatachannel with the
        // label "evsaza".
        _ = _peer.createDataChannel(
            "evsaza-host",
            null).ContinueWith(
            task => Log.Debug(
                "WebRTC placeholder data channel failed: " +
                task.Exception?.GetBaseException().Message),
            TaskContinuationOptions.OnlyOnFaulted);
        // Waits up to six seconds so the answer can carry the candidates gathered during that
        // time.
        await WaitForGatheringAsync(ct).ConfigureAwait(false);
        // Prefers the description SIPSorcery holds after gathering, and falls back to the answer
        // object created before it.
        var sdp = _peer.localDescription?.sdp?.ToString();
        if (string.IsNullOrWhiteSpace(sdp))
        {
            sdp = answer.sdp ?? string.Empty;
        }
        if (string.IsNullOrWhiteSpace(sdp))
        {
            throw new InvalidOperationException(
                "The WebRTC answer could not be generated.");
        }
        // Candidates go inside the SDP because the caller sends this answer as a single message.
        return AppendCandidates(sdp);
    }
    public async Task<DataChannelStream> WaitForDataChannelAsync(
        TimeSpan timeout,
        CancellationToken ct)
    {
        // Throws TimeoutException if no matching channel opens in time. An IOException set by a
        // failed or closed connection is rethrown here.
        var stream = await _dataChannel.Task.WaitAsync(
            timeout,
            ct).ConfigureAwait(false);
        Log.Info(
            $"WebRTC data channel '{stream.Channel.label}' opened.");
        return stream;
    }
    private async Task WaitForGatheringAsync(CancellationToken ct)
    {
        try
        {
            // Only the timeout is tolerated; caller cancellation propagates to AcceptOfferAsync.
            await _gatheringComplete.Task.WaitAsync(
                TimeSpan.FromSeconds(6),
                ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            Log.Debug(
                "WebRTC ICE gathering did not complete in time; sending the " +
                "candidates gathered so far.");
        }
    }
    private string AppendCandidates(string sdp)
    {
        // Removes any end-of-candidates marker, with either line ending, so it can be appended
        // once after the extra candidates.
        var body = sdp.Replace("a=end-of-candidates\r\n", string.Empty, StringComparison.Ordinal)
            .Replace("a=end-of-candidates\n", string.Empty, StringComparison.Ordinal);
        var builder = new StringBuilder(body);
        // Ensures the next appended line starts on a fresh line.
        if (!builder.ToString().EndsWith(
                "\r\n",
                StringComparison.Ordinal))
        {
            builder.Append("\r\n");
        }
        // Distinct drops candidates that the event reported more than once.
        foreach (var candidate in _candidates.Distinct(
                 StringComparer.Ordinal))
        {
            var text = candidate.Trim();
            if (text.Length == 0)
            {
                continue;
            }
            // Normalizes each candidate to an SDP attribute line. For example, "candidate:1 1 udp
            // ..." becomes "a=candidate:1 1 udp ...", and bare text gets "a=candidate:" in front.
            var line = text.StartsWith("a=", StringComparison.Ordinal)
                ? text
                : text.StartsWith("candidate:", StringComparison.Ordinal)
                    ? "a=" + text
                    : "a=candidate:" + text;
            // Checks the original body, so candidates the SDP already lists are not repeated.
            if (!body.Contains(line, StringComparison.Ordinal))
            {
                builder.Append(line).Append("\r\n");
            }
        }
        // Exactly one end marker closes the candidate list.
        builder.Append("a=end-of-candidates\r\n");
        return builder.ToString();
    }
    public async ValueTask DisposeAsync()
    {
        // Interlocked.Exchange makes repeated or concurrent calls release the peer connection only
        // once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        try
        {
            // Close and Dispose each swallow their own errors, so a failure in one does not skip
            // the other.
            _peer.close();
        }
        catch
        {
        }
        try
        {
            _peer.Dispose();
        }
        catch
        {
        }
        // Nothing here is asynchronous; this await only fits the ValueTask signature.
        await Task.CompletedTask.ConfigureAwait(false);
    }
}
