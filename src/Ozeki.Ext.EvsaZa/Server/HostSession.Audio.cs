using Ozeki.Ext.EvsaZa.Audio;
using Ozeki.Ext.EvsaZa.Common;
using Ozeki.Ext.EvsaZa.Core;

namespace Ozeki.Ext.EvsaZa.Server;

/// <summary>The host's sound, sent to the viewer while its Config enables audio.</summary>
public sealed partial class HostSession
{
    private readonly object _audioSync = new();
    private AudioCapture? _audio;

    // A Config's EnableAudio is the viewer's request: it is set at connect when the viewer logged in
    // with audio, or later by StartAudio() (which needs no audio request at login).
    partial void ConfigureAudio(ConfigMessage config)
    {
        if (!config.EnableAudio)
        {
            StopAudio();
            return;
        }
        AudioCapture capture;
        lock (_audioSync)
        {
            if (_audio is not null || _cts.IsCancellationRequested) return;
            capture = _audio = AudioCapture.Start();
        }
        _service.Report($"Sending sound to {ViewerName} ({ViewerId}).");
        _ = SendAudioAsync(capture, _cts.Token);
    }

    private async Task SendAudioAsync(AudioCapture capture, CancellationToken ct)
    {
        try
        {
            await foreach (var packet in capture.ReadAllAsync(ct).ConfigureAwait(false))
                await _peer.WriteAsync(new ProtocolFrame(MessageType.Audio, FrameCodec.PackAudio(packet)), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            Core.Log.Debug("Host session: sound not sent: " + ex.Message);
        }
    }

    partial void StopAudio()
    {
        AudioCapture? capture;
        lock (_audioSync)
        {
            capture = _audio;
            _audio = null;
        }
        if (capture is null) return;
        capture.Dispose();
        _service.Report($"Sound to {ViewerName} ({ViewerId}) stopped.");
    }
}
