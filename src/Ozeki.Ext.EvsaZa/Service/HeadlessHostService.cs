using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ozeki.Ext.EvsaZa.Core;
using Ozeki.Ext.EvsaZa.Ipc;

namespace Ozeki.Ext.EvsaZa.Service;

/// <summary>
/// Runs the EvsaZa host without a GUI and accepts control commands over IPC.
/// </summary>
public sealed class HeadlessHostService : IAsyncDisposable
{
    private readonly EvsaZaEngine _engine;
    private readonly IpcChannel _ipc;
    private readonly CancellationTokenSource _cts = new CancellationTokenSource();
    private int _disposed;

    /// <summary>
    /// Creates the headless service.
    /// </summary>
    /// <param name="settings">Optional settings override.</param>
    public HeadlessHostService(EvsaZaSettings? settings = null)
    {
        _engine = new EvsaZaEngine(settings);
        // The handler reads Log when a message arrives, so handlers added to this service after
        // construction still get engine messages.
        _engine.Log += msg => Log?.Invoke(msg);
        _ipc = new IpcChannel(IpcChannel.DefaultPipeName);
        // Every request on the pipe is answered by HandleIpcAsync.
        _ipc.RequestReceived += HandleIpcAsync;
    }

    /// <summary>Log output from the engine.</summary>
    public event Action<string>? Log;

    /// <summary>Starts the host session (and optionally the relay) and the IPC control channel.</summary>
    /// <param name="startRelay">If true, also starts the self-hosted relay.</param>
    /// <param name="relayPort">Relay TCP port.</param>
    /// <param name="ct">Cancellation token.</param>
    public async Task StartAsync(bool startRelay = false, int relayPort = 21116, CancellationToken ct = default)
    {
        // The pipe opens before the relay and host start. If either of those throws, the pipe
        // stays open until DisposeAsync.
        _ipc.StartServer();
        if (startRelay)
        {
            _engine.StartRelay(relayPort, "0.0.0.0");
        }
        _engine.StartHost();
        Log?.Invoke("EvsaZa headless host started with id " + _engine.Id + ".");
        await Task.CompletedTask;
    }

    /// <summary>Handles commands sent over the IPC channel.</summary>
    private Task<IpcResponse> HandleIpcAsync(IpcRequest request)
    {
        IpcResponse response;
        // Commands match case-insensitively, so "STATUS" and "status" are the same command.
        switch (request.Command.ToLowerInvariant())
        {
            case "status":
                // Payload looks like {"Id":"…","Host":true,"Client":false,"Relay":false}. Keys
                // follow the anonymous type's order, and the tests rely on Id coming directly
                // before Host.
                response = new IpcResponse
                {
                    Ok = true,
                    Payload = JsonConvert.SerializeObject(new { Id = _engine.Id, Host = _engine.IsHostRunning, Client = _engine.IsConnected, Relay = _engine.Relay != null }),
                };
                break;

            case "start-host":
                response = StartHostFromIpc();
                break;

            case "stop-host":
                response = StopHostFromIpc();
                break;

            default:
                // The error echoes the command as sent, not the lower-cased form.
                response = new IpcResponse { Ok = false, Error = $"Unknown command '{request.Command}'." };
                break;
        }
        return Task.FromResult(response);
    }

    private IpcResponse StartHostFromIpc()
    {
        _engine.StartHost();
        return new IpcResponse { Ok = true, Payload = $"Host {_engine.Id} running={_engine.IsHostRunning}." };
    }

    private async Task<IpcResponse> StopHostFromIpcAsync()
    {
        await _engine.StopHostAsync().ConfigureAwait(false);
        return new IpcResponse { Ok = true, Payload = "Host stopped." };
    }

    private IpcResponse StopHostFromIpc()
    {
        // Blocks until the engine has stopped the host, so "Host stopped." is only sent once that
        // is true.
        return StopHostFromIpcAsync().GetAwaiter().GetResult();
    }

    /// <summary>Waits until cancelled; call StartAsync first.</summary>
    public async Task RunAsync(CancellationToken ct = default)
    {
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
        try
        {
            // Returns only when ct or DisposeAsync cancels. The cancellation is swallowed, so a
            // normal shutdown does not surface as an exception.
            await Task.Delay(Timeout.Infinite, linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>Disposes the service and releases all resources.</summary>
    public async ValueTask DisposeAsync()
    {
        // Only the first call tears down. Later or concurrent calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Cancelling first releases any RunAsync wait before the channel and engine go away.
        _cts.Cancel();
        _ipc.Dispose();
        await _engine.DisposeAsync().ConfigureAwait(false);
        _cts.Dispose();
    }
}
