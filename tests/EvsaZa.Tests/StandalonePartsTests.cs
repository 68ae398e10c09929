using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Ozeki.Ext.EvsaZa.ClipboardFile;
using Ozeki.Ext.EvsaZa.Core;
using Ozeki.Ext.EvsaZa.Ipc;
using Ozeki.Ext.EvsaZa.Lan;
using Ozeki.Ext.EvsaZa.Net;
using Ozeki.Ext.EvsaZa.Update;
using Ozeki.Ext.EvsaZa.Whiteboard;

namespace EvsaZa.Tests;

/// <summary>The library's parts that run on their own: updates, whiteboard, clipboard staging, LAN listening, WebRTC answer, IPC.</summary>
public class StandalonePartsTests
{
    [Fact]
    public async Task UpdateCheckReturnsOnlyANewerVersion()
    {
        using var server = new LoopbackHttp();
        var checker = new UpdateChecker();
        // Only 1.7.0 is expected to count as newer. The other two versions, one with a leading
        // "v", must give null.
        foreach (var (version, newer) in new[] { ("1.7.0", true), ("1.6.0", false), ("v1.5.9", false) })
        {
            server.Files["/manifest.json"] = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new UpdateManifest { Version = version }));
            var manifest = await checker.CheckAsync(server.Url("/manifest.json"));
            Assert.Equal(newer ? version : null, manifest?.Version);
        }
    }

    [Fact]
    public async Task UpdateDownloadIsWrittenOnlyWhenItsSha256Matches()
    {
        using var server = new LoopbackHttp();
        var build = RandomNumberGenerator.GetBytes(4096);
        server.Files["/build.zip"] = build;
        var checker = new UpdateChecker();
        var folder = NewFolder();
        var manifest = new UpdateManifest { Version = "1.7.0", Url = server.Url("/build.zip"), Sha256 = Convert.ToHexString(SHA256.HashData(build)) };

        // The target folder "ok" does not exist yet; the download has to create it.
        var staged = await checker.DownloadAsync(manifest, Path.Combine(folder, "ok", "build.zip"));
        Assert.Equal(build, File.ReadAllBytes(staged!));

        // When the hash does not match the bytes, the download returns null and leaves no file at
        // the target path.
        manifest.Sha256 = new string('0', 64);
        var rejected = Path.Combine(folder, "bad.zip");
        Assert.Null(await checker.DownloadAsync(manifest, rejected));
        Assert.False(File.Exists(rejected));
    }

    [Fact]
    public void WhiteboardStrokesSurviveJsonAndRenderInTheirColour()
    {
        var board = new WhiteboardModel();
        var stroke = board.BeginStroke("#FFFF0000", 6);
        board.AddPoint(stroke, 0.1f, 0.5f);
        board.AddPoint(stroke, 0.9f, 0.5f);

        var copy = new WhiteboardModel();
        copy.FromJson(board.ToJson());
        var restored = Assert.Single(copy.Strokes);
        Assert.Equal("#FFFF0000", restored.Color);
        // The JSON round trip keeps the points and their order.
        Assert.Equal(new[] { 0.1f, 0.9f }, restored.Points.Select(p => p.X));

        using var png = new Bitmap(new MemoryStream(copy.RenderPng(100, 40, Color.White)));
        // The stroke runs across at half height, so (50,20) lies on the 6-pixel line. (50,2) is
        // far from it and keeps the background colour.
        var middle = png.GetPixel(50, 20);
        Assert.True(middle.R > 200 && middle.G < 60 && middle.B < 60, $"expected red, got {middle}");
        Assert.Equal(Color.White.ToArgb(), png.GetPixel(50, 2).ToArgb());
    }

    [Fact]
    public async Task WhiteboardSerializesAndRendersWhilePointsAreAdded()
    {
        var board = new WhiteboardModel();
        var stroke = board.BeginStroke("#FF0000FF", 2);
        // 20,000 points are added first, so serializing and rendering take long enough to overlap
        // with the pen task.
        for (var i = 0; i < 20_000; i++) board.AddPoint(stroke, i / 20_000f, 0.5f);
        using var drawing = new CancellationTokenSource();
        // A pen keeps adding points on another thread. Serializing and rendering while the list
        // grows must not throw.
        var pen = Task.Run(() => { for (var i = 0; i < 200_000 && !drawing.IsCancellationRequested; i++) board.AddPoint(stroke, 0.5f, 0.5f); });
        try
        {
            for (var i = 0; i < 10; i++)
            {
                // The pen only adds points, so every snapshot holds at least the first 20,000.
                Assert.True(JsonConvert.DeserializeObject<List<WhiteboardStroke>>(System.Text.Encoding.UTF8.GetString(board.ToJson()))![0].Points.Count >= 20_000);
                Assert.NotEmpty(board.RenderPng(20, 20, Color.White));
            }
        }
        finally
        {
            // Cancel and await the pen so it stops before the test ends and any exception it threw
            // comes out here.
            drawing.Cancel();
            await pen;
        }
    }

    [Fact]
    public void StagingCopiesFilesAndFoldersRenamesADuplicateAndCleanupRemovesIt()
    {
        var source = NewFolder();
        Directory.CreateDirectory(Path.Combine(source, "one"));
        Directory.CreateDirectory(Path.Combine(source, "two"));
        Directory.CreateDirectory(Path.Combine(source, "docs", "inner"));
        File.WriteAllText(Path.Combine(source, "one", "notes.txt"), "first");
        File.WriteAllText(Path.Combine(source, "two", "notes.txt"), "second");
        File.WriteAllText(Path.Combine(source, "docs", "inner", "deep.txt"), "deep");
        var root = Path.Combine(NewFolder(), "stage");

        // Two files are both named notes.txt, and the second is stored as "notes (1).txt". The
        // folder is copied with its subfolders.
        var manifest = ClipboardFileStager.Stage(new[]
        {
            Path.Combine(source, "one", "notes.txt"), Path.Combine(source, "two", "notes.txt"), Path.Combine(source, "docs")
        }, root);

        Assert.Equal("first", File.ReadAllText(Path.Combine(root, "notes.txt")));
        Assert.Equal("second", File.ReadAllText(Path.Combine(root, "notes (1).txt")));
        Assert.Equal("deep", File.ReadAllText(Path.Combine(root, "docs", "inner", "deep.txt")));
        var written = JsonConvert.DeserializeObject<ClipboardFileManifest>(File.ReadAllText(Path.Combine(root, "manifest.json")))!;
        Assert.Equal(new[] { false, false, true }, written.Items.Select(i => i.IsDirectory));
        // "first" is 5 bytes.
        Assert.Equal(5, written.Items[0].Size);
        Assert.Equal(new[] { "notes.txt", "notes (1).txt", "docs" }, written.Items.Select(i => i.Name));

        ClipboardFileStager.Cleanup(manifest);
        // Cleanup removes the whole staging root, manifest included.
        Assert.False(Directory.Exists(root));
    }

    [Fact]
    public async Task LanListenerRecordsAnnouncedPeersButSkipsItsOwnId()
    {
        int port;
        // Bind port 0 to find a free UDP port, then release it for the listener.
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        var previousId = IdentityProvider.LocalId;
        // LocalId is process-wide, so the previous value is restored in finally for the other
        // tests.
        IdentityProvider.LocalId = "111111111";
        try
        {
            using var discovery = new LanDiscovery();
            var found = new TaskCompletionSource<LanPeer>(TaskCreationOptions.RunContinuationsAsynchronously);
            discovery.PeerFound += peer => found.TrySetResult(peer);
            discovery.StartListening(port);

            using var sender = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            foreach (var id in new[] { "111111111", "222222222" })
            {
                // The packet StartAnnouncing sends, unicast to 127.0.0.1 instead of broadcast.
                var packet = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new LanPeer { Id = id, Name = "peer-" + id, Port = 21118, Address = "0.0.0.0" });
                await sender.SendAsync(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, port));
            }

            // The packet with the listener's own ID is sent first and skipped, so the first peer
            // found is 222222222.
            var peer = await found.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("222222222", peer.Id);
            var listed = Assert.Single(discovery.Peers);
            Assert.Equal(("peer-222222222", "127.0.0.1", 21118), (listed.Name, listed.Address, listed.Port));
        }
        finally
        {
            IdentityProvider.LocalId = previousId;
        }
    }

    [Fact]
    public async Task WebRtcAnswerCarriesTheCandidatesAndOneEndOfCandidates()
    {
        await using var session = new WebRtcSession("stun:127.0.0.1:3478");
        // A blank offer is rejected before any negotiation.
        await Assert.ThrowsAsync<ArgumentException>(() => session.AcceptOfferAsync(" ", CancellationToken.None));

        // The offer has one host candidate and is marked complete. The answer must list its own
        // candidates followed by a single end-of-candidates line, last.
        const string offer = "v=0\r\no=- 1 1 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\n" +
            "m=application 9 UDP/DTLS/SCTP webrtc-datachannel\r\nc=IN IP4 0.0.0.0\r\na=mid:0\r\na=setup:actpass\r\n" +
            "a=sctp-port:5000\r\na=candidate:1 1 udp 1 127.0.0.1 50000 typ host\r\na=end-of-candidates\r\n";
        var answer = await session.AcceptOfferAsync(offer, CancellationToken.None);

        Assert.StartsWith("v=0\r\n", answer);
        Assert.Contains("m=application 9 UDP/DTLS/SCTP webrtc-datachannel\r\n", answer);
        // The offer's actpass setup is answered as passive.
        Assert.Contains("a=setup:passive\r\n", answer);
        Assert.Matches(@"\r\na=candidate:1 1 udp \d+ 127\.0\.0\.1 \d+ typ host\r\n", answer);
        Assert.Single(answer.Split("\r\n"), line => line == "a=end-of-candidates");
        Assert.EndsWith("a=end-of-candidates\r\n", answer);
    }

    [Fact]
    public async Task IpcServerAnswersThroughItsHandlerAndSaysWhenThereIsNone()
    {
        // A unique pipe name keeps concurrent test runs off each other's pipe.
        var pipe = "evsaza-test-" + Guid.NewGuid().ToString("N")[..12];
        using var channel = new IpcChannel(pipe);
        channel.StartServer();

        // With no handler registered, the server still answers, with an error instead of silence.
        var unhandled = await IpcChannel.SendAsync("status", pipeName: pipe);
        Assert.Equal((false, "No IPC handler is registered."), (unhandled!.Ok, unhandled.Error));

        channel.RequestReceived += request => request.Command == "give-up"
            ? throw new TaskCanceledException()
            : Task.FromResult(new IpcResponse { Ok = true, Payload = request.Command + ":" + request.Payload });
        var answered = await IpcChannel.SendAsync("echo", "hello", pipe);
        Assert.Equal((true, "echo:hello"), (answered!.Ok, answered.Payload));

        // A handler that gives up ends only its own request; the server goes on serving.
        Assert.Null(await IpcChannel.SendAsync("give-up", pipeName: pipe));
        var again = await IpcChannel.SendAsync("echo", "again", pipe);
        Assert.Equal((true, "echo:again"), (again!.Ok, again.Payload));
    }

    private static string NewFolder()
    {
        var folder = Path.Combine(TestEnvironment.Root, "standalone-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Serves <see cref="Files"/> by path at http://127.0.0.1 on a free port.</summary>
    private sealed class LoopbackHttp : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly string _prefix;

        public Dictionary<string, byte[]> Files { get; } = new();

        public LoopbackHttp()
        {
            // Bind port 0 to find a free TCP port, then release it for HttpListener.
            using (var probe = new TcpListener(IPAddress.Loopback, 0))
            {
                probe.Start();
                _prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            }
            _listener.Prefixes.Add(_prefix);
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        /// <summary>
        /// The trailing slash is trimmed so Url("/x") does not produce "//x".
        /// </summary>
        public string Url(string path) => _prefix.TrimEnd('/') + path;

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose closes the listener, and this ends the loop.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                if (Files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
                    await context.Response.OutputStream.WriteAsync(body);
                else
                    context.Response.StatusCode = 404;
                // Closing the response sends it; unknown paths go out as 404 with an empty body.
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
