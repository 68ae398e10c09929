using System.Collections.Concurrent;
using System.IO;
using Ozeki.Ext.EvsaZa.Common;
using Ozeki.Ext.EvsaZa.Core;


namespace Ozeki.Ext.EvsaZa.FileTransfer;

/// <summary>Controlling-side client: lists, downloads, uploads and manages files on the remote computer.</summary>
public sealed class FileTransferClient : IAsyncDisposable
{
    private readonly PeerConnection _peer;
    private readonly CancellationTokenSource _cts = new();
    private readonly ConcurrentDictionary<int, TaskCompletionSource<FileResponseMessage>> _responses = new();
    private readonly ConcurrentDictionary<int, DownloadState> _downloads = new();
    private readonly ConcurrentDictionary<int, TaskCompletionSource<FileDoneMessage>> _completions = new();
    private int _nextId;
    private const long ProgressStepBytes = 256 * 1024;

    public string DownloadDirectory { get; set; } = AppPaths.DownloadDirectory;

    public event Action<TransferProgress>? Progress;

    public FileTransferClient(PeerConnection peer)
    {
        _peer = peer;
    }

    /// <summary>Lists the files and subfolders of a remote directory.</summary>
    public async Task<IReadOnlyList<FileEntryInfo>> ListAsync(string path, CancellationToken ct = default)
    {
        var response = await RequestAsync(new FileRequestMessage { Action = FileAction.List, Path = path }, ct).ConfigureAwait(false);
        if (!response.Ok)
        {
            throw new IOException(response.Error ?? "Remote listing failed.");
        }
        return response.Entries;
    }

    /// <summary>Lists the remote machine's drives.</summary>
    public Task<IReadOnlyList<FileEntryInfo>> GetDrivesAsync(CancellationToken ct = default)
        => DrivesAsync(ct);

    private async Task<IReadOnlyList<FileEntryInfo>> DrivesAsync(CancellationToken ct)
    {
        var response = await RequestAsync(new FileRequestMessage { Action = FileAction.Drives }, ct).ConfigureAwait(false);
        if (!response.Ok)
        {
            throw new IOException(response.Error ?? "Remote drive listing failed.");
        }
        return response.Entries;
    }

    /// <summary>Downloads a remote file to the given local path, or into the download directory when none is given.</summary>
    public async Task DownloadAsync(string remotePath, string? localPath, CancellationToken ct = default)
    {
        var id = Interlocked.Increment(ref _nextId);
        var completion = NewCompletion(id);
        var target = string.IsNullOrWhiteSpace(localPath)
            ? ResolveDownloadPath(string.Empty, remotePath)
            : Path.GetFullPath(localPath);
        var parent = Path.GetDirectoryName(target);
        if (!string.IsNullOrEmpty(parent))
        {
            Directory.CreateDirectory(parent);
        }
        var stream = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.Read,
            FileTransferServer.ChunkSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
        var state = new DownloadState(stream, target, 0);
        _downloads[id] = state;
        try
        {
            var response = await RequestAsync(new FileRequestMessage
            {
                Action = FileAction.Download,
                Path = remotePath,
                TransferId = id,
            }, ct).ConfigureAwait(false);
            if (!response.Ok)
            {
                throw new IOException(response.Error ?? "Remote download failed.");
            }
            state.Total = response.Size;
            var done = await completion.Task.WaitAsync(TimeSpan.FromMinutes(30), ct).ConfigureAwait(false);
            if (!done.Ok)
            {
                throw new IOException(done.Error ?? "Remote download failed.");
            }
            var actualSize = new FileInfo(target).Length;
            if (response.Size >= 0 && actualSize != response.Size)
            {
                throw new IOException($"Remote download is incomplete ({actualSize} of {response.Size} bytes).");
            }
        }
        catch
        {
            if (_downloads.TryRemove(id, out var pending))
            {
                await pending.DisposeAsync().ConfigureAwait(false);
            }
            throw;
        }
        finally
        {
            _completions.TryRemove(id, out _);
        }
    }

