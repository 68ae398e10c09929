using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Ozeki.Ext.EvsaZa;
using Ozeki.Ext.EvsaZa.Core;

namespace EvsaZa.Tests;

public class ShellAndPortForwardTests
{
    [Fact]
    public async Task ShellCommandsReturnOutputAndExitCodeAndAreLogged()
    {
        var (host, viewer) = await TestEnvironment.ConnectAsync();
        await using (host)
        await using (viewer)
        {
            var echo = await viewer.SendShellCommandAsync(new ShellRequestMessage { Command = "echo hello-shell", TimeoutMs = 10_000 });
            Assert.Equal(0, echo.ExitCode);
            Assert.Equal("hello-shell", echo.StdOut.Trim());
            Assert.False(echo.TimedOut);

            // Output on stderr and a nonzero exit code still come back as a normal response, with
            // the caller's RequestId echoed.
            var request = new ShellRequestMessage { RequestId = "failing", Command = "echo broken >&2; exit 3", TimeoutMs = 10_000 };
            var failed = await viewer.SendShellCommandAsync(request);
            Assert.Equal("failing", failed.RequestId);
            Assert.Equal(3, failed.ExitCode);
            Assert.Equal("broken", failed.StdErr.Trim());

            // Every command is written to the connection log between start and end markers. The
            // expected strings include the log's column padding.
            var log = File.ReadAllText(ConnectionLog.FilePath);
            Assert.Contains("SHELL START", log);
            Assert.Contains("SHELL END", log);
            Assert.Contains("echo broken >&2; exit 3", log);
            Assert.Contains("Exit code:      3", log);
        }
    }

    [Fact]
    public async Task ShellCommandOutlivingItsTimeoutComesBackTimedOut()
    {
        var (host, viewer) = await TestEnvironment.ConnectAsync();
        await using (host)
        await using (viewer)
        {
            // Output written before the timeout is still returned. The upper bound of 10 s shows
            // the 30 s sleep is not waited out.
            var response = await viewer.SendShellCommandAsync(new ShellRequestMessage { Command = "echo started; sleep 30", TimeoutMs = 1000 });
            Assert.True(response.TimedOut);
            Assert.InRange(response.DurationMs, 900, 10_000);
            Assert.Equal("started", response.StdOut.Trim());
            Assert.Contains("Timed out:      yes", File.ReadAllText(ConnectionLog.FilePath));
        }
    }

    [Fact]
    public async Task TwoForwardedConnectionsExchangeBytesWithAServerOnlyTheHostDials()
    {
        using var echo = new EchoServer();
        var (host, viewer) = await TestEnvironment.ConnectAsync();
        await using (host)
        await using (viewer)
        {
            // The forward listens on its own new local port, and the host dials the target.
            var localPort = viewer.StartLocalPortForward("127.0.0.1", echo.Port);
            Assert.NotEqual(echo.Port, localPort);
            using var first = new TcpClient();
            using var second = new TcpClient();
            await first.ConnectAsync(IPAddress.Loopback, localPort);
            await second.ConnectAsync(IPAddress.Loopback, localPort);
            Assert.Equal("one", await ExchangeAsync(first, "one"));
            Assert.Equal("two", await ExchangeAsync(second, "two"));
            // Going back to the first connection shows that the two local connections stay
            // separate streams.
            Assert.Equal("again", await ExchangeAsync(first, "again"));
            // Each local connection opens its own connection from the host to the target.
            Assert.Equal(2, echo.Accepted);
        }
    }

    [Fact]
    public async Task ForwardToAClosedPortEndsTheLocalConnectionWithTheErrorLogged()
    {
        // Starting and then stopping a listener yields a port that nothing listens on.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        var (host, viewer) = await TestEnvironment.ConnectAsync();
        await using (host)
        await using (viewer)
        {
            var logs = new ConcurrentQueue<string>();
            viewer.ClientLog += logs.Enqueue;
            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, viewer.StartLocalPortForward("127.0.0.1", closedPort));
            // A read of 0 means the local connection was closed rather than left hanging; the 10 s
            // limit catches a hang.
            var read = await client.GetStream().ReadAsync(new byte[16]).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(0, read);
            Assert.True(await TestEnvironment.WaitUntilAsync(() => logs.Any(line => line.Contains($"127.0.0.1:{closedPort} closed by the host"))));
        }
    }

    [Fact]
    public async Task PortForwardWithoutASessionThrows()
    {
        await using var viewer = new EvsaZaEngine(new EvsaZaSettings { EnableClipboard = false, UseRendezvous = false });
        // With no session, the forward is refused before anything listens.
        Assert.Throws<InvalidOperationException>(() => viewer.StartLocalPortForward("127.0.0.1", 80));
    }

    private static async Task<string> ExchangeAsync(TcpClient client, string text)
    {
        var stream = client.GetStream();
        await stream.WriteAsync(Encoding.UTF8.GetBytes(text));
        // The buffer is sized by text.Length, which equals the UTF-8 byte count only for ASCII
        // text, as every caller here sends.
        var buffer = new byte[text.Length];
        // The echo can arrive in pieces, so read until the whole reply is in.
        await stream.ReadExactlyAsync(buffer).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        return Encoding.UTF8.GetString(buffer);
    }

    /// <summary>A TCP echo server at 127.0.0.1 that counts the connections it accepts.</summary>
    private sealed class EchoServer : IDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private int _accepted;

        public EchoServer()
        {
            _listener.Start();
            _ = AcceptAsync();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
        public int Accepted => Volatile.Read(ref _accepted);

        private async Task AcceptAsync()
        {
            try
            {
                while (true)
                {
                    var client = await _listener.AcceptTcpClientAsync();
                    Interlocked.Increment(ref _accepted);
                    // Each client is echoed on its own task, so the accept loop keeps taking
                    // connections.
                    _ = Task.Run(async () =>
                    {
                        using (client) await client.GetStream().CopyToAsync(client.GetStream());
                    });
                }
            }
            catch (Exception) { }
        }

        public void Dispose() => _listener.Stop();
    }
}
