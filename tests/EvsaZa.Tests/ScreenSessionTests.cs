using System.Collections.Concurrent;
using System.Drawing;
using System.Runtime.InteropServices;
using Ozeki.Ext.EvsaZa;
using Ozeki.Ext.EvsaZa.Core;
using Ozeki.Ext.EvsaZa.Server;
using Ozeki.Ext.EvsaZa.Whiteboard;

namespace EvsaZa.Tests;

/// <summary>Screen frames, input, clipboard, session control and whiteboard; run under xvfb-run.</summary>
public class ScreenSessionTests
{
    [Fact]
    public async Task FrameIsAJpegOfTheScreenAtItsCapturedSize()
    {
        var (host, viewer) = await TestEnvironment.ConnectAsync();
        await using (host)
        await using (viewer)
        {
            // Earlier frames can still show the old screen, so wait for one whose centre pixel is
            // red.
            PaintScreen(0xFF0000);
            var monitor = Assert.Single(viewer.Client!.Monitors);
            var (frame, image) = await FrameAsync(viewer, i => IsRed(i.GetPixel(i.Width / 2, i.Height / 2)));
            using (image)
            {
                // With default settings the frame is not scaled: its size equals the monitor size
                // the client reported.
                Assert.Equal((monitor.Width, monitor.Height), (image.Width, image.Height));
                Assert.Equal((frame.Width, frame.Height), (image.Width, image.Height));
            }
        }
    }

    [Fact]
    public async Task NewViewerConfigChangesTheWidthOfTheNextFrames()
    {
        var (host, viewer) = await TestEnvironment.ConnectAsync();
        await using (host)
        await using (viewer)
        {
            var monitor = viewer.Client!.Monitors[0];
            await viewer.SetViewerConfigAsync(0, 30, 320, 5, false, false);
            var (frame, image) = await FrameAsync(viewer, i => i.Width == 320);
            // The height keeps the aspect ratio, rounded down. For example, a 1280x1024 monitor at
            // width 320 gives 1024*320/1280 = 256.
            using (image) Assert.Equal(monitor.Height * 320 / monitor.Width, image.Height);
            Assert.Equal(320, frame.Width);
        }
    }

    [Fact]
    public async Task MouseAndKeyEventsReachTheHostLog()
    {
        var (host, viewer) = await TestEnvironment.ConnectAsync();
        await using (host)
        await using (viewer)
        {
            var lines = new ConcurrentQueue<string>();
            host.Log += lines.Enqueue;
            // Positions are fractions of the screen, and the host logs them as sent.
            viewer.SendMouseMove(0.125, 0.875);
            viewer.SendMouseButton(1, true, 0.25, 0.5);
            viewer.SendMouseWheel(-120, 0.5, 0.5);
            // The host log marks this key as extended, and the expected text includes that flag.
            viewer.SendKey(0x2E, true);
            string[] expected =
            [
                "mouse move at 0.125,0.875", "mouse button 1 down at 0.25,0.5",
                "mouse wheel -120 at 0.5,0.5", "key 0x2E down (extended)"
            ];
            // Each event is checked on its own, not their order. Joining the lines as the failure
            // message shows what did arrive.
            Assert.True(await TestEnvironment.WaitUntilAsync(() => expected.All(e => lines.Any(l => l.Contains(e)))),
                string.Join("\n", lines));
        }
    }

    [Fact]
    public async Task ViewerTextRaisesTheHostsClipboardReceived()
    {
        // Clipboard is enabled explicitly here; the other viewers in these tests turn it off.
        var (host, viewer) = await TestEnvironment.ConnectAsync(new EvsaZaSettings { EnableClipboard = true, UseRendezvous = false });
        await using (host)
        await using (viewer)
        {
            var received = new ConcurrentQueue<ClipboardMessage>();
            host.ClipboardReceived += received.Enqueue;
            viewer.SendText("text from the viewer");
            Assert.True(await TestEnvironment.WaitUntilAsync(() => received.Any(m => m.Text == "text from the viewer")));
        }
    }

    [Fact]
    public async Task LockIsLoggedOnTheHost()
    {
        var (host, viewer) = await TestEnvironment.ConnectAsync();
        await using (host)
        await using (viewer)
        {
            var lines = new ConcurrentQueue<string>();
            host.HostLog += lines.Enqueue;
            viewer.SendSessionControl("lock");
            Assert.True(await TestEnvironment.WaitUntilAsync(() => lines.Any(l => l.Contains("lock the workstation"))));
        }
    }

    [Fact]
    public async Task UnknownSessionActionComesBackAsHostError()
    {
        var (host, viewer) = await TestEnvironment.ConnectAsync();
        await using (host)
        await using (viewer)
        {
            var errors = new ConcurrentQueue<string>();
            viewer.HostError += errors.Enqueue;
            viewer.SendSessionControl("reboot");
            Assert.True(await TestEnvironment.WaitUntilAsync(() => errors.Contains("Unknown session action 'reboot'.")));
        }
    }

