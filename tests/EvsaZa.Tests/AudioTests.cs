using System.Collections.Concurrent;
using Ozeki.Ext.EvsaZa.Common;
using Ozeki.Ext.EvsaZa.Core;

namespace EvsaZa.Tests;

public class AudioTests
{
    [Fact]
    public async Task ViewerWithAudioHearsTheHostUntilItStopsAndAgainAfterStartAudio()
    {
        var (host, viewer) = await TestEnvironment.ConnectAsync(new EvsaZaSettings { EnableAudio = true, EnableClipboard = false, UseRendezvous = false });
        await using (host)
        await using (viewer)
        {
            var packets = new ConcurrentQueue<AudioPacket>();
            viewer.AudioReceived += packets.Enqueue;
            Assert.True(await TestEnvironment.WaitUntilAsync(() => packets.Count >= 5));
            Assert.NotNull(viewer.Client!.Audio);
            // 3840 bytes is 20 ms of 48 kHz stereo 16-bit audio: 48000 × 2 × 2 × 0.02.
            Assert.All(packets, p => Assert.Equal((48000, 2, 16, 3840), (p.SampleRate, p.Channels, p.BitsPerSample, p.Data.Length)));

            viewer.StopAudio();
            // The first wait lets packets in flight arrive. The second window must then add none.
            await Task.Delay(300);
            var afterStop = packets.Count;
            await Task.Delay(300);
            Assert.Equal(afterStop, packets.Count);

            viewer.StartAudio();
            Assert.True(await TestEnvironment.WaitUntilAsync(() => packets.Count >= afterStop + 5));
        }
    }

    [Fact]
    public void FrameCodecAudioRoundTrip()
    {
        // The byte 250 checks that values above 127 survive unchanged.
        var packet = new AudioPacket { SampleRate = 44100, Channels = 1, BitsPerSample = 16, Data = [1, 2, 3, 250] };
        var back = FrameCodec.UnpackAudio(FrameCodec.PackAudio(packet));
        Assert.Equal((44100, 1, 16), (back.SampleRate, back.Channels, back.BitsPerSample));
        Assert.Equal(packet.Data, back.Data);
    }
}
