using System.Security.Cryptography;
using Ozeki.Ext.EvsaZa.Base;
using Ozeki.Ext.EvsaZa.Client;
using Ozeki.Ext.EvsaZa.Core;
using Ozeki.Ext.EvsaZa.Net;
using Ozeki.Ext.EvsaZa.Platform.Windows;
using Ozeki.Ext.EvsaZa.Server;

namespace Ozeki.Ext.EvsaZa;

/// <summary>
/// Owns at most one host service, one viewer session and one embedded relay at a time, and
/// re-raises their events as its own.
/// </summary>
public sealed class EvsaZaEngine : IAsyncDisposable
{
	private HostService? _host;
	private ClientSession? _client;
	private RendezvousServer? _relay;
	private int _disposed;
	public EvsaZaSettings Settings { get; }
	public string Id => Settings.Id;
	public string Password => Settings.Password;
	public string DisplayName => Settings.DisplayName;
	public HostService? Host => _host;
	public ClientSession? Client => _client;
	public RendezvousServer? Relay => _relay;
	public bool IsHostRunning => _host?.IsRunning ?? false;
	public bool IsConnected => _client?.IsConnected ?? false;
	public ConnectionState ClientState => _client?.State ?? ConnectionState.Disconnected;
	public ConnectionState State => ClientState;
	public event Action<string>? Log;
	public event Action<string>? HostError;
	public event Action<LogLevel, string>? LogEntry;
	public event Action<ConnectionState>? StateChanged;
	public event Action<ConnectionState>? ClientStateChanged;
	public event Action<string>? ClientLog;
	public event Action<string>? HostLog;
	public event Action<CapturedFrame>? FrameReceived;
	public event Action<AudioPacket>? AudioReceived;
	public event Action<ClipboardMessage>? ClipboardReceived;
	public event Action<TransferProgress>? TransferProgress;
	public event Action<LoginResponseMessage>? Connected;
	public event Action<HostSession>? HostSessionStarted;
	public event Action<HostSession>? HostSessionEnded;
	public event Action<long>? LatencyUpdated;
	public event Action<PunchRequestMessage>? PunchRequested;
	private readonly object _sync = new();
	/// <summary>
	/// Runs once before any engine exists, so DPI awareness is set before any capture or input
	/// coordinates are used.
	/// </summary>
	static EvsaZaEngine()
	{
		WindowsPlatform.EnsureDpiAwareness();
	}
	public string LastTransport { get; private set; } = "Unknown";

	/// <summary>
	/// Settings are normalized before UAC recovery sees them, so Id and Password are never blank
	/// there. The engine stays subscribed to the static log until DisposeAsync removes the handler.
	/// </summary>
	public EvsaZaEngine(EvsaZaSettings? settings=null)
	{
		Settings=settings??EvsaZaSettings.Load();
		Settings.Normalize();
		UacPromptPolicy.RecoverIfNeeded(Settings);
		Core.Log.EntryWritten+=OnLogEntry;
		Core.Log.Info($"EvsaZa engine initialized. Id={Settings.Id}, relay={Settings.ConnectionAddress}.");
	}

	private void OnLogEntry(LogLevel level, string line)
	{
		// Trace entries reach neither LogEntry nor Log.
		if(level==LogLevel.Trace)return;
		LogEntry?.Invoke(level,line);
		Log?.Invoke(line);
	}

