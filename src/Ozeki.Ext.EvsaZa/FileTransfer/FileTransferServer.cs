using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ozeki.Ext.EvsaZa.Common;
using Ozeki.Ext.EvsaZa.Core;

namespace Ozeki.Ext.EvsaZa.FileTransfer;

/// <summary>
/// Serves viewer-initiated file-manager requests: drive listing, directory browsing, download,
/// upload, delete, create-directory and rename.
/// </summary>
/// <remarks>
/// Downloads are streamed in 64&#160;KiB chunks without buffering the whole file in memory, and a
/// single cancellation token cancels all active transfers when the session ends.
/// </remarks>
public sealed class FileTransferServer : IDisposable
{
    /// <summary>Size of one file-chunk frame in bytes.</summary>
    public const int ChunkSize = 64 * 1024;

    /// <summary>State of one in-progress upload, where chunks arrive after the request itself.</summary>
    private sealed class UploadState(FileStream stream, long expected, string path) : IAsyncDisposable
    {
        /// <summary>Serializes chunk writes and the cancellation check for this transfer.</summary>
        public SemaphoreSlim Gate { get; } = new(1, 1);

        /// <summary>The open destination file.</summary>
        public FileStream Stream { get; } = stream;

        /// <summary>The expected total size in bytes.</summary>
        public long Expected { get; } = expected;

        /// <summary>The local destination path.</summary>
        public string Path { get; } = path;

        /// <summary>Bytes written so far.</summary>
        public long Received { get; set; }

        /// <inheritdoc />
        public async ValueTask DisposeAsync() => await Stream.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>The peer connection the responses are sent over.</summary>
    private readonly PeerConnection _peer;

    /// <summary>Receives transfer-progress reports, which may be <c>null</c>.</summary>
    private readonly Action<TransferProgress>? _progress;

    /// <summary>Cancellation token that covers the whole session.</summary>
    private readonly CancellationToken _sessionToken;

    /// <summary>Upload transfers in progress, keyed by transfer ID.</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, UploadState> _uploads = new();

    /// <summary>Whether <see cref="Dispose"/> has already run.</summary>
    private bool _disposed;

    /// <summary>
    /// Creates the file transfer server.
    /// </summary>
    /// <param name="peer">The peer connection to send responses over.</param>
    /// <param name="sessionToken">Cancellation token that ends all transfers when the session closes.</param>
    /// <param name="progress">Receives progress reports for each transfer, or <c>null</c>.</param>
    public FileTransferServer(PeerConnection peer, CancellationToken sessionToken, Action<TransferProgress>? progress)
    {
        _peer = peer;
        _sessionToken = sessionToken;
        _progress = progress;
    }

    /// <summary>
    /// Handles one file-manager request, dispatching on its <see cref="FileAction"/>.
    /// </summary>
    /// <param name="request">The request to handle.</param>
    /// <returns>A task that represents the operation.</returns>
    public async Task HandleAsync(FileRequestMessage request)
    {
        // Once disposed, requests are dropped without sending any response.
        if (_disposed)
        {
            return;
        }

        try
        {
            switch (request.Action)
            {
                case FileAction.Drives:
                    await SendDrivesAsync(request).ConfigureAwait(false);
                    break;

                case FileAction.List:
                    await SendListingAsync(request).ConfigureAwait(false);
                    break;

                case FileAction.Download:
                    await SendFileAsync(request).ConfigureAwait(false);
                    break;

                case FileAction.Upload:
                    await ReceiveFileAsync(request).ConfigureAwait(false);
                    break;

                case FileAction.Delete:
                    await DeleteAsync(request).ConfigureAwait(false);
                    break;

                case FileAction.CreateDirectory:
                    await CreateDirectoryAsync(request).ConfigureAwait(false);
                    break;

                case FileAction.Rename:
                    await RenameAsync(request).ConfigureAwait(false);
                    break;

                default:
                    await SendResponseAsync(new FileResponseMessage
                    {
                        Ok = false,
                        Error = $"Unsupported file action {request.Action}.",
                        TransferId = request.TransferId
                    }).ConfigureAwait(false);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Every handler reports failure by throwing. The viewer then gets a failed response
            // with the transfer ID and path, and this method itself never throws.
            Log.Warn($"File transfer {request.Action} failed: {ex.Message}");

            try
            {
                await SendResponseAsync(new FileResponseMessage
                {
                    Ok = false,
                    Error = ex.Message,
                    TransferId = request.TransferId,
                    Path = request.Path
                }).ConfigureAwait(false);
            }
            catch (Exception sendEx)
            {
                // If the failure cannot be sent either, it is only logged, so a broken connection
                // does not escape the handler.
                Log.Debug($"Unable to report the file transfer error to the viewer: {sendEx.Message}");
            }

            // Every action other than Upload is labelled "download", so failed list, delete or
            // rename requests also show up as download entries.
            _progress?.Invoke(new TransferProgress
            {
                TransferId = request.TransferId,
                Direction = request.Action == FileAction.Upload ? "upload" : "download",
                Path = request.Path,
                Completed = true,
                Error = ex.Message
            });
        }
    }

    /// <summary>
    /// Resolves a viewer-supplied path, expanding an empty value to the user profile folder
    /// and turning a relative path into an absolute one under that folder.
    /// </summary>
    /// <param name="path">The raw path from the request.</param>
    /// <returns>The fully qualified local path.</returns>
    private static string ResolvePath(string path)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        // An empty or whitespace path means the user profile folder.
        if (string.IsNullOrWhiteSpace(path))
        {
            return home;
        }

        var trimmed = path.Trim();

        if (!Path.IsPathRooted(trimmed))
        {
            // Relative paths are resolved against the profile folder, not a current directory. For
            // example, "Documents\a.txt" becomes "<profile>\Documents\a.txt".
            return Path.GetFullPath(Path.Combine(home, trimmed));
        }

        return Path.GetFullPath(trimmed);
    }

