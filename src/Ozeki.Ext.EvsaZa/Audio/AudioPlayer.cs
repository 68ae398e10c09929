using NAudio.Wave;
using Ozeki.Ext.EvsaZa.Core;

namespace Ozeki.Ext.EvsaZa.Audio;

/// <summary>Plays the host's sound on the viewer (WaveOut on Windows; elsewhere there is no output device and packets are dropped).</summary>
public sealed class AudioPlayer : IDisposable
{
    private readonly object _sync = new();
    private WaveOutEvent? _output;
    private BufferedWaveProvider? _buffer;
    private bool _unavailable;
    private bool _disposed;

    /// <summary>Queues one packet; the output opens on the first packet and again when the format changes.</summary>
    public void Add(AudioPacket packet)
    {
        // Packets off Windows and empty packets are dropped before the lock is taken.
        if (!OperatingSystem.IsWindows() || packet.Data.Length == 0) return;
        lock (_sync)
        {
            // After a failed open, packets are dropped until Stop clears _unavailable.
            if (_disposed || _unavailable) return;
            var format = _buffer?.WaveFormat;
            // Any change of rate, channels or bit depth reopens the output and drops audio still
            // queued in the old format.
            if (format is null || format.SampleRate != packet.SampleRate || format.Channels != packet.Channels || format.BitsPerSample != packet.BitsPerSample)
            {
                StopOutput();
                // The WaveFormat constructor takes rate, bits, channels in that order.
                if (!TryOpen(new WaveFormat(packet.SampleRate, packet.BitsPerSample, packet.Channels))) return;
            }
            _buffer!.AddSamples(packet.Data, 0, packet.Data.Length);
        }
    }

    private bool TryOpen(WaveFormat format)
    {
        // Buffers at most 1 s. With DiscardOnBufferOverflow, samples beyond that are dropped
        // instead of throwing.
        var buffer = new BufferedWaveProvider(format) { BufferDuration = TimeSpan.FromSeconds(1), DiscardOnBufferOverflow = true };
        var output = new WaveOutEvent { DesiredLatency = 150 };
        try
        {
            output.Init(buffer);
            output.Play();
        }
        catch (Exception ex)
        {
            // No output device (or one that refuses the format): the session goes on without sound.
            output.Dispose();
            _unavailable = true;
            Core.Log.Warn($"Sound output unavailable ({format}): {ex.Message}");
            return false;
        }
        _buffer = buffer;
        _output = output;
        return true;
    }

    private void StopOutput()
    {
        _output?.Dispose();
        _output = null;
        _buffer = null;
    }

    /// <summary>Stops playing and drops what is queued; a later packet opens the output again.</summary>
    public void Stop()
    {
        lock (_sync)
        {
            StopOutput();
            // Clearing _unavailable lets the next packet try the device again.
            _unavailable = false;
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            // Set under the lock, so an Add already waiting cannot reopen the output after
            // Dispose.
            _disposed = true;
            StopOutput();
        }
    }
}
