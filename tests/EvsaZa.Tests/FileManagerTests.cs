using Ozeki.Ext.EvsaZa.Common;
using Ozeki.Ext.EvsaZa.Core;
using Ozeki.Ext.EvsaZa.FileTransfer;

namespace EvsaZa.Tests;

public class FileManagerTests
{
    [Fact]
    public async Task ViewerManagesTheHostsFilesThroughTheEngine()
    {
        // Unique folder names keep test runs apart inside the shared root.
        var remote = Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, "remote-" + Guid.NewGuid().ToString("N"))).FullName;
        var local = Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, "local-" + Guid.NewGuid().ToString("N"))).FullName;
        // Random content means a lost, reordered or truncated chunk fails the byte comparison.
        var content = new byte[200_000];
        Random.Shared.NextBytes(content);
        File.WriteAllBytes(Path.Combine(remote, "report.bin"), content);
        var viewerSettings = new EvsaZaSettings { EnableClipboard = false, DownloadDirectory = Path.Combine(local, "downloads") };
        var (host, viewer) = await TestEnvironment.ConnectAsync(viewerSettings);
        await using (host)
        await using (viewer)
        {
            Assert.NotEmpty(await viewer.GetRemoteDrivesAsync());
            var listing = await viewer.ListRemoteAsync(remote);
            var entry = Assert.Single(listing);
            Assert.Equal(("report.bin", 200_000L, false), (entry.Name, entry.Size, entry.IsDirectory));

            await viewer.DownloadAsync(Path.Combine(remote, "report.bin"), Path.Combine(local, "copy.bin"));
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(local, "copy.bin")));
            // Without a target path, the file lands in DownloadDirectory under its remote name.
            await viewer.DownloadAsync(Path.Combine(remote, "report.bin"));
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(local, "downloads", "report.bin")));

            await viewer.UploadAsync(Path.Combine(local, "copy.bin"), Path.Combine(remote, "uploaded.bin"));
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(remote, "uploaded.bin")));

            await viewer.CreateRemoteDirectoryAsync(Path.Combine(remote, "folder"));
            await viewer.RenameRemoteAsync(Path.Combine(remote, "uploaded.bin"), Path.Combine(remote, "folder", "moved.bin"));
            await viewer.DeleteRemoteAsync(Path.Combine(remote, "report.bin"));
            // After the rename and the delete, only the new folder remains.
            Assert.Equal(new[] { "folder" }, (await viewer.ListRemoteAsync(remote)).Select(e => e.Name));
            Assert.True(File.Exists(Path.Combine(remote, "folder", "moved.bin")));

            // A missing remote file surfaces locally as an IOException carrying the host's text.
            var missing = await Assert.ThrowsAsync<IOException>(() => viewer.DownloadAsync(Path.Combine(remote, "missing.bin"), Path.Combine(local, "missing.bin")));
            Assert.Contains("File not found", missing.Message);

            // Polled because the failure entry may be written after the exception is thrown.
            Assert.True(await TestEnvironment.WaitUntilAsync(() => File.ReadAllText(ConnectionLog.FilePath).Contains("TRANSFER FAILED")));
            var log = File.ReadAllText(ConnectionLog.FilePath);
            Assert.Contains("TRANSFER START", log);
            Assert.Contains("TRANSFER COMPLETE", log);
        }
    }

    [Fact]
    public async Task ADownloadThatCannotBeWrittenLocallyFailsEvenWhenTheHostReportsSuccess()
    {
        // No host is involved; frames are fed to the client by hand through HandleFrame.
        await using var client = new FileTransferClient(new PeerConnection(new MemoryStream()));
        // On Linux, every write to /dev/full fails with "No space left on device".
        var download = client.DownloadAsync("/remote/size-unknown.bin", "/dev/full");
        // TransferId 1 assumes this is the ID the client gave its first download.
        client.HandleFrame(new ProtocolFrame(MessageType.FileResponse, JsonCodec.SerializeToBytes(new FileResponseMessage { TransferId = 1, Ok = true, Size = -1 })));
        client.HandleFrame(new ProtocolFrame(MessageType.FileChunk, FrameCodec.PackFileChunk(1, 0, new byte[100_000])));
        // The host reports success, yet the local write failure must still fail the download.
        client.HandleFrame(new ProtocolFrame(MessageType.FileDone, JsonCodec.SerializeToBytes(new FileDoneMessage { TransferId = 1, Ok = true, BytesTransferred = 100_000 })));

        var error = await Assert.ThrowsAsync<IOException>(() => download);
        Assert.Contains("space", error.Message);
    }
}