    /// <summary>
    /// Enumerates the available drives, with volume labels where they can be read.
    /// </summary>
    /// <param name="request">The originating drive request.</param>
    /// <returns>A task that represents the operation.</returns>
    private async Task SendDrivesAsync(FileRequestMessage request)
    {
        var entries = new List<FileEntryInfo>();

        foreach (var drive in DriveInfo.GetDrives())
        {
            string displayName;

            // Reading VolumeLabel throws for drives that are not ready, such as an empty optical
            // drive, so those fall back to the bare drive name.
            try
            {
                displayName = string.IsNullOrWhiteSpace(drive.VolumeLabel)
                    ? drive.Name
                    : $"{drive.Name} ({drive.VolumeLabel})";
            }
            catch
            {
                displayName = drive.Name;
            }

            // Drives carry no write time here, so the current time is used.
            entries.Add(new FileEntryInfo
            {
                Name = displayName,
                Path = drive.RootDirectory.FullName,
                IsDirectory = true,
                ModifiedUtc = DateTime.UtcNow
            });
        }

        await SendResponseAsync(new FileResponseMessage
        {
            Ok = true,
            TransferId = request.TransferId,
            Path = string.Empty,
            Entries = entries
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Lists a directory, directories first, each group sorted by name, with at most 5000
    /// directories and 5000 files.
    /// </summary>
    /// <param name="request">The originating list request.</param>
    /// <returns>A task that represents the operation.</returns>
    private async Task SendListingAsync(FileRequestMessage request)
    {
        var directory = ResolvePath(request.Path);

        if (!Directory.Exists(directory))
        {
            // A missing directory becomes a failed response through the catch in HandleAsync.
            throw new DirectoryNotFoundException($"Directory not found: {directory}");
        }

        var entries = new List<FileEntryInfo>();

        // IgnoreInaccessible skips entries that cannot be accessed instead of aborting the
        // listing. AttributesToSkip None also lists hidden and system entries, which the default
        // options would skip.
        var options = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            RecurseSubdirectories = false,
            ReturnSpecialDirectories = false,
            AttributesToSkip = FileAttributes.None
        };

        // The cap applies to each group separately, so a listing holds at most 10,000 entries.
        // Which 5000 are kept follows enumeration order, not name, because sorting happens
        // afterwards.
        foreach (var subDirectory in Directory.EnumerateDirectories(directory, "*", options).Take(5000))
        {
            var info = new DirectoryInfo(subDirectory);
            entries.Add(new FileEntryInfo
            {
                Name = info.Name,
                Path = info.FullName,
                IsDirectory = true,
                ModifiedUtc = info.LastWriteTimeUtc
            });
        }

        foreach (var file in Directory.EnumerateFiles(directory, "*", options).Take(5000))
        {
            var info = new FileInfo(file);
            entries.Add(new FileEntryInfo
            {
                Name = info.Name,
                Path = info.FullName,
                IsDirectory = false,
                Size = info.Length,
                ModifiedUtc = info.LastWriteTimeUtc
            });
        }

        // Directories come before files. Within a group, names compare ordinally ignoring case, so
        // "apple" sorts before "Banana".
        entries.Sort((a, b) =>
            a.IsDirectory == b.IsDirectory
                ? string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase)
                : a.IsDirectory ? -1 : 1);

        await SendResponseAsync(new FileResponseMessage
        {
            Ok = true,
            TransferId = request.TransferId,
            Path = directory,
            Entries = entries
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Downloads a file to the viewer as a stream of file-chunk frames followed by a done frame,
    /// reporting progress as it goes.
    /// </summary>
    /// <param name="request">The originating download request.</param>
    /// <returns>A task that represents the operation.</returns>
    private async Task SendFileAsync(FileRequestMessage request)
    {
        var path = ResolvePath(request.Path);
        var info = new FileInfo(path);

        if (!info.Exists)
        {
            throw new FileNotFoundException($"File not found: {path}");
        }

        // The accepting response with the total size goes out before the file is opened. If
        // opening fails, the viewer receives this OK response followed by a failed one.
        await SendResponseAsync(new FileResponseMessage
        {
            Ok = true,
            TransferId = request.TransferId,
            Path = path,
            Size = info.Length
        }).ConfigureAwait(false);

        Log.Info($"Download started: {path} ({info.Length} bytes) to viewer.");

        // These share flags let other processes keep reading, writing or deleting the file during
        // the download.
        await using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete,
            ChunkSize,
            FileOptions.Asynchronous | FileOptions.SequentialScan);

        var buffer = new byte[ChunkSize];
        long offset = 0;

        // The loop is bounded by the length seen at the start, and it ends early on a zero read if
        // the file shrank. A 150,000-byte file goes out as chunks of 65,536, 65,536 and 18,928
        // bytes at offsets 0, 65,536 and 131,072.
        while (offset < info.Length && !_sessionToken.IsCancellationRequested)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(), _sessionToken).ConfigureAwait(false);

            if (read <= 0)
            {
                break;
            }

            // The write is awaited before the next read refills the shared buffer. Each frame
            // carries its offset within the file.
            await _peer.WriteAsync(new ProtocolFrame(
                MessageType.FileChunk,
                FrameCodec.PackFileChunk(request.TransferId, offset, buffer.AsSpan(0, read))
            ), _sessionToken).ConfigureAwait(false);

            offset += read;

            _progress?.Invoke(new TransferProgress
            {
                TransferId = request.TransferId,
                Direction = "download",
                Path = path,
                BytesTransferred = offset,
                TotalBytes = info.Length
            });
        }

        // BytesTransferred is the count actually sent, which can be below Size after cancellation
        // or an early end.
        await SendAsync(MessageType.FileDone, new FileDoneMessage
        {
            TransferId = request.TransferId,
            Ok = true,
            BytesTransferred = offset
        }).ConfigureAwait(false);

        _progress?.Invoke(new TransferProgress
        {
            TransferId = request.TransferId,
            Direction = "download",
            Path = path,
            BytesTransferred = offset,
            TotalBytes = info.Length,
            Completed = true
        });

        Log.Info($"Downloaded {path} ({offset} bytes) to viewer.");
    }

    /// <summary>
    /// Creates the destination file (and any missing folders), registers the upload state so chunks
    /// can be written into it, and acknowledges the request.
    /// </summary>
    /// <param name="request">The originating upload request.</param>
    /// <returns>A task that represents the operation.</returns>
    private async Task ReceiveFileAsync(FileRequestMessage request)
    {
        var path = ResolvePath(request.Path);
        var parent = Path.GetDirectoryName(path);

        // GetDirectoryName returns null for a root path, so the folder is created only when there
        // is one.
        if (!string.IsNullOrEmpty(parent))
        {
            Directory.CreateDirectory(parent);
        }

        // FileMode.Create truncates an existing file. The stream stays open after this method
        // returns. It belongs to the upload state until CompleteUploadAsync, FailUploadAsync or
        // Dispose closes it.
        var stream = new FileStream(
            path,
            FileMode.Create,
            FileAccess.Write,
            FileShare.Read,
            ChunkSize,
            FileOptions.Asynchronous | FileOptions.SequentialScan);

        var state = new UploadState(stream, request.Size, path);
        // The state is registered before the acknowledgement, so chunks sent right after it find
        // the transfer.
        _uploads[request.TransferId] = state;

        await SendResponseAsync(new FileResponseMessage
        {
            Ok = true,
            TransferId = request.TransferId,
            Path = path,
            Size = request.Size
        }).ConfigureAwait(false);

        // No chunk arrives for an empty file, and HandleChunkAsync only completes when Expected is
        // above zero, so a zero-byte upload is finished here.
        if (request.Size == 0)
        {
            await CompleteUploadAsync(request.TransferId).ConfigureAwait(false);
        }

        Log.Info($"Receiving upload to {path} ({request.Size} bytes).");
    }

    /// <summary>
    /// Handles one chunk of an in-progress upload, writing it under the per-transfer gate.
    /// </summary>
    /// <param name="transferId">The upload transfer ID.</param>
    /// <param name="offset">The chunk offset within the file.</param>
    /// <param name="data">The chunk bytes.</param>
    /// <returns>A task that represents the operation.</returns>
    public async Task HandleChunkAsync(int transferId, long offset, byte[] data)
    {
        // Chunks for unknown or already finished transfers are dropped silently.
        if (!_uploads.TryGetValue(transferId, out var state))
        {
            return;
        }

        // The wait is outside the try, so a cancelled wait never releases a gate it did not
        // acquire.
        await state.Gate.WaitAsync(_sessionToken).ConfigureAwait(false);

        try
        {
            // The transfer is checked again under the gate, because another chunk may have
            // completed or failed it while this one waited.
            if (!_uploads.ContainsKey(transferId))
            {
                return;
            }

            // Data is written at the stream's current position, so chunks must arrive in order.
            await state.Stream.WriteAsync(data.AsMemory(), _sessionToken).ConfigureAwait(false);
            state.Received += data.Length;

            _progress?.Invoke(new TransferProgress
            {
                TransferId = transferId,
                Direction = "upload",
                Path = state.Path,
                BytesTransferred = state.Received,
                TotalBytes = state.Expected
            });

            // An upload completes once Received reaches or passes Expected. With Expected 150,000,
            // the third chunk in the example above finishes it.
            if (state.Expected > 0 && state.Received >= state.Expected)
            {
                await CompleteUploadAsync(transferId).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // Any write error aborts the whole transfer rather than just this chunk.
            await FailUploadAsync(transferId, ex.Message).ConfigureAwait(false);
        }
        finally
        {
            state.Gate.Release();
        }
    }

    /// <summary>
    /// Finishes a successful upload: removes the state, disposes the file, reports the done frame,
    /// and logs completion.
    /// </summary>
    /// <param name="transferId">The upload transfer ID.</param>
    /// <returns>A task that represents the operation.</returns>
    private async Task CompleteUploadAsync(int transferId)
    {
        // TryRemove ensures only one of CompleteUploadAsync or FailUploadAsync acts on a transfer;
        // a later call finds nothing and returns.
        if (!_uploads.TryRemove(transferId, out var state))
        {
            return;
        }

        var bytes = state.Received;
        // The file is closed before FileDone is sent, so its data is written out by the time the
        // viewer is told the upload is done.
        await state.DisposeAsync().ConfigureAwait(false);

        await SendAsync(MessageType.FileDone, new FileDoneMessage
        {
            TransferId = transferId,
            Ok = true,
            BytesTransferred = bytes
        }).ConfigureAwait(false);

        _progress?.Invoke(new TransferProgress
        {
            TransferId = transferId,
            Direction = "upload",
            Path = state.Path,
            BytesTransferred = bytes,
            TotalBytes = state.Expected,
            Completed = true
        });

        Log.Info($"Upload completed: {state.Path} ({bytes} bytes).");
    }

    /// <summary>
    /// Aborts an upload after a write error: removes the state, disposes the file, reports a failed
    /// done frame, and logs a warning.
    /// </summary>
    /// <param name="transferId">The upload transfer ID.</param>
    /// <param name="error">The failure description.</param>
    /// <returns>A task that represents the operation.</returns>
    private async Task FailUploadAsync(int transferId, string error)
    {
        if (!_uploads.TryRemove(transferId, out var state))
        {
            return;
        }

        var bytes = state.Received;
        await state.DisposeAsync().ConfigureAwait(false);

        // This runs inside the chunk handler's catch, so a send failure is only logged and does
        // not throw from there.
        try
        {
            await SendAsync(MessageType.FileDone, new FileDoneMessage
            {
                TransferId = transferId,
                Ok = false,
                Error = error,
                BytesTransferred = bytes
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Debug($"Unable to report the failed upload to the viewer: {ex.Message}");
        }

        Log.Warn($"Upload failed: {state.Path} ({bytes} bytes): {error}");

        _progress?.Invoke(new TransferProgress
        {
            TransferId = transferId,
            Direction = "upload",
            Path = state.Path,
            BytesTransferred = bytes,
            TotalBytes = state.Expected,
            Completed = true,
            Error = error
        });
    }

    /// <summary>
    /// Deletes a file or directory (recursively, for directories) and acknowledges the request.
    /// </summary>
    /// <param name="request">The originating delete request.</param>
    /// <returns>A task that represents the operation.</returns>
    private async Task DeleteAsync(FileRequestMessage request)
    {
        var path = ResolvePath(request.Path);

        // Directories are checked first; a directory is deleted together with all of its contents.
        if (Directory.Exists(path))
        {
            Directory.Delete(path, true);
        }
        else if (File.Exists(path))
        {
            File.Delete(path);
        }
        else
        {
            throw new FileNotFoundException($"Path not found: {path}");
        }

        await SendResponseAsync(new FileResponseMessage
        {
            Ok = true,
            TransferId = request.TransferId,
            Path = path
        }).ConfigureAwait(false);

        Log.Info($"Deleted {path}.");
    }

    /// <summary>
    /// Creates a directory (including missing parents) and acknowledges the request.
    /// </summary>
    /// <param name="request">The originating create-directory request.</param>
    /// <returns>A task that represents the operation.</returns>
    private async Task CreateDirectoryAsync(FileRequestMessage request)
    {
        var path = ResolvePath(request.Path);
        Directory.CreateDirectory(path);

        await SendResponseAsync(new FileResponseMessage
        {
            Ok = true,
            TransferId = request.TransferId,
            Path = path
        }).ConfigureAwait(false);

        Log.Info($"Created directory {path}.");
    }

    /// <summary>
    /// Renames a file or directory and acknowledges the request.
    /// </summary>
    /// <param name="request">The originating rename request.</param>
    /// <returns>A task that represents the operation.</returns>
    private async Task RenameAsync(FileRequestMessage request)
    {
        var sourcePath = ResolvePath(request.Path);

        if (string.IsNullOrWhiteSpace(request.DestinationPath))
        {
            throw new ArgumentException("DestinationPath is required for rename.");
        }

        // Both paths resolve against the profile folder, not the source's folder. Renaming
        // "C:\x\a.txt" to "b.txt" moves it to "<profile>\b.txt".
        var destinationPath = ResolvePath(request.DestinationPath);

        if (!File.Exists(sourcePath) && !Directory.Exists(sourcePath))
        {
            throw new FileNotFoundException($"Path not found: {sourcePath}");
        }

        if (File.Exists(sourcePath))
        {
            // File.Move without overwrite throws when the destination exists, and the viewer
            // receives that error.
            File.Move(sourcePath, destinationPath);
        }
        else
        {
            Directory.Move(sourcePath, destinationPath);
        }

        await SendResponseAsync(new FileResponseMessage
        {
            Ok = true,
            TransferId = request.TransferId,
            Path = destinationPath
        }).ConfigureAwait(false);

        Log.Info($"Renamed {sourcePath} to {destinationPath}.");
    }

    /// <summary>
    /// Sends a file-response frame.
    /// </summary>
    /// <param name="response">The response to send.</param>
    /// <returns>A task that represents the operation.</returns>
    private Task SendResponseAsync(FileResponseMessage response)
    {
        return SendAsync(MessageType.FileResponse, response);
    }

    /// <summary>
    /// Sends a typed message frame to the peer with this session's cancellation token.
    /// </summary>
    /// <typeparam name="T">The payload type.</typeparam>
    /// <param name="type">The message type.</param>
    /// <param name="value">The payload.</param>
    /// <returns>A task that represents the operation.</returns>
    private Task SendAsync<T>(MessageType type, T value)
    {
        // Every send uses the session token, so pending sends abort when the session ends.
        return _peer.SendAsync(type, value, _sessionToken);
    }

    /// <summary>
    /// Closes all in-progress upload file streams and clears the upload map.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first, so new requests return early while the streams are being closed.
        _disposed = true;

        // Open uploads are closed without a FileDone frame. Chunks arriving later find no state
        // and are ignored.
        foreach (var state in _uploads.Values)
        {
            try
            {
                state.Stream.Dispose();
            }
            catch
            {
            }
        }

        _uploads.Clear();
    }
}
