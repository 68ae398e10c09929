using Ozeki.Ext.EvsaZa.Core;
using Ozeki.Ext.EvsaZa.Net;

namespace Ozeki.Ext.EvsaZa;

/// <summary>
/// The start window's handle on the engine: shares this screen under a chosen ID and password
/// and remembers the ID in <see cref="AppPaths.ServerIdFile"/> for the next run.
/// </summary>
public sealed class EvsaZaControl : IDisposable
{
    public EvsaZaControl(EvsaZaSettings settings)
    {
        Engine = new EvsaZaEngine(settings);
    }

    public EvsaZaEngine Engine { get; }

    /// <summary>The ID remembered from the last start, else the settings' ID.</summary>
    public string ServerID
    {
        get
        {
            var file = AppPaths.ServerIdFile;
            var remembered = File.Exists(file) ? File.ReadAllText(file).Trim() : string.Empty;
            return remembered.Length > 0 ? remembered : Engine.Settings.Id;
        }
    }

    public string ServerPassword => Engine.Settings.Password;

    public bool IsServerRunning => Engine.IsHostRunning;

    /// <summary>Starts the host with the rendezvous and relay at <paramref name="relayAddress"/> (host:port).</summary>
    public void StartEvsaZaServer(string relayAddress, string serverId, string serverPassword)
    {
        if (!RendezvousClient.TryParseEndpoint(relayAddress, out var host, out var port))
            throw new ArgumentException($"The rendezvous address '{relayAddress}' must be host:port.", nameof(relayAddress));
        var settings = Engine.Settings;
        settings.RendezvousHost = host;
        settings.RendezvousPort = port;
        settings.RelayHost = host;
        settings.RelayPort = port;
        settings.Id = serverId;
        settings.Password = serverPassword;
        File.WriteAllText(AppPaths.ServerIdFile, serverId);
        Engine.StartHost();
    }

    public void StopEvsaZaServer() => Engine.StopHostAsync().GetAwaiter().GetResult();

    public void Dispose() => Engine.DisposeAsync().AsTask().GetAwaiter().GetResult();
}
