using System.Runtime.CompilerServices;
using Ozeki.Ext.EvsaZa;
using Ozeki.Ext.EvsaZa.Core;

// The engines share process-wide state (the settings file, Core.Log, the IPC pipe name): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvsaZa.Tests;

/// <summary>Points every data folder at a temporary one before any test touches AppPaths.</summary>
internal static class TestEnvironment
{
    /// <summary>
    /// A new GUID per run keeps runs from sharing or reusing each other's folders.
    /// </summary>
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "evsaza-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Runs before any test code, so both variables are set before anything reads AppPaths.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("EVSAZA_DATA_DIR", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
    }

    /// <summary>Settings of a host that listens on a free loopback port, with rendezvous and relay off.</summary>
    public static EvsaZaSettings HostSettings(string password = "secret-pass") => new()
    {
        Password = password,
        DisplayName = "test-host",
        DirectPort = 0,
        UseRendezvous = false,
        EnableClipboard = false
    };

    /// <summary>A started host engine and a viewer engine connected to it at 127.0.0.1.</summary>
    public static async Task<(EvsaZaEngine Host, EvsaZaEngine Viewer)> ConnectAsync(EvsaZaSettings? viewerSettings = null)
    {
        var host = new EvsaZaEngine(HostSettings());
        host.StartHost();
        var viewer = new EvsaZaEngine(viewerSettings ?? new EvsaZaSettings { EnableClipboard = false, UseRendezvous = false });
        // HostSettings asks for port 0, so the port actually bound is read back from the started
        // host.
        await viewer.ConnectAsync($"127.0.0.1:{host.Host!.DirectPort}", host.Password);
        return (host, viewer);
    }

    /// <summary>Waits until a condition holds or the time is up.</summary>
    public static async Task<bool> WaitUntilAsync(Func<bool> condition, int milliseconds = 10000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (DateTime.UtcNow < deadline)
        {
            if (condition()) return true;
            await Task.Delay(50);
        }
        // One last check after the deadline, so a condition that came true during the final delay
        // still counts.
        return condition();
    }
}
