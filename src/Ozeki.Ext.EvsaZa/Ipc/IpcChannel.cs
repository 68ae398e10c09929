using System.IO.Pipes;
using System.Text;
using Ozeki.Ext.EvsaZa.Core;
namespace Ozeki.Ext.EvsaZa.Ipc;
public sealed class IpcRequest
{
    public string Command { get; set; } = string.Empty;
    public string? Payload { get; set; }
}
public sealed class IpcResponse
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public string? Payload { get; set; }
}
public sealed class IpcChannel : IDisposable
{
    public const string DefaultPipeName = "evsaza-host";
    private readonly string _pipeName;
    private readonly CancellationTokenSource _cts = new();
    private NamedPipeServerStream? _server;
    public event Func<IpcRequest, Task<IpcResponse>>? RequestReceived;
    public event Action<string>? Log;
    public IpcChannel(string pipeName = DefaultPipeName)
    {
        _pipeName = pipeName;
    }
    public void StartServer()
    {
        if (_server is not null)
        {
            return;
        }
        _server = new NamedPipeServerStream(
            _pipeName,
            PipeDirection.InOut,
            1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous);
        _ = Task.Run(() => AcceptLoopAsync(_cts.Token));
        Log?.Invoke($"IPC server listening on pipe '{_pipeName}'.");
    }
    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _server is not null)
        {
            try
            {
                await _server.WaitForConnectionAsync(ct).ConfigureAwait(false);
                var reader = new StreamReader(_server, Encoding.UTF8, true, -1, true);
                var writer = new StreamWriter(_server, new UTF8Encoding(false), -1, true)
                {
                    AutoFlush = true
                };
                var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                if (line is not null)
                {
                    var request = Newtonsoft.Json.JsonConvert.DeserializeObject<IpcRequest>(line)
                        ?? new IpcRequest();
                    var response = RequestReceived is null
                        ? new IpcResponse { Ok = false, Error = "No IPC handler is registered." }
                        : await RequestReceived(request).ConfigureAwait(false);
                    await writer.WriteLineAsync(Newtonsoft.Json.JsonConvert.SerializeObject(response)).ConfigureAwait(false);
                }
                _server.Disconnect();
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception e)
            {
                Log?.Invoke("IPC server error: " + e.Message);
                try
                {
                    _server?.Disconnect();
                }
                catch
                {
                }
            }
        }
    }
    public static async Task<IpcResponse?> SendAsync(
        string command,
        string? payload = null,
        string pipeName = IpcChannel.DefaultPipeName,
        CancellationToken ct = default)
    {
        try
        {
            await using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            await client.ConnectAsync(timeout.Token).ConfigureAwait(false);
            var writer = new StreamWriter(client, new UTF8Encoding(false), -1, true) { AutoFlush = true };
            var reader = new StreamReader(client, Encoding.UTF8, true, -1, true);
            await writer.WriteLineAsync(Newtonsoft.Json.JsonConvert.SerializeObject(new IpcRequest { Command = command, Payload = payload })).ConfigureAwait(false);
            var line = await reader.ReadLineAsync(timeout.Token).ConfigureAwait(false);
            return line is null ? null : Newtonsoft.Json.JsonConvert.DeserializeObject<IpcResponse>(line);
        }
        catch (Exception e)
        {
            Core.Log.Warn("IPC client error: " + e.Message);
            return new IpcResponse { Ok = false, Error = e.Message };
        }
    }
    public void Dispose()
    {
        _cts.Cancel();
        _server?.Dispose();
        _server = null;
        _cts.Dispose();
    }
}
