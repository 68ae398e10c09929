/*
 * A startup window that both shares this machine through a rendezvous relay and connects to a
 * remote ID in a viewer window. The constructor loads settings, builds the control, binds the
 * remote ID history, fills both relay boxes and the share ID and password, then restores the last
 * remote target. Start and Stop drive the server and refresh the share controls. Connect validates
 * input, writes it into the engine settings, opens a ScreenViewerWindow and hides this window
 * until the viewer closes. The two reentrancy flags let text-changed handlers ignore the window's
 * own writes to the boxes they watch.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Ozeki.Ext.EvsaZa;
using Ozeki.Ext.EvsaZa.Core;

namespace EvsaZa.Simple.App;

public partial class StartupWindow : Window
{
    /// <summary>
    /// The same settings object is handed to the control, and RelayBox_TextChanged edits and saves
    /// it directly.
    /// </summary>
    private readonly EvsaZaSettings _settings;
    private readonly EvsaZaControl _control;
    private readonly RemoteIdHistory _remoteIdHistory;
    /// <summary>
    /// The open viewer, or null when none; cleared by both Viewer_Closed and Window_Closed.
    /// </summary>
    private ScreenViewerWindow? _viewer;
    /// <summary>
    /// Set once this window closes, so a viewer closing afterwards does not show this window again.
    /// </summary>
    private bool _disposing;
    /// <summary>
    /// Chooses which of the two password boxes holds the current text; the hidden one is only
    /// updated when toggling.
    /// </summary>
    private bool _passwordVisible;
    /// <summary>
    /// True while code writes the relay boxes, so RelayBox_TextChanged skips those writes instead
    /// of saving again.
    /// </summary>
    private bool _syncingRelay;
    /// <summary>
    /// True while code writes the remote ID text, so RemoteIdCombo_TextChanged does not reformat
    /// its own output.
    /// </summary>
    private bool _formattingRemoteId;

    private string RemotePassword => _passwordVisible
        ? RemotePasswordVisibleBox.Text
        : RemotePasswordBox.Password;

    public StartupWindow()
    {
        InitializeComponent();

        _settings = EvsaZaSettings.Load();
        _control = new EvsaZaControl(_settings);

        _remoteIdHistory = new RemoteIdHistory();
        RemoteIdCombo.ItemsSource = _remoteIdHistory.Entries;
        // The editable combo's inner text box raises a routed TextChanged, which is caught here
        // and filtered by OriginalSource in the handler.
        RemoteIdCombo.AddHandler(
            TextBox.TextChangedEvent,
            new TextChangedEventHandler(RemoteIdCombo_TextChanged));

        // Suppress the relay handler so these two initial writes do not trigger a settings save.
        _syncingRelay = true;
        try
        {
            ShareRelayBox.Text = _settings.RendezvousAddress;
            ConnectRelayBox.Text = _settings.RendezvousAddress;
        }
        finally
        {
            _syncingRelay = false;
        }

        // Shown formatted; Start_Click and the copy button strip it back to digits with
        // DigitsOnly.
        ShareIdBox.Text = RemoteIdText.Format(_control.ServerID);
        SharePasswordBox.Text = _control.ServerPassword;
        UpdateShareUi();

        // Runs after the history is bound, since it may fall back to its first entry.
        RestoreLastRemoteConnection();
    }

    private void Start_Click(object sender, RoutedEventArgs e)
    {
        // The relay address is only checked for blankness here and is not parsed as host:port as
        // in Connect_Click.
        string relayAddress = ShareRelayBox.Text.Trim();
        string serverId = RemoteIdText.DigitsOnly(ShareIdBox.Text);
        string serverPassword = SharePasswordBox.Text;

        if (string.IsNullOrWhiteSpace(relayAddress)
            || string.IsNullOrWhiteSpace(serverId)
            || string.IsNullOrWhiteSpace(serverPassword))
        {
            MessageBox.Show(this,
                "Rendezvous address, server ID and server password are required.",
                Title,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        try
        {
            _control.StartEvsaZaServer(relayAddress, serverId, serverPassword);
            // Settings are saved only after the server starts; a throw skips the save and the UI
            // refresh.
            _control.Engine.SaveSettings();
            UpdateShareUi();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                ex.Message,
                "Ozeki Screen Share",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _control.StopEvsaZaServer();
            UpdateShareUi();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                ex.Message,
                "Ozeki Screen Share",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void CopyServerId_Click(object sender, RoutedEventArgs e)
    {
        CopyToClipboard(RemoteIdText.DigitsOnly(ShareIdBox.Text));
    }

    private void CopyServerPassword_Click(object sender, RoutedEventArgs e)
    {
        CopyToClipboard(SharePasswordBox.Text);
    }

    private void CopyToClipboard(string text)
    {
        try
        {
            Clipboard.SetText(text);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                ex.Message,
                Title,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        try
        {
            // UseShellExecute lets the link's address open with the system's registered handler
            // instead of being run as an executable.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                ex.Message,
                Title,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }

        // Marked handled even when launching fails.
        e.Handled = true;
    }

    private void Connect_Click(object sender, RoutedEventArgs e)
    {
        // Clears the previous message so only the first failing check below is shown.
        HideConnectError();

        if (!TryParseRelayAddress(ConnectRelayBox.Text, out string host, out int port))
        {
            ShowConnectError("Rendezvous address must be host:port.");
            return;
        }

        string remoteId = RemoteIdText.DigitsOnly(RemoteIdCombo.Text);
        if (string.IsNullOrWhiteSpace(remoteId))
        {
            ShowConnectError("Enter the remote EvsaZa ID.");
            return;
        }

        string password = RemotePassword;
        // Only an empty password is rejected; whitespace-only passwords pass.
        if (string.IsNullOrEmpty(password))
        {
            ShowConnectError("Enter the host password.");
            return;
        }

        EvsaZaEngine engine = _control.Engine;
        engine.Settings.RendezvousHost = host;
        engine.Settings.RendezvousPort = port;
        engine.Settings.UseRendezvous = true;
        engine.Settings.AllowRelayFallback = true;
        engine.Settings.EnableClipboard = true;
        engine.Settings.LastRemoteId = remoteId;
        // The stored copy goes through ProtectPassword, while the viewer receives the plain
        // password.
        engine.Settings.LastRemotePassword = RemoteIdHistory.ProtectPassword(password);
        engine.SaveSettings();

        // The onConnected callback adds the ID to the history only once the viewer reports a
        // connection; AddRemoteId handles calls from other threads.
        _viewer = new ScreenViewerWindow(
            engine,
            host,
            port,
            remoteId,
            password,
            autoStart: true,
            onConnected: id => AddRemoteId(id, password));
        _viewer.Closed += Viewer_Closed;
        _viewer.Show();
        // Hidden rather than closed so Viewer_Closed can show it again.
        Hide();
    }

    private void PasswordToggle_Click(object sender, RoutedEventArgs e)
    {
        // Each branch copies text from the box being hidden into the one being shown, so switching
        // never loses typed characters.
        _passwordVisible = !_passwordVisible;
        if (_passwordVisible)
        {
            RemotePasswordVisibleBox.Text = RemotePasswordBox.Password;
            RemotePasswordVisibleBox.Visibility = Visibility.Visible;
            RemotePasswordBox.Visibility = Visibility.Collapsed;
            EyeSlashPath.Visibility = Visibility.Collapsed;
            PasswordToggleButton.ToolTip = "Hide password";
            RemotePasswordVisibleBox.Focus();
            RemotePasswordVisibleBox.CaretIndex = RemotePasswordVisibleBox.Text.Length;
        }
        else
        {
            RemotePasswordBox.Password = RemotePasswordVisibleBox.Text;
            RemotePasswordBox.Visibility = Visibility.Visible;
            RemotePasswordVisibleBox.Visibility = Visibility.Collapsed;
            EyeSlashPath.Visibility = Visibility.Visible;
            PasswordToggleButton.ToolTip = "Show password";
            RemotePasswordBox.Focus();
        }
    }

    private void RelayBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Ignores programmatic writes and any sender that is not a TextBox.
        if (_syncingRelay || sender is not TextBox box)
            return;

        // Incomplete input such as "myhost:" is not saved until it parses.
        if (!TryParseRelayAddress(box.Text, out string host, out int port))
            return;

        // Skips the save when nothing changed; the host compares case-insensitively, so only a
        // case change is not saved.
        if (string.Equals(_settings.RendezvousHost, host, StringComparison.OrdinalIgnoreCase)
            && _settings.RendezvousPort == port)
            return;

        _syncingRelay = true;
        try
        {
            _settings.RendezvousHost = host;
            _settings.RendezvousPort = port;
            _settings.Save();

            // The address is read back from the saved settings and written only to the other box,
            // leaving the one being typed in untouched.
            string relay = _settings.RendezvousAddress;
            if (!ReferenceEquals(box, ShareRelayBox))
                ShareRelayBox.Text = relay;
            if (!ReferenceEquals(box, ConnectRelayBox))
                ConnectRelayBox.Text = relay;
        }
        finally
        {
            _syncingRelay = false;
        }
    }

    private void RemoteIdCombo_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_formattingRemoteId)
            return;
        if (e.OriginalSource is not TextBox box)
            return;

        _formattingRemoteId = true;
        try
        {
            // Reformats on every edit; when the text changes, the caret is put at the end because
            // assigning Text moves it.
            string formatted = RemoteIdText.Format(box.Text);
            if (!string.Equals(formatted, box.Text, StringComparison.Ordinal))
            {
                box.Text = formatted;
                box.CaretIndex = formatted.Length;
            }
        }
        finally
        {
            _formattingRemoteId = false;
        }
    }

    private void RemoteIdCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (RemoteIdCombo.SelectedItem is not RemoteIdEntry entry)
            return;

        // Display is already formatted, so the guard stops the TextChanged handler from
        // reformatting it.
        _formattingRemoteId = true;
        try
        {
            RemoteIdCombo.Text = entry.Display;
        }
        finally
        {
            _formattingRemoteId = false;
        }

        // An entry without a stored password leaves the current password in place.
        if (!string.IsNullOrEmpty(entry.Password))
            SetRemotePassword(entry.Password);
    }

    private void DeleteRemoteId_PreviewMouseLeftButtonDown(
        object sender,
        MouseButtonEventArgs e)
    {
        // Only delete buttons whose Tag is a history entry are handled; as a preview handler it
        // runs before the combo reacts to the click.
        if (sender is not Button { Tag: RemoteIdEntry entry })
            return;

        string typed = RemoteIdCombo.Text;
        _remoteIdHistory.Remove(entry);

        // If the typed ID matched the removed entry, the text typed before the removal is written
        // back.
        if (RemoteIdText.DigitsOnly(typed) == entry.Id)
            RemoteIdCombo.Text = typed;

        // Handled so the click does not also go on to select the deleted item.
        e.Handled = true;
    }

    private void AddRemoteId(string id, string password)
    {
        // History is changed only on the UI thread; calls from other threads are queued with
        // BeginInvoke.
        if (Dispatcher.CheckAccess())
        {
            _remoteIdHistory.Touch(id, password);
            return;
        }

        Dispatcher.BeginInvoke(new Action(() => _remoteIdHistory.Touch(id, password)));
    }

    private void Viewer_Closed(object? sender, EventArgs e)
    {
        // Unsubscribes so this handler runs once per viewer.
        if (sender is ScreenViewerWindow viewer)
            viewer.Closed -= Viewer_Closed;

        _viewer = null;
        if (_disposing)
            return;

        Show();
        Activate();
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        // Set before closing the viewer, so Viewer_Closed will not reshow a closing window.
        _disposing = true;
        ScreenViewerWindow? viewer = _viewer;
        _viewer = null;

        if (viewer is not null)
        {
            viewer.Closed -= Viewer_Closed;
            viewer.Close();
        }

        // Exceptions from disposal are swallowed so closing always finishes.
        try { _control.Dispose(); } catch { }
    }

    private void UpdateShareUi()
    {
        // The share fields are locked while the server runs, so they keep matching the running
        // server.
        bool running = _control.IsServerRunning;
        StartButton.IsEnabled = !running;
        StopButton.IsEnabled = running;
        ShareRelayBox.IsEnabled = !running;
        ShareIdBox.IsEnabled = !running;
        SharePasswordBox.IsEnabled = !running;
        ShareStatusText.Text = running ? "Sharing" : "Stopped";
    }

    private void RestoreLastRemoteConnection()
    {
        // Fallback order: the saved ID and password; with no saved ID, the first history entry;
        // with still no password, the history entry whose digits match the ID.
        string? lastId = _settings.LastRemoteId;
        string? lastPassword = RemoteIdHistory.UnprotectPassword(_settings.LastRemotePassword ?? string.Empty);

        if (string.IsNullOrWhiteSpace(lastId) && _remoteIdHistory.Entries.Count > 0)
        {
            RemoteIdEntry first = _remoteIdHistory.Entries[0];
            lastId = first.Id;
            if (string.IsNullOrEmpty(lastPassword))
                lastPassword = first.Password;
        }

        if (string.IsNullOrEmpty(lastPassword)
            && !string.IsNullOrWhiteSpace(lastId))
        {
            string digits = RemoteIdText.DigitsOnly(lastId);
            RemoteIdEntry? match = _remoteIdHistory.Entries
                .FirstOrDefault(entry => entry.Id == digits);
            if (match is not null && !string.IsNullOrEmpty(match.Password))
                lastPassword = match.Password;
        }

        string formatted = RemoteIdText.Format(lastId);
        // The combo is left unchanged when formatting yields nothing.
        if (formatted.Length > 0)
            RemoteIdCombo.Text = formatted;

        if (!string.IsNullOrEmpty(lastPassword))
            SetRemotePassword(lastPassword);
    }

    private void SetRemotePassword(string password)
    {
        // Both password boxes get the same value, so either can be visible afterwards.
        password ??= string.Empty;
        RemotePasswordBox.Password = password;
        RemotePasswordVisibleBox.Text = password;
    }

    private void ShowConnectError(string message)
    {
        ConnectErrorText.Text = message;
        ConnectErrorText.Visibility = Visibility.Visible;
    }

    private void HideConnectError()
    {
        ConnectErrorText.Text = string.Empty;
        ConnectErrorText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Splits at the last colon; "  myhost:8080 " gives host "myhost" and port 8080, while ":8080"
    /// (colon at index 0), "myhost:0" and "myhost:70000" return false.
    /// </summary>
    private static bool TryParseRelayAddress(string text, out string host, out int port)
    {
        host = string.Empty;
        port = 0;

        string value = text.Trim();
        int colon = value.LastIndexOf(':');
        if (colon <= 0
            || !int.TryParse(value[(colon + 1)..], out port)
            || port < 1
            || port > 65535)
        {
            return false;
        }

        host = value[..colon].Trim();
        // A host made only of spaces, as in " :8080", trims to empty and fails.
        return host.Length > 0;
    }
}
