// The non-Windows branch of this file is a STAND-IN for a sound device: where WASAPI is missing,
// it produces silence in the format below at the pace a real device would deliver it.
using System.Buffers.Binary;
using System.Threading.Channels;
using NAudio.Wave;
using Ozeki.Ext.EvsaZa.Core;

namespace Ozeki.Ext.EvsaZa.Audio;

/// <summary>Captures what this machine plays (WASAPI loopback on Windows) as 16-bit PCM packets.</summary>
internal sealed class AudioCapture : IDisposable
{
    /// <summary>
    /// Format and pace of the silence produced where WASAPI is missing.
    /// </summary>
    private const int StandInSampleRate = 48000, StandInChannels = 2, StandInBits = 16, BlockMilliseconds = 20;

    /// <summary>
    /// Holds at most 50 packets. When the reader falls behind, the oldest are dropped so sound
    /// stays current instead of lagging; on the silence path, 50 × 20 ms is 1 s.
    /// </summary>
    private readonly Channel<AudioPacket> _packets = Channel.CreateBounded<AudioPacket>(
        new BoundedChannelOptions(50) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
    private readonly CancellationTokenSource _cts = new();
    private WasapiLoopbackCapture? _loopback;

    private AudioCapture() { }

    /// <summary>Starts capturing; throws when the sound device cannot be opened.</summary>
    public static AudioCapture Start()
    {
        var capture = new AudioCapture();
        if (OperatingSystem.IsWindows())
        {
            // A failed start disposes the half-built capture before rethrowing.
            try { capture.StartLoopback(); }
            catch { capture.Dispose(); throw; }
        }
        else _ = capture.ProduceSilenceAsync(capture._cts.Token);
        return capture;
    }

    /// <summary>The captured packets, in order, until the capture is disposed.</summary>
    public IAsyncEnumerable<AudioPacket> ReadAllAsync(CancellationToken ct) => _packets.Reader.ReadAllAsync(ct);

    private void StartLoopback()
    {
        var loopback = new WasapiLoopbackCapture();
        // Extensible formats are reduced to their standard form so Encoding reads as IeeeFloat or
        // Pcm.
        var format = loopback.WaveFormat is WaveFormatExtensible extensible ? extensible.ToStandardWaveFormat() : loopback.WaveFormat;
        // Only 32-bit float is converted, and every other format is passed on with its own bit
        // depth.
        var isFloat = format.Encoding == WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 32;
        loopback.DataAvailable += (_, e) =>
        {
            if (e.BytesRecorded == 0) return;
            // TryWrite never blocks the capture callback. With DropOldest it only fails once the
            // writer is completed.
            _packets.Writer.TryWrite(new AudioPacket
            {
                SampleRate = format.SampleRate,
                Channels = format.Channels,
                BitsPerSample = isFloat ? 16 : format.BitsPerSample,
                Data = isFloat ? FloatToPcm16(e.Buffer, e.BytesRecorded) : e.Buffer.AsSpan(0, e.BytesRecorded).ToArray()
            });
        };
        // Completing the writer ends ReadAllAsync for the reader when the device stops.
        loopback.RecordingStopped += (_, e) =>
        {
            if (e.Exception is not null) Core.Log.Warn("Sound capture stopped: " + e.Exception.Message);
            _packets.Writer.TryComplete();
        };
        _loopback = loopback;
        loopback.StartRecording();
    }

    private static byte[] FloatToPcm16(byte[] buffer, int count)
    {
        // Each 4-byte float becomes one 2-byte sample, and a trailing partial sample is dropped.
        // For example, 3840 bytes in gives 960 samples and 1920 bytes out.
        var samples = count / 4;
        var pcm = new byte[samples * 2];
        for (var i = 0; i < samples; i++)
        {
            // Clamping to ±1 keeps the cast to short from overflowing: 1.0 gives 32767 and -1.0
            // gives -32767.
            var value = Math.Clamp(BitConverter.ToSingle(buffer, i * 4), -1f, 1f);
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2), (short)(value * short.MaxValue));
        }
        return pcm;
    }

    private async Task ProduceSilenceAsync(CancellationToken ct)
    {
        // 48000 × 2 × 16 / 8 = 192000 bytes per second, and × 20 / 1000 = 3840 bytes per block.
        var blockBytes = StandInSampleRate * StandInChannels * StandInBits / 8 * BlockMilliseconds / 1000;
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(BlockMilliseconds));
        try
        {
            // The timer paces the silence to real time, one block per 20 ms tick.
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
                _packets.Writer.TryWrite(new AudioPacket
                {
                    SampleRate = StandInSampleRate,
                    Channels = StandInChannels,
                    BitsPerSample = StandInBits,
                    Data = new byte[blockBytes]
                });
        }
        catch (OperationCanceledException) { }
    }

    public void Dispose()
    {
        // Cancelling stops the silence loop, disposing the loopback stops recording, and
        // completing the writer ends readers. TryComplete does nothing if RecordingStopped already
        // completed it.
        _cts.Cancel();
        _loopback?.Dispose();
        _packets.Writer.TryComplete();
    }
}
