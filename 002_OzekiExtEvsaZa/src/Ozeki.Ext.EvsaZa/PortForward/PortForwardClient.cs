using Ozeki.Ext.EvsaZa.Common;
using Ozeki.Ext.EvsaZa.Core;

namespace Ozeki.Ext.EvsaZa.PortForward;

public sealed class PortForwardClient : IAsyncDisposable
{
    private readonly PeerConnection _peer;
    public PortForwardClient(PeerConnection peer) { _peer = peer; }
    public event Action<string>? Log;
    public int StartLocalForward(string remoteHost, int remotePort, int localPort) => throw new NotImplementedException();
    public Task HandleAsync(PortForwardMessage message) => Task.CompletedTask;
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
