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
        }
    }
}
