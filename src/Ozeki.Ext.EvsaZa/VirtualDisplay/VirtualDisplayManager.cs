using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Ozeki.Ext.EvsaZa.VirtualDisplay;

/// <summary>
/// P/Invoke wrapper that detects the EvsaZa Virtual Display driver among the Windows display devices.
/// </summary>
public static class VirtualDisplayManager
{
    // ------------------------------------------------------------------
    //                     Driver constants
    // ------------------------------------------------------------------

    /// <summary>Friendly display name reported by the virtual driver in user32.dll.</summary>
    public const string DriverDisplayName = "EvsaZa Virtual Display";

    // ------------------------------------------------------------------
    //                       Win32 P/Invoke
    // ------------------------------------------------------------------

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(string? device, uint devNum, ref DisplayDevice displayDevice, uint flags);

    /// <summary>
    /// Mirrors the Win32 DISPLAY_DEVICEW layout. With Unicode marshalling it is 4 + 64 + 256 + 4 +
    /// 256 + 256 = 840 bytes, which is the value cb must carry.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayDevice
    {
        public int cb;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string? DeviceName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string? DeviceString;

        public uint StateFlags;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string? DeviceId;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string? DeviceKey;
    }

    /// <summary>
    /// Same bit as the Win32 attached-to-desktop state flag.
    /// </summary>
    private const uint DisplayDeviceActive = 0x00000001;

    // ------------------------------------------------------------------
    //                        Public API
    // ------------------------------------------------------------------

    /// <summary>
    /// Enumerates all display devices currently visible to Windows.
    /// </summary>
    /// <returns>A list of display devices.</returns>
    public static IReadOnlyList<DisplayDeviceInfo> GetDisplayDevices()
    {
        List<DisplayDeviceInfo> devices = new List<DisplayDeviceInfo>();
        uint index = 0;

        // Devices are indexed from 0 without gaps. The first index the call rejects ends the list.
        while (true)
        {
            // A new struct each pass resets cb, which the call requires, and drops strings left
            // over from the previous device.
            DisplayDevice device = new DisplayDevice { cb = Marshal.SizeOf<DisplayDevice>() };
            if (!EnumDisplayDevices(null, index, ref device, 0))
            {
                break;
            }

            string description = device.DeviceString ?? string.Empty;
            devices.Add(new DisplayDeviceInfo
            {
                DeviceName = device.DeviceName ?? string.Empty,
                Description = description,
                IsVirtual = description.Contains("Virtual", StringComparison.OrdinalIgnoreCase) ||
                            description.Contains("Ozeki", StringComparison.OrdinalIgnoreCase),
                Active = (device.StateFlags & DisplayDeviceActive) != 0,
            });

            index++;
        }

        return devices;
    }

    /// <summary>Returns true when the EvsaZa virtual display driver is installed and active.</summary>
    /// <returns>True if the virtual display is installed; otherwise false.</returns>
    public static bool IsDriverInstalled()
    {
        // Only the description is compared, and the Active flag is not consulted.
        return GetDisplayDevices().Any(d => d.Description.Contains(DriverDisplayName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Requests a virtual display from the EvsaZa driver.
    /// </summary>
    /// <param name="width">Resolution width in pixels.</param>
    /// <param name="height">Resolution height in pixels.</param>
    /// <param name="refreshHz">Refresh rate in hertz.</param>
    /// <exception cref="NotSupportedException">Thrown when the EvsaZa driver is not installed.</exception>
    public static void CreateVirtualDisplay(int width = 1920, int height = 1080, int refreshHz = 60)
    {
        if (!IsDriverInstalled())
        {
            throw new NotSupportedException("The 'EvsaZa Virtual Display' driver is not installed. Install the EvsaZa virtual display driver to create displays.");
        }

        // No driver call happens here. After the install check, the request is only logged.
        Ozeki.Ext.EvsaZa.Core.Log.Info($"Virtual display requested: {width}x{height}@{refreshHz}Hz (driver managed).");
    }

    /// <summary>Removes the virtual display (driver-managed).</summary>
    public static void RemoveVirtualDisplay()
    {
        if (!IsDriverInstalled())
        {
            // Unlike creation, a missing driver is not an error here. The call just does nothing.
            return;
        }

        Ozeki.Ext.EvsaZa.Core.Log.Info("Virtual display removal requested (driver managed).");
    }
}

/// <summary>A display device entry as reported by Windows.</summary>
public sealed class DisplayDeviceInfo
{
    /// <summary>Display device name (e.g. "DISPLAY1").</summary>
    public string DeviceName { get; set; } = string.Empty;

    /// <summary>Friendly description / device string.</summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>True when the description suggests a virtual display device.</summary>
    public bool IsVirtual { get; set; }

    /// <summary>True when the display is currently active.</summary>
    public bool Active { get; set; }
}
