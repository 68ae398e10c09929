using Ozeki.Ext.EvsaZa;
using Ozeki.Ext.EvsaZa.Core;

namespace EvsaZa.Tests;

public class DirectConnectionTests
{
    [Fact]
    public async Task ViewerLogsInAtTheHostsDirectPort()
    {
        var (host, viewer) = await TestEnvironment.ConnectAsync();
        await using (host)
        await using (viewer)
        {
            Assert.True(viewer.IsConnected);
            Assert.Equal(ConnectionState.Connected, viewer.State);
            Assert.Equal("Direct", viewer.LastTransport);
            Assert.Equal("test-host", viewer.Client!.Handshake!.HostName);
            // Polled rather than read once, since the entry is not assumed to be written when
            // connect returns.
            Assert.True(await TestEnvironment.WaitUntilAsync(() => File.ReadAllText(ConnectionLog.FilePath).Contains("CONNECTED")));
        }
    }

    [Fact]
    public async Task WrongPasswordFailsWithTheHostsErrorAndIsLogged()
    {
        await using var host = new EvsaZaEngine(TestEnvironment.HostSettings());
        host.StartHost();
        await using var viewer = new EvsaZaEngine(new EvsaZaSettings { DisplayName = "rejected-viewer", EnableClipboard = false });
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => viewer.ConnectAsync($"127.0.0.1:{host.Host!.DirectPort}", "not-the-password"));
        Assert.Equal("Wrong password.", error.Message);
        Assert.False(viewer.IsConnected);
        var log = File.ReadAllText(ConnectionLog.FilePath);
        Assert.Contains("LOGIN REJECTED", log);
        Assert.Contains("rejected-viewer", log);
    }

    [Fact]
    public async Task PingRaisesLatencyUpdated()
    {
        var (host, viewer) = await TestEnvironment.ConnectAsync();
        await using (host)
        await using (viewer)
        {
            var latency = new TaskCompletionSource<long>();
            viewer.LatencyUpdated += value => latency.TrySetResult(value);
            await viewer.PingAsync();
            // Only a range is checked, because loopback latency may be reported as 0.
            Assert.InRange(await latency.Task.WaitAsync(TimeSpan.FromSeconds(10)), 0, 10_000);
        }
    }
}
