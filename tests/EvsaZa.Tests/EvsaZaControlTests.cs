using System.Net;
using System.Net.Sockets;
using Ozeki.Ext.EvsaZa;
using Ozeki.Ext.EvsaZa.Core;

namespace EvsaZa.Tests;

public class EvsaZaControlTests
{
    [Fact]
    public async Task SharesThisScreenUnderTheChosenIdAndPassword()
    {
        // Briefly takes a free loopback port to form a well-shaped host:port address.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var address = free.LocalEndpoint.ToString()!;
        free.Stop();

        using (var control = new EvsaZaControl(new EvsaZaSettings { DirectPort = 0, UseRendezvous = false, EnableClipboard = false }))
        {
            // An address without a port is rejected before anything starts.
            var bad = Assert.Throws<ArgumentException>(() => control.StartEvsaZaServer("127.0.0.1", "482913574", "share-pass"));
            Assert.Contains("host:port", bad.Message);
            Assert.False(control.IsServerRunning);

            control.StartEvsaZaServer(address, "482913574", "share-pass");
            Assert.True(control.IsServerRunning);
            Assert.Equal(address, control.Engine.Settings.RendezvousAddress);
            Assert.Equal(address, control.Engine.Settings.ConnectionAddress);

            await using (var viewer = new EvsaZaEngine(new EvsaZaSettings { EnableClipboard = false, UseRendezvous = false }))
            {
                await viewer.ConnectAsync($"127.0.0.1:{control.Engine.Host!.DirectPort}", "share-pass");
                Assert.True(viewer.IsConnected);
            }

            control.StopEvsaZaServer();
            Assert.False(control.IsServerRunning);
        }

        // A new control with default settings reads back the ID chosen above, so the ID outlives
        // the first instance.
        using var nextRun = new EvsaZaControl(new EvsaZaSettings());
        Assert.Equal("482913574", nextRun.ServerID);
    }
}
