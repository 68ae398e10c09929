using Ozeki.Ext.EvsaZa.Whiteboard;

namespace Ozeki.Ext.EvsaZa.Core;

public enum ConnectionState { Disconnected, Connecting, Authenticating, Connected, Failed }

public enum LogLevel { Trace, Debug, Info, Warn, Error }

public enum PeerRole { Host, Viewer }

public enum FileAction { Drives, List, Download, Upload, Delete, CreateDirectory, Rename }

/// <summary>The product version every hello and login announces.</summary>
public static class OzekiVersion
{
    public const string Text = "1.6.0";
    public static Version Parsed { get; } = Version.Parse(Text);
}

/// <summary>First message on a rendezvous or relay connection.</summary>
public sealed class HelloMessage
{
    public PeerRole Role { get; set; }
    public string Id { get; set; } = string.Empty;
    public string TargetId { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    public int DirectPort { get; set; }
    public string LanAddress { get; set; } = string.Empty;
    public string RelayAddress { get; set; } = string.Empty;
    public string HostName { get; set; } = string.Empty;
    public string RendezvousHost { get; set; } = string.Empty;
    public int RendezvousPort { get; set; }
    public bool WebRtc { get; set; }
    public string UdpToken { get; set; } = string.Empty;
    public bool Web { get; set; }
}

/// <summary>The rendezvous service's answer: where and how a host can be reached.</summary>
public sealed class RendezvousResponseMessage
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public string Strategy { get; set; } = string.Empty;
    public string PublicAddress { get; set; } = string.Empty;
    public int DirectPort { get; set; }
    public string LanAddress { get; set; } = string.Empty;
    public string UdpAddress { get; set; } = string.Empty;
    public int UdpPort { get; set; }
    public string SessionId { get; set; } = string.Empty;
    public string RelayAddress { get; set; } = string.Empty;
    public bool WebRtc { get; set; }
}

/// <summary>Sent to a registered host: a viewer waits at this UDP endpoint.</summary>
public sealed class PunchRequestMessage
{
    public string SessionId { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public int Port { get; set; }
}

public sealed class ErrorMessage
{
    public string Message { get; set; } = string.Empty;
}

public sealed class LoginRequestMessage
{
    public string Id { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string ClientName { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string? TwoFactorCode { get; set; }
    public bool RequestAudio { get; set; }
    public bool RequestClipboard { get; set; }
}

public sealed class LoginResponseMessage
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public string HostName { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public IReadOnlyList<MonitorDescriptor> Monitors { get; set; } = Array.Empty<MonitorDescriptor>();
    public bool AudioEnabled { get; set; }
}

public sealed class MonitorDescriptor
{
    public int Index { get; set; }
    public bool Primary { get; set; }
    public string Name { get; set; } = string.Empty;
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
}

public sealed class ConfigMessage
{
    public int MonitorIndex { get; set; }
    public int Quality { get; set; }
    public int MaxWidth { get; set; }
    public int Fps { get; set; }
    public bool EnableClipboard { get; set; }
    public bool EnableAudio { get; set; }
}

/// <summary>Type: 0 move, 1 down, 2 up, 3 wheel; X and Y are 0..1 of the monitor.</summary>
public sealed class MouseMessage
{
    public int Type { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public int Button { get; set; }
    public int WheelDelta { get; set; }
    public int MonitorIndex { get; set; }
}

public sealed class KeyMessage
{
    public int VirtualKey { get; set; }
    public bool Down { get; set; }
    public int Modifiers { get; set; }
    public bool Extended { get; set; }
}

public sealed class ClipboardMessage
{
    public string? Text { get; set; }
    public string[] Files { get; set; } = Array.Empty<string>();
    public bool IsFileList { get; set; }
}

public sealed class SessionControlMessage
{
    public string Action { get; set; } = string.Empty;
}

public sealed class PingMessage
{
    public long Ticks { get; set; }
    public string Kind { get; set; } = string.Empty;
}

public sealed class ShellRequestMessage
{
    public string RequestId { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;
    public string Shell { get; set; } = string.Empty;
    public int TimeoutMs { get; set; }
}

public sealed class ShellResponseMessage
{
    public string RequestId { get; set; } = string.Empty;
    public int ExitCode { get; set; }
    public string StdOut { get; set; } = string.Empty;
    public string StdErr { get; set; } = string.Empty;
    public long DurationMs { get; set; }
    public bool TimedOut { get; set; }
    public string? Error { get; set; }
}

public sealed class FileRequestMessage
{
    public FileAction Action { get; set; }
    public string Path { get; set; } = string.Empty;
    public string DestinationPath { get; set; } = string.Empty;
    public int TransferId { get; set; }
    public long Size { get; set; }
}

public sealed class FileResponseMessage
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public int TransferId { get; set; }
    public string Path { get; set; } = string.Empty;
    public long Size { get; set; }
    public List<FileEntryInfo> Entries { get; set; } = new();
}

public sealed class FileDoneMessage
{
    public int TransferId { get; set; }
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public long BytesTransferred { get; set; }
}

public sealed class FileEntryInfo
{
    public string Name { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public bool IsDirectory { get; set; }
    public long Size { get; set; }
    public DateTime ModifiedUtc { get; set; }
}

public sealed class TransferProgress
{
    public int TransferId { get; set; }
    public string Direction { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public long BytesTransferred { get; set; }
    public long TotalBytes { get; set; }
    public bool Completed { get; set; }
    public string? Error { get; set; }
}

/// <summary>Action is "open", "data" or "close".</summary>
public sealed class PortForwardMessage
{
    public int ChannelId { get; set; }
    public string Action { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public byte[]? Data { get; set; }
    public string Error { get; set; } = string.Empty;
}

/// <summary>Action is "stroke" or "clear".</summary>
public sealed class WhiteboardMessage
{
    public string Action { get; set; } = string.Empty;
    public WhiteboardStroke? Stroke { get; set; }
}

/// <summary>One JPEG-encoded screen frame.</summary>
public sealed class CapturedFrame
{
    public int MonitorIndex { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public byte[] Data { get; set; } = Array.Empty<byte>();
}

/// <summary>One block of PCM sound.</summary>
public sealed class AudioPacket
{
    public int SampleRate { get; set; }
    public int Channels { get; set; }
    public int BitsPerSample { get; set; }
    public byte[] Data { get; set; } = Array.Empty<byte>();
}
