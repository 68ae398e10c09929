using System.Globalization;
using System.Runtime.InteropServices;
using Ozeki.Ext.EvsaZa.Core;

namespace Ozeki.Ext.EvsaZa.Server;

// Mouse and keys from the viewer, injected with SendInput on Windows.
// Elsewhere a stand-in for the input device: each event is only written to the log (Log.Debug).
public sealed partial class HostSession
{
    private const uint InputMouse = 0, InputKeyboard = 1;
    private const uint MouseMove = 0x0001, MouseLeftDown = 0x0002, MouseLeftUp = 0x0004, MouseRightDown = 0x0008,
        MouseRightUp = 0x0010, MouseMiddleDown = 0x0020, MouseMiddleUp = 0x0040, MouseWheel = 0x0800,
        MouseVirtualDesk = 0x4000, MouseAbsolute = 0x8000;
    private const uint KeyExtended = 0x0001, KeyUp = 0x0002;

    [StructLayout(LayoutKind.Sequential)]
    private struct Input { public uint Type; public InputUnion Union; }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion { [FieldOffset(0)] public MouseInput Mouse; [FieldOffset(0)] public KeyboardInput Keyboard; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput { public int Dx, Dy; public uint MouseData, Flags, Time; public IntPtr ExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput { public ushort Vk, Scan; public uint Flags, Time; public IntPtr ExtraInfo; }

    [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint count, Input[] inputs, int size);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);

    /// <summary>Moves, clicks or scrolls at X/Y (0..1) of the chosen monitor.</summary>
    partial void InjectMouse(MouseMessage message)
    {
        if (!OperatingSystem.IsWindows())
        {
            var action = message.Type switch
            {
                1 => $"button {message.Button} down",
                2 => $"button {message.Button} up",
                3 => $"wheel {message.WheelDelta}",
                _ => "move"
            };
            Core.Log.Debug(string.Create(CultureInfo.InvariantCulture,
                $"Input device stand-in: mouse {action} at {message.X:0.###},{message.Y:0.###} on monitor {message.MonitorIndex}"));
            return;
        }
        var monitors = ReadMonitors();
        var monitor = monitors.FirstOrDefault(m => m.Index == message.MonitorIndex) ?? monitors[0];
        // Absolute coordinates run 0..65535 across the virtual desktop (all monitors).
        int left = GetSystemMetrics(76), top = GetSystemMetrics(77), width = GetSystemMetrics(78), height = GetSystemMetrics(79);
        var x = monitor.X + Math.Clamp(message.X, 0, 1) * (monitor.Width - 1);
        var y = monitor.Y + Math.Clamp(message.Y, 0, 1) * (monitor.Height - 1);
        var flags = MouseMove | MouseAbsolute | MouseVirtualDesk | message.Type switch
        {
            1 => message.Button switch { 1 => MouseRightDown, 2 => MouseMiddleDown, _ => MouseLeftDown },
            2 => message.Button switch { 1 => MouseRightUp, 2 => MouseMiddleUp, _ => MouseLeftUp },
            3 => MouseWheel,
            _ => 0u
        };
        var input = new Input { Type = InputMouse };
        input.Union.Mouse = new MouseInput
        {
            Dx = (int)((x - left) * 65535 / Math.Max(1, width - 1)),
            Dy = (int)((y - top) * 65535 / Math.Max(1, height - 1)),
            MouseData = message.Type == 3 ? unchecked((uint)message.WheelDelta) : 0,
            Flags = flags
        };
        Send(input);
    }

    /// <summary>Presses or releases one virtual key.</summary>
    partial void InjectKey(KeyMessage message)
    {
        if (!OperatingSystem.IsWindows())
        {
            Core.Log.Debug($"Input device stand-in: key 0x{message.VirtualKey:X2} {(message.Down ? "down" : "up")}" +
                (message.Extended ? " (extended)" : string.Empty));
            return;
        }
        var input = new Input { Type = InputKeyboard };
        input.Union.Keyboard = new KeyboardInput
        {
            Vk = (ushort)message.VirtualKey,
            Flags = (message.Down ? 0 : KeyUp) | (message.Extended ? KeyExtended : 0)
        };
        Send(input);
    }

    private static void Send(Input input)
    {
        // SendInput reports 0 when the input is blocked (UIPI, a secure desktop).
        if (SendInput(1, [input], Marshal.SizeOf<Input>()) != 1)
            Core.Log.Debug("Host: SendInput was blocked, error " + Marshal.GetLastWin32Error());
    }
}
