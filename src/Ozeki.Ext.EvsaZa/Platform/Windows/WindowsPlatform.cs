using System.Runtime.InteropServices;
using Ozeki.Ext.EvsaZa.Core;

namespace Ozeki.Ext.EvsaZa.Platform.Windows;

public static class WindowsPlatform
{
    private static readonly IntPtr PerMonitorAwareV2 = new(-4);
    private static int _dpiAwarenessSet;

    [DllImport("user32.dll", SetLastError = true)] private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

    /// <summary>Makes the process per-monitor DPI aware once, so captured and injected coordinates are physical pixels.</summary>
    public static void EnsureDpiAwareness()
    {
        if (!OperatingSystem.IsWindows() || Interlocked.Exchange(ref _dpiAwarenessSet, 1) != 0) return;
        try
        {
            if (!SetProcessDpiAwarenessContext(PerMonitorAwareV2)) Log.Debug("DPI awareness was already set for this process.");
        }
        catch (Exception ex)
        {
            Log.Debug("DPI awareness could not be set: " + ex.Message);
        }
    }
}

/// <summary>
/// EvsaZa never changes the UAC prompt policy, so there is nothing to recover; this only reports
/// where the secure-desktop prompts cannot be seen by a viewer.
/// </summary>
public static class UacPromptPolicy
{
    public static void RecoverIfNeeded(EvsaZaSettings settings)
    {
        if (OperatingSystem.IsWindows()) Log.Debug($"UAC prompt policy left unchanged for host {settings.Id}.");
    }
}