	public void SaveSettings()=> Settings.Save();
	public void SetPassword(string password)
	{
		// Blank passwords and passwords shorter than 6 characters are rejected. A valid one is
		// written to disk immediately.
		if(string.IsNullOrWhiteSpace(password)||password.Length<6)throw new ArgumentException("Password must be at least 6 characters.", nameof(password));
		Settings.Password=password;
		Settings.Save();
		Core.Log.Info("Host password updated.");
	}
	public void RegenerateIdentity()
	{
		// A new 9-digit Id and a new password are saved together, so the file never holds one
		// without the other.
		Settings.Id=GenerateNumericId(9);
		Settings.Password=ByteUtils.RandomToken(10);
		Settings.Save();
		Core.Log.Info("Identity regenerated: " + Settings.Id + ".");
	}
	public void StartHost()
	{
		lock(_sync)
		{
			ThrowIfDisposed();
			// Only a running host makes this a no-op. A host that exists but has stopped is
			// replaced with a new one.
			if(_host?.IsRunning==true)return;
			_host=new HostService(Settings);
			// Handlers are attached before Start, so events raised during startup are not missed.
			_host.Log+=message=>{Log?.Invoke(message); HostLog?.Invoke(message);};
			_host.StateChanged+=state=>StateChanged?.Invoke(state);
			_host.TransferProgress+=progress=>TransferProgress?.Invoke(progress);
			_host.ClipboardReceived+=clipboard=>ClipboardReceived?.Invoke(clipboard);
			_host.SessionStarted+=session=>{ConnectionLog.ClientConnected(session); HostSessionStarted?.Invoke(session);};
			_host.SessionEnded+=session=>{ConnectionLog.ClientDisconnected(session); HostSessionEnded?.Invoke(session);};
			_host.PunchRequested+=punch=>PunchRequested?.Invoke(punch);
			_host.Start();
			Core.Log.Info($"Host started. Id {Settings.Id}, direct port {_host.DirectPort}, " +
				$"relay {Settings.ConnectionAddress}, rendezvous {Settings.RendezvousAddress}.");
		}
	}
	public async Task StopHostAsync()
	{
		HostService? host;
		// The lock is held only to read and clear the field, never across the await. The field is
		// cleared only if no newer host was started meanwhile.
		lock(_sync)host=_host;
		if(host is null)return;
		await host.DisposeAsync().ConfigureAwait(false);
		lock(_sync)if(ReferenceEquals(_host,host))_host=null;
		Core.Log.Info("Host stopped.");
	}
	public async Task ConnectAsync(string targetId, string password, string? relayHost=null, int? relayPort=null,
		string? twoFactorCode=null, CancellationToken ct=default)
	{
		ThrowIfDisposed();
		if(string.IsNullOrWhiteSpace(targetId))throw new ArgumentException("Target id is required.", nameof(targetId));
		// Any current session is closed before the new attempt, so a failed connect leaves no
		// session at all.
		await DisconnectAsync().ConfigureAwait(false);
		var session=await ClientSession.ConnectAsync(Settings,targetId.Trim(),password,relayHost,relayPort,twoFactorCode,ct,
			message=>{Log?.Invoke(message);ClientLog?.Invoke(message);}).ConfigureAwait(false);
		LastTransport=session.Transport;
		session.HostError+=message=>HostError?.Invoke(message);
		session.StateChanged+=state=>{StateChanged?.Invoke(state);ClientStateChanged?.Invoke(state);};
		session.FrameReceived+=frame=>FrameReceived?.Invoke(frame);
		session.AudioReceived+=packet=>AudioReceived?.Invoke(packet);
		session.ClipboardReceived+=clipboard=>ClipboardReceived?.Invoke(clipboard);
		session.TransferProgress+=progress=>TransferProgress?.Invoke(progress);
		session.LatencyUpdated+=latency=>LatencyUpdated?.Invoke(latency);
		session.Connected+=handshake=>Connected?.Invoke(handshake);
		ClientSession? previous;
		// The swap happens under the lock and disposal happens outside it. Previous is normally
		// null here, but a concurrent ConnectAsync may have set one.
		lock(_sync){previous=_client;_client=session;}
		if(previous is not null)await previous.DisposeAsync().ConfigureAwait(false);
		// Connected is raised here for a handshake that finished before the handler was attached.
		if(session.Handshake is not null)Connected?.Invoke(session.Handshake);
		if(Settings.EnableClipboard)session.StartClipboardSync();
		// The initial config selects the primary monitor, or index 0 if there is none. Audio is
		// enabled only when both the local setting and the host handshake allow it.
		await session.SetConfigAsync(new ConfigMessage
		{
			MonitorIndex=session.Monitors.FirstOrDefault(m=>m.Primary)?.Index??0,
			Quality=Settings.ImageQuality,
			MaxWidth=Settings.MaxFrameWidth,
			Fps=Settings.FramesPerSecond,
			EnableClipboard=Settings.EnableClipboard,
			EnableAudio=Settings.EnableAudio && session.Handshake?.AudioEnabled==true
		}).ConfigureAwait(false);
	}
	public async Task DisconnectAsync()
	{
		ClientSession? session;
		// The field is cleared before disposal, so sends made after this point become no-ops.
		lock(_sync){session=_client;_client=null;}
		if(session is null)return;
		await session.DisposeAsync().ConfigureAwait(false);
		LastTransport="Unknown";
		Core.Log.Info("Viewer session disconnected.");
	}
	/// <summary>
	/// All input and file calls are silent no-ops without a session. Mouse type codes used here are
	/// 0 move, 1 button down, 2 button up, 3 wheel.
	/// </summary>
	public void SendMouse(MouseMessage message)=> _client?.SendMouse(message);
	public void SendMouseMove(double normalizedX, double normalizedY)=> _client?.SendMouse(new MouseMessage{Type=0,X=normalizedX,Y=normalizedY});
	public void SendMouseButton(int button, bool down, double normalizedX, double normalizedY)=> _client?.SendMouse(new MouseMessage{Type=down?1:2,Button=button,X=normalizedX,Y=normalizedY});
	public void SendMouseWheel(int delta, double normalizedX, double normalizedY)=> _client?.SendMouse(new MouseMessage{Type=3,WheelDelta=delta,X=normalizedX,Y=normalizedY});
	public void SendKey(int virtualKey, bool down, int modifiers=0)=> _client?.SendKey(new KeyMessage{VirtualKey=virtualKey,Down=down,Modifiers=modifiers,Extended=IsExtendedKey(virtualKey)});
	private static bool IsExtendedKey(int virtualKey)
	{
		// Navigation keys, Insert/Delete, the right-hand modifiers, the numpad
		// divide key, Win keys and Num Lock.
		return virtualKey switch
		{
			0x21 or 0x22 or 0x23 or 0x24 or 0x25 or 0x26 or 0x27 or 0x28 or // pgup..down
			0x2C or 0x2D or 0x2E or                                         // prtsc, ins, del
			0x5B or 0x5C or 0x5D or                                         // win keys, apps
			0x6F or 0x90 or 0xA3 or 0xA5 => true,                           // numpad /, numlock, r-ctrl, r-alt
			_ => false
		};
	}
	public void SendText(string text)=> _client?.SendClipboard(new ClipboardMessage{Text=text});
	public void SendClipboard(ClipboardMessage message)=> _client?.SendClipboard(message);
	public Task SendMouseAsync(MouseMessage message, CancellationToken ct=default)=> _client?.SendMouseAsync(message,ct)??Task.CompletedTask;
	public Task SendMouseMoveAsync(double normalizedX, double normalizedY, CancellationToken ct=default)=> SendMouseAsync(new MouseMessage{Type=0,X=normalizedX,Y=normalizedY},ct);
	public Task SendMouseButtonAsync(int button, bool down, double normalizedX, double normalizedY, CancellationToken ct=default)=> SendMouseAsync(new MouseMessage{Type=down?1:2,Button=button,X=normalizedX,Y=normalizedY},ct);
	public Task SendKeyAsync(int virtualKey, bool down, int modifiers=0, CancellationToken ct=default)=> _client?.SendKeyAsync(new KeyMessage{VirtualKey=virtualKey,Down=down,Extended=IsExtendedKey(virtualKey),Modifiers=modifiers},ct)??Task.CompletedTask;
	public Task SendClipboardAsync(ClipboardMessage message, CancellationToken ct=default)=> _client?.SendClipboardAsync(message,ct)??Task.CompletedTask;
	public Task SendClipboardTextAsync(string text, CancellationToken ct=default)=> SendClipboardAsync(new ClipboardMessage{Text=text},ct);
	public void SendSessionControl(string action)=> _client?.SendSessionControl(new SessionControlMessage{Action=action});
	/// <summary>
	/// Unlike the file calls, a shell command without a session fails with
	/// InvalidOperationException instead of completing empty.
	/// </summary>
	public Task<ShellResponseMessage> SendShellCommandAsync(ShellRequestMessage request, CancellationToken ct = default)
		=> _client?.SendShellCommandAsync(request, ct)
		   ?? Task.FromException<ShellResponseMessage>(new InvalidOperationException("The viewer is not connected to a remote host."));
	public async Task SetViewerConfigAsync(int monitorIndex, int quality, int maxWidth, int fps, bool clipboard, bool audio)
	{
		// Settings are saved even without a session. Save clamps the stored values, but the
		// message below carries the arguments as given.
		Settings.MonitorIndex=monitorIndex;Settings.ImageQuality=quality;Settings.MaxFrameWidth=maxWidth;Settings.FramesPerSecond=fps;
		Settings.EnableClipboard=clipboard;Settings.EnableAudio=audio;Settings.Save();
		var client=_client;
		if(client is null)return;
		await client.SetConfigAsync(new ConfigMessage{MonitorIndex=monitorIndex,Quality=quality,MaxWidth=maxWidth,Fps=fps,EnableClipboard=clipboard,EnableAudio=audio}).ConfigureAwait(false);
	}
	public Task PingAsync()=> _client?.PingAsync()??Task.CompletedTask;
	public void StartAudio()=> _client?.StartAudio();
	public void StopAudio()=> _client?.StopAudio();
	public Task<IReadOnlyList<FileEntryInfo>> GetRemoteDrivesAsync(CancellationToken ct=default)=>_client?.GetRemoteDrivesAsync(ct)??Task.FromResult<IReadOnlyList<FileEntryInfo>>(Array.Empty<FileEntryInfo>());
	public Task<IReadOnlyList<FileEntryInfo>> ListRemoteAsync(string path, CancellationToken ct=default)=>_client?.ListRemoteAsync(path,ct)??Task.FromResult<IReadOnlyList<FileEntryInfo>>(Array.Empty<FileEntryInfo>());
	public Task DownloadAsync(string remotePath, string? localPath=null, CancellationToken ct=default)=>_client?.DownloadAsync(remotePath,localPath,ct)??Task.CompletedTask;
	public Task UploadAsync(string localPath, string remotePath, CancellationToken ct=default)=>_client?.UploadAsync(localPath,remotePath,ct)??Task.CompletedTask;
	public Task DeleteRemoteAsync(string remotePath, CancellationToken ct=default)=>_client?.DeleteRemoteAsync(remotePath,ct)??Task.CompletedTask;
	public Task CreateRemoteDirectoryAsync(string remotePath, CancellationToken ct=default)=>_client?.CreateRemoteDirectoryAsync(remotePath,ct)??Task.CompletedTask;
	public Task RenameRemoteAsync(string remotePath, string destinationPath, CancellationToken ct=default)=>_client?.RenameRemoteAsync(remotePath,destinationPath,ct)??Task.CompletedTask;
	public int StartLocalPortForward(string remoteHost, int remotePort, int localPort=0)=>(_client??throw new InvalidOperationException("Connect to a host before starting port forwarding.")).StartLocalPortForward(remoteHost,remotePort,localPort);
	public void StartRelay(int port, string address="0.0.0.0")
	{
		lock(_sync)
		{
			ThrowIfDisposed();
			// A second call is ignored even when it asks for a different port or address.
			if(_relay is not null)return;
			var relay=new RendezvousServer();
			relay.Log+=message=>Log?.Invoke(message);
			relay.Start(port,address);
			// The field is set only after Start returns, so a failing Start leaves no relay
			// behind.
			_relay=relay;
			Core.Log.Info($"Embedded relay started on {address}:{_relay.Port}.");
		}
	}
	public async Task StopRelayAsync()
	{
		RendezvousServer? relay;
		lock(_sync){relay=_relay;_relay=null;}
		if(relay is null)return;
		await relay.DisposeAsync().ConfigureAwait(false);
		Core.Log.Info("Embedded relay stopped.");
	}
	private static string GenerateNumericId(int length)
	{
		var bytes=RandomNumberGenerator.GetBytes(length);
		var chars=new char[length];
		// Each random byte becomes one digit through modulo 10. Length 9 gives 9 digits, and
		// leading zeros are possible.
		for(int i=0;i<length;i++)chars[i]=(char)('0'+bytes[i]%10);
		return new string(chars);
	}
	private void ThrowIfDisposed(){if(Volatile.Read(ref _disposed)!=0)throw new ObjectDisposedException(nameof(EvsaZaEngine));}
	public async ValueTask DisposeAsync()
	{
		// Only the first call proceeds. It then closes the viewer session, the host and the relay,
		// in that order.
		if(Interlocked.Exchange(ref _disposed,1)!=0)return;
		Core.Log.EntryWritten-=OnLogEntry;
		await DisconnectAsync().ConfigureAwait(false);
		await StopHostAsync().ConfigureAwait(false);
		await StopRelayAsync().ConfigureAwait(false);
	}
}