    /// <summary>Uploads a local file to the given remote path.</summary>
    public async Task UploadAsync(string localPath, string remotePath, CancellationToken ct = default)
    {
        var info = new FileInfo(localPath);
        if (!info.Exists)
        {
            throw new FileNotFoundException("Local file not found: " + localPath);
        }
        var id = Interlocked.Increment(ref _nextId);
        var completion = NewCompletion(id);
        var response = await RequestAsync(new FileRequestMessage
        {
            Action = FileAction.Upload,
            Path = remotePath,
            TransferId = id,
            Size = info.Length,
        }, ct).ConfigureAwait(false);
        if (!response.Ok)
        {
            _completions.TryRemove(id, out _);
            throw new IOException(response.Error ?? "Remote upload rejected.");
        }
        try
        {
            await using var stream = new FileStream(localPath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite, FileTransferServer.ChunkSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
            var buffer = new byte[FileTransferServer.ChunkSize];
            long offset = 0;
            long lastReported = 0;
            while (offset < info.Length)
            {
                var read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false);
                if (read <= 0)
                {
                    break;
                }
                await _peer.WriteAsync(new ProtocolFrame(MessageType.FileChunk,
                    FrameCodec.PackFileChunk(id, offset, buffer.AsSpan(0, read))), ct).ConfigureAwait(false);
                offset += read;
                if (offset - lastReported >= ProgressStepBytes || offset >= info.Length)
                {
                    lastReported = offset;
                    Progress?.Invoke(new TransferProgress
                    {
                        TransferId = id,
                        Direction = "upload",
                        Path = remotePath,
                        BytesTransferred = offset,
                        TotalBytes = info.Length,
                    });
                }
            }
            var done = await completion.Task.WaitAsync(TimeSpan.FromMinutes(30), ct).ConfigureAwait(false);
            if (!done.Ok)
            {
                throw new IOException(done.Error ?? "Remote upload failed.");
            }
            if (done.BytesTransferred != info.Length)
            {
                throw new IOException($"Remote upload is incomplete ({done.BytesTransferred} of {info.Length} bytes).");
            }
        }
        finally
        {
            _completions.TryRemove(id, out _);
        }
    }

    /// <summary>Deletes a remote file or folder.</summary>
    public async Task DeleteAsync(string remotePath, CancellationToken ct = default)
    {
        var response = await RequestAsync(new FileRequestMessage { Action = FileAction.Delete, Path = remotePath }, ct).ConfigureAwait(false);
        if (!response.Ok)
        {
            throw new IOException(response.Error ?? "Remote delete failed.");
        }
    }

    /// <summary>Creates a remote directory.</summary>
    public async Task CreateDirectoryAsync(string remotePath, CancellationToken ct = default)
    {
        var response = await RequestAsync(new FileRequestMessage { Action = FileAction.CreateDirectory, Path = remotePath }, ct).ConfigureAwait(false);
        if (!response.Ok)
        {
            throw new IOException(response.Error ?? "Remote directory creation failed.");
        }
    }

    /// <summary>Renames or moves a remote file or folder.</summary>
    public async Task RenameAsync(string remotePath, string destinationPath, CancellationToken ct = default)
    {
        var response = await RequestAsync(new FileRequestMessage
        {
            Action = FileAction.Rename,
            Path = remotePath,
            DestinationPath = destinationPath,
        }, ct).ConfigureAwait(false);
        if (!response.Ok)
        {
            throw new IOException(response.Error ?? "Remote rename failed.");
        }
    }