    [Fact]
    public async Task WhiteboardReachesEveryViewerAndClearEmptiesTheHostsBoard()
    {
        var (host, viewer) = await TestEnvironment.ConnectAsync();
        // The count starts at 1 because the first viewer's session began inside ConnectAsync,
        // before this handler was attached. The second viewer takes it to 2.
        var started = 1;
        host.HostSessionStarted += _ => Interlocked.Increment(ref started);
        await using var other = new EvsaZaEngine(new EvsaZaSettings { EnableClipboard = false, UseRendezvous = false });
        await using (host)
        await using (viewer)
        {
            // The second viewer connects by address and port, not by ID.
            await other.ConnectAsync($"127.0.0.1:{host.Host!.DirectPort}", host.Password);
            Assert.True(await TestEnvironment.WaitUntilAsync(() => Volatile.Read(ref started) == 2));
            var mine = new ConcurrentQueue<WhiteboardMessage>();
            var theirs = new ConcurrentQueue<WhiteboardMessage>();
            viewer.Client!.WhiteboardReceived += mine.Enqueue;
            other.Client!.WhiteboardReceived += theirs.Enqueue;
            // The host's board is internal; read it the way the host session does.
            var board = host.Host!.Whiteboard;

            viewer.Client.SendWhiteboard(new WhiteboardMessage
            {
                Action = "stroke",
                Stroke = new WhiteboardStroke { Color = "#FF00FF00", Points = { new() { X = 0.1f, Y = 0.2f }, new() { X = 0.3f, Y = 0.4f } } }
            });
            // A stroke is delivered to every viewer, the sender included.
            Assert.True(await TestEnvironment.WaitUntilAsync(() => !mine.IsEmpty && !theirs.IsEmpty));
            Assert.All(new[] { mine.Single(), theirs.Single() }, m => Assert.Equal(2, m.Stroke!.Points.Count));
            // The host also keeps the stroke on its own board.
            Assert.Equal("#FF00FF00", Assert.Single(board.Strokes).Color);

            viewer.Client.SendWhiteboard(new WhiteboardMessage { Action = "clear" });
            Assert.True(await TestEnvironment.WaitUntilAsync(() => theirs.Any(m => m.Action == "clear")));
            // Clear empties the host's board as well as reaching the other viewer.
            Assert.Empty(board.Strokes);
        }
    }

    private static bool IsRed(Color c) => c.R > 200 && c.G < 60 && c.B < 60;

    /// <summary>The next frame whose decoded JPEG matches.</summary>
    private static async Task<(CapturedFrame, Bitmap)> FrameAsync(EvsaZaEngine viewer, Func<Bitmap, bool> match)
    {
        // Continuations run asynchronously, so the awaiting test does not resume on the thread
        // raising FrameReceived.
        var found = new TaskCompletionSource<(CapturedFrame, Bitmap)>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnFrame(CapturedFrame frame)
        {
            var image = new Bitmap(new MemoryStream(frame.Data));
            // Bitmaps that don't match, or that come after the result is set, are disposed here.
            // Only the returned bitmap belongs to the caller.
            if (!match(image) || !found.TrySetResult((frame, image))) image.Dispose();
        }
        viewer.FrameReceived += OnFrame;
        // The handler is removed in finally so later frames stop being decoded once the wait ends
        // or times out after 20 seconds.
        try { return await found.Task.WaitAsync(TimeSpan.FromSeconds(20)); }
        finally { viewer.FrameReceived -= OnFrame; }
    }

    /// <summary>Paints the X root window one colour, as xsetroot -solid does.</summary>
    private static void PaintScreen(uint rgb)
    {
        // A null name opens the display named by DISPLAY, which xvfb-run sets. A zero handle means
        // no X server is reachable.
        var display = XOpenDisplay(IntPtr.Zero);
        Assert.NotEqual(IntPtr.Zero, display);
        var root = XDefaultRootWindow(display);
        // The colour is passed as a raw pixel value; the red check relies on the display reading
        // it as 0xRRGGBB.
        XSetWindowBackground(display, root, rgb);
        XClearWindow(display, root);
        // Closing the display flushes the queued background and clear requests to the server.
        XCloseDisplay(display);
    }

    [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport("libX11.so.6")] private static extern IntPtr XDefaultRootWindow(IntPtr display);
    [DllImport("libX11.so.6")] private static extern int XSetWindowBackground(IntPtr display, IntPtr window, nuint pixel);
    [DllImport("libX11.so.6")] private static extern int XClearWindow(IntPtr display, IntPtr window);
    [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr display);
}
