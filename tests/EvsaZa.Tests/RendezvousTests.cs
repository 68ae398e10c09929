using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Ozeki.Ext.EvsaZa;
using Ozeki.Ext.EvsaZa.Core;
using Rendezvous;

namespace EvsaZa.Tests;

/// <summary>Connecting by ID: through the rendezvous stand-in (UDP and TCP punch) and through the embedded relay.</summary>
public class RendezvousTests
{
    /// <summary>
    /// In UDP mode the host sees the viewer address with a "udp " prefix and gets exactly one punch
    /// request. In TCP mode it gets none.
    /// </summary>
    [Theory]
    [InlineData(true, "Direct (UDP hole punch)", "udp 127.0.0.1:")]
    [InlineData(false, "Direct (hole punch)", "127.0.0.1:")]
    public async Task ViewerConnectsByIdThroughTheRendezvous(bool udp, string transport, string viewerAddress)
    {
        await using var rendezvous = new RendezvousStandIn();
        rendezvous.Start(0, udp);
        var settings = TestEnvironment.HostSettings();
        settings.UseRendezvous = true;
        settings.RendezvousHost = "127.0.0.1";
        settings.RendezvousPort = rendezvous.Port;
        await using var host = new EvsaZaEngine(settings);
        var hostLog = new ConcurrentQueue<string>();
        var sessions = new ConcurrentQueue<string>();
        var punches = new ConcurrentQueue<PunchRequestMessage>();
        host.HostLog += hostLog.Enqueue;
        host.HostSessionStarted += session => sessions.Enqueue(session.ViewerAddress);
        host.PunchRequested += punches.Enqueue;
        host.StartHost();
        // Wait until the rendezvous has acknowledged the host before the viewer looks its ID up.
        Assert.True(await TestEnvironment.WaitUntilAsync(() => hostLog.Any(line => line.Contains("acknowledged"))));

        await using var viewer = new EvsaZaEngine(new EvsaZaSettings
        {
            EnableClipboard = false,
            RendezvousHost = "127.0.0.1",
            RendezvousPort = rendezvous.Port
        });
        await viewer.ConnectAsync(host.Id, host.Password);

        Assert.Equal(transport, viewer.LastTransport);
        await AssertListsFilesAsync(viewer);
        Assert.StartsWith(viewerAddress, Assert.Single(sessions));
        // A punch request arrives only in UDP mode, and only once.
        Assert.Equal(udp, punches.Count == 1);
    }

    [Fact]
    public async Task ViewersConnectByIdThroughTheRelayOneAfterAnother()
    {
        await using var relay = StartRelay(out var relayLog);
        await using var host = StartRelayHost(relay);
        var sessions = new ConcurrentQueue<string>();
        host.HostSessionStarted += session => sessions.Enqueue(session.ViewerAddress);

        for (var i = 0; i < 2; i++)
        {
            // This is checked before every viewer, not just the first, so the second connect does
            // not race the host's registration at the relay.
            Assert.True(await TestEnvironment.WaitUntilAsync(() => relay.Relay!.RegisteredHostCount == 1));
            await using var viewer = new EvsaZaEngine(new EvsaZaSettings
            {
                EnableClipboard = false,
                UseRendezvous = false,
                RelayHost = "127.0.0.1",
                RelayPort = relay.Relay!.Port
            });
            await viewer.ConnectAsync(host.Id, host.Password);
            Assert.Equal("Relay", viewer.LastTransport);
            await AssertListsFilesAsync(viewer);
        }

        // Through the relay the host never learns the viewer's address, so both sessions report
        // "unknown".
        Assert.Equal(new[] { "unknown", "unknown" }, sessions);
        // There is one bridge line per viewer, so both connects went through the relay.
        Assert.Equal(2, relayLog.Count(line => line.Contains($"Bridging viewer to host {host.Id}")));
    }

