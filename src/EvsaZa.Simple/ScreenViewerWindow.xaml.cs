using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Ozeki.Ext.EvsaZa;
using Ozeki.Ext.EvsaZa.Core;

namespace EvsaZa.Simple.App;

/// <summary>Shows a remote screen through the engine and sends this window's mouse and keys to it.</summary>
public partial class ScreenViewerWindow : Window
{
    private readonly EvsaZaEngine _engine;
    private readonly string _host;
    private readonly int _port;
    private readonly string _remoteId;
    private readonly string _password;
    private readonly bool _autoStart;
    private readonly Action<string> _onConnected;
    /// <summary>
    /// Set by Window_Closed. It lets the connect continuation in Window_Loaded tell that the window
    /// went away while it was awaiting.
    /// </summary>
    private bool _closed;

    public ScreenViewerWindow(EvsaZaEngine engine, string host, int port, string remoteId, string password,
        bool autoStart, Action<string> onConnected)
    {
        InitializeComponent();
        _engine = engine;
        _host = host;
        _port = port;
        _remoteId = remoteId;
        _password = password;
        _autoStart = autoStart;
        _onConnected = onConnected;
        Title = "EvsaZa - " + RemoteIdText.Format(remoteId);
        // The engine outlives this window, so both handlers are removed again in Window_Closed.
        _engine.FrameReceived += Engine_FrameReceived;
        _engine.ClientStateChanged += Engine_ClientStateChanged;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Without autoStart the window only shows frames and forwards input, and connecting is
        // left to the caller.
        if (!_autoStart)
            return;

        StatusText.Text = $"Connecting to {RemoteIdText.Format(_remoteId)} through {_host}:{_port}...";
        try
        {
            await _engine.ConnectAsync(_remoteId, _password, _host, _port);
        }
        catch (Exception ex)
        {
            if (!_closed)
                StatusText.Text = "Connection failed: " + ex.Message;
            return;
        }

        // The window closed while connecting. The disconnect in Window_Closed may have run before
        // the connect finished, so the connection is dropped here too.
        if (_closed)
        {
            await _engine.DisconnectAsync();
            return;
        }

        StatusText.Text = string.Empty;
        // Reported only after a successful connect while the window is still open.
        _onConnected(_remoteId);
    }

    private void Engine_FrameReceived(CapturedFrame frame)
    {
        // Engine events can arrive off the UI thread, so the image is built and set through the
        // dispatcher.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            var image = new BitmapImage();
            using (var stream = new MemoryStream(frame.Data))
            {
                image.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the MemoryStream can be
                // disposed when the using block ends.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
            }
            image.Freeze();
            ScreenImage.Source = image;
        }));
    }

    private void Engine_ClientStateChanged(ConnectionState state)
    {
        if (state is ConnectionState.Disconnected or ConnectionState.Failed)
            Dispatcher.BeginInvoke(new Action(() => StatusText.Text = "Disconnected."));
    }

    /// <summary>
    /// Maps the pointer to 0..1 across the shown image, whatever the remote resolution. For
    /// example, x = 480 on a 960-wide image gives 0.5. The Max(1, …) avoids dividing by zero before
    /// layout, and positions outside the image are clamped.
    /// </summary>
    private Point Normalized(MouseEventArgs e)
    {
        Point position = e.GetPosition(ScreenImage);
        double width = Math.Max(1, ScreenImage.ActualWidth);
        double height = Math.Max(1, ScreenImage.ActualHeight);
        return new Point(Math.Clamp(position.X / width, 0, 1), Math.Clamp(position.Y / height, 0, 1));
    }

    /// <summary>The engine's button numbers: 0 left, 1 right, 2 middle; -1 for the side buttons, which it has none for.</summary>
    private static int ButtonNumber(MouseButton button) => button switch
    {
        MouseButton.Left => 0,
        MouseButton.Right => 1,
        MouseButton.Middle => 2,
        _ => -1,
    };

    private void ScreenImage_MouseMove(object sender, MouseEventArgs e)
    {
        Point p = Normalized(e);
        _engine.SendMouseMove(p.X, p.Y);
    }

    private void ScreenImage_MouseDown(object sender, MouseButtonEventArgs e)
    {
        int button = ButtonNumber(e.ChangedButton);
        // Side buttons are neither sent nor marked handled.
        if (button < 0)
            return;

        Point p = Normalized(e);
        _engine.SendMouseButton(button, true, p.X, p.Y);
        e.Handled = true;
    }

    private void ScreenImage_MouseUp(object sender, MouseButtonEventArgs e)
    {
        int button = ButtonNumber(e.ChangedButton);
        if (button < 0)
            return;

        Point p = Normalized(e);
        _engine.SendMouseButton(button, false, p.X, p.Y);
        e.Handled = true;
    }

    private void ScreenImage_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        Point p = Normalized(e);
        _engine.SendMouseWheel(e.Delta, p.X, p.Y);
        e.Handled = true;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e) => SendKey(e, true);

    private void Window_PreviewKeyUp(object sender, KeyEventArgs e) => SendKey(e, false);

    private void SendKey(KeyEventArgs e, bool down)
    {
        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey. Without
        // this, Alt combinations would not map to their key.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        int virtualKey = KeyInterop.VirtualKeyFromKey(key);
        // Keys with no virtual-key code are skipped and left to the local window.
        if (virtualKey == 0)
            return;

        _engine.SendKey(virtualKey, down);
        // Handling the key in the preview phase keeps local controls from also acting on it, such
        // as Tab moving the focus.
        e.Handled = true;
    }

    private async void Window_Closed(object? sender, EventArgs e)
    {
        _closed = true;
        _engine.FrameReceived -= Engine_FrameReceived;
        _engine.ClientStateChanged -= Engine_ClientStateChanged;
        await _engine.DisconnectAsync();
    }
}