    private async Task<FileResponseMessage> RequestAsync(FileRequestMessage request, CancellationToken ct)
    {
        if (request.TransferId == 0)
        {
            request.TransferId = Interlocked.Increment(ref _nextId);
        }
        var completion = new TaskCompletionSource<FileResponseMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        _responses[request.TransferId] = completion;
        try
        {
            await _peer.SendAsync(MessageType.FileRequest, request, ct).ConfigureAwait(false);
            return await completion.Task.WaitAsync(TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
        }
        finally
        {
            _responses.TryRemove(request.TransferId, out _);
        }
    }

    /// <summary>Handles a file-transfer frame. Returns false for frames of other types.</summary>
    public bool HandleFrame(ProtocolFrame frame)
    {
        switch (frame.Type)
        {
            case MessageType.FileResponse:
            {
                var response = frame.As<FileResponseMessage>();
                if (_responses.TryRemove(response.TransferId, out var tcs))
                {
                    tcs.TrySetResult(response);
                }
                return true;
            }
            case MessageType.FileChunk:
            {
                var (id, _, data) = FrameCodec.UnpackFileChunk(frame.Payload);
                if (_downloads.TryGetValue(id, out var state) && !state.Failed)
                {
                    try
                    {
                        state.Stream.Write(data);
                        state.Received += data.Length;
                        if (state.Received - state.LastReported >= ProgressStepBytes)
                        {
                            state.LastReported = state.Received;
                            Progress?.Invoke(new TransferProgress
                            {
                                TransferId = id,
                                Direction = "download",
                                Path = state.Path,
                                BytesTransferred = state.Received,
                                TotalBytes = state.Total,
                            });
                        }
                    }
                    catch (Exception exception)
                    {
                        state.Failed = true;
                        state.Error = exception.Message;
                        // The state stays registered, so the done message is reported as the failure it is.
                        _ = state.DisposeAsync();
                        Progress?.Invoke(new TransferProgress
                        {
                            TransferId = id,
                            Direction = "download",
                            Path = state.Path,
                            BytesTransferred = state.Received,
                            TotalBytes = state.Total,
                            Completed = true,
                            Error = exception.Message,
                        });
                    }
                }
                return true;
            }
            case MessageType.FileDone:
            {
                var done = frame.As<FileDoneMessage>();
                if (_downloads.TryRemove(done.TransferId, out var state))
                {
                    try { state.Stream.Flush(); state.Stream.Dispose(); }
                    catch (Exception exception) when (!state.Failed) { state.Failed = true; state.Error = exception.Message; }
                    catch { }
                    Progress?.Invoke(new TransferProgress
                    {
                        TransferId = done.TransferId,
                        Direction = "download",
                        Path = state.Path,
                        BytesTransferred = done.BytesTransferred,
                        TotalBytes = state.Total,
                        Completed = true,
                        Error = done.Error ?? (state.Failed ? state.Error : null),
                    });
                    if (state.Failed && done.Ok)
                    {
                        done = new FileDoneMessage
                        {
                            TransferId = done.TransferId,
                            Ok = false,
                            Error = state.Error ?? "The download could not be written locally.",
                            BytesTransferred = state.Received,
                        };
                    }
                }
                if (_completions.TryRemove(done.TransferId, out var tcs))
                {
                    tcs.TrySetResult(done);
                }
                return true;
            }
            default:
                return false;
        }
    }

    private TaskCompletionSource<FileDoneMessage> NewCompletion(int id)
    {
        var tcs = new TaskCompletionSource<FileDoneMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        _completions[id] = tcs;
        return tcs;
    }

    private string ResolveDownloadPath(string suggested, string remotePath)
    {
        var name = string.IsNullOrWhiteSpace(suggested) ? Path.GetFileName(remotePath) : Path.GetFileName(suggested);
        if (string.IsNullOrWhiteSpace(name))
        {
            name = "remote-file";
        }
        var destination = Path.Combine(DownloadDirectory, name);
        if (!File.Exists(destination))
        {
            return destination;
        }
        // Avoid clobbering existing files: append a counter.
        var stem = Path.GetFileNameWithoutExtension(name);
        var extension = Path.GetExtension(name);
        for (var i = 1; i < 10000; i++)
        {
            var candidate = Path.Combine(DownloadDirectory, $"{stem} ({i}){extension}");
            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }
        return destination;
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        foreach (var state in _downloads.Values)
        {
            await state.DisposeAsync().ConfigureAwait(false);
        }
        _downloads.Clear();
        foreach (var tcs in _responses.Values)
        {
            tcs.TrySetCanceled();
        }
        foreach (var tcs in _completions.Values)
        {
            tcs.TrySetCanceled();
        }
        _responses.Clear();
        _completions.Clear();
        _cts.Dispose();
    }

    private sealed class DownloadState : IAsyncDisposable
    {
        public FileStream Stream { get; }
        public string Path { get; }
        public long Total { get; set; }
        public long Received { get; set; }
        public long LastReported { get; set; }
        public bool Failed { get; set; }
        public string? Error { get; set; }

        public DownloadState(FileStream stream, string path, long total)
        {
            Stream = stream;
            Path = path;
            Total = total;
        }

        public async ValueTask DisposeAsync()
        {
            try { await Stream.FlushAsync().ConfigureAwait(false); } catch { }
            await Stream.DisposeAsync().ConfigureAwait(false);
        }
    }
}