    [Fact]
    public async Task IdUnknownToTheRendezvousFallsBackToTheRelay()
    {
        await using var rendezvous = new RendezvousStandIn();
        rendezvous.Start(0);
        await using var relay = StartRelay(out _);
        await using var host = StartRelayHost(relay);
        Assert.True(await TestEnvironment.WaitUntilAsync(() => relay.Relay!.RegisteredHostCount == 1));
        await using var viewer = new EvsaZaEngine(new EvsaZaSettings
        {
            EnableClipboard = false,
            RendezvousHost = "127.0.0.1",
            RendezvousPort = rendezvous.Port,
            RelayHost = "127.0.0.1",
            RelayPort = relay.Relay!.Port
        });
        var viewerLog = new ConcurrentQueue<string>();
        viewer.ClientLog += viewerLog.Enqueue;

        await viewer.ConnectAsync(host.Id, host.Password);

        // The rendezvous miss is logged, then the connect carries on through the relay.
        Assert.Contains(viewerLog, line => line.Contains($"Rendezvous: Host {host.Id} is not registered."));
        Assert.Equal("Relay", viewer.LastTransport);
        Assert.True(viewer.IsConnected);
    }

    [Fact]
    public async Task IdUnknownToTheRelayFailsAsOffline()
    {
        await using var relay = StartRelay(out _);
        await using var viewer = new EvsaZaEngine(new EvsaZaSettings
        {
            EnableClipboard = false,
            UseRendezvous = false,
            RelayHost = "127.0.0.1",
            RelayPort = relay.Relay!.Port
        });
        // With rendezvous off and no host registered for the ID, the connect throws and leaves the
        // viewer disconnected.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => viewer.ConnectAsync("123456789", "any-password"));
        Assert.Equal("Host 123456789 is offline.", error.Message);
        Assert.False(viewer.IsConnected);
    }

    [Fact]
    public async Task ARelayWhosePortWasTakenStartsOnALaterTry()
    {
        // Port 0 lets the OS pick a free port. Holding the listener open keeps that port taken.
        var taken = new TcpListener(IPAddress.Loopback, 0);
        taken.Start();
        var port = ((IPEndPoint)taken.LocalEndpoint).Port;
        await using var engine = new EvsaZaEngine(new EvsaZaSettings { UseRendezvous = false });
        // The failed bind must not leave the engine stuck: once the port is freed, the same engine
        // binds it.
        Assert.Throws<SocketException>(() => engine.StartRelay(port, "127.0.0.1"));

        taken.Stop();
        engine.StartRelay(port, "127.0.0.1");
        Assert.Equal(port, engine.Relay!.Port);
    }

    private static EvsaZaEngine StartRelay(out ConcurrentQueue<string> log)
    {
        var relay = new EvsaZaEngine(new EvsaZaSettings { UseRendezvous = false });
        // Port 0 picks a free port; callers read the real one from Relay.Port.
        relay.StartRelay(0, "127.0.0.1");
        var lines = new ConcurrentQueue<string>();
        relay.Relay!.Log += lines.Enqueue;
        log = lines;
        return relay;
    }

    /// <summary>A host registered only at the relay, rendezvous off.</summary>
    private static EvsaZaEngine StartRelayHost(EvsaZaEngine relay)
    {
        var settings = TestEnvironment.HostSettings();
        settings.RelayHost = "127.0.0.1";
        settings.RelayPort = relay.Relay!.Port;
        var host = new EvsaZaEngine(settings);
        host.StartHost();
        return host;
    }

    private static async Task AssertListsFilesAsync(EvsaZaEngine viewer)
    {
        // Each listing gets a fresh folder, so the single-entry assertion sees only the file
        // written here.
        var folder = Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, "listed-" + Guid.NewGuid().ToString("N"))).FullName;
        File.WriteAllText(Path.Combine(folder, "seen.txt"), "by id");
        Assert.Equal("seen.txt", Assert.Single(await viewer.ListRemoteAsync(folder)).Name);
    }
}
