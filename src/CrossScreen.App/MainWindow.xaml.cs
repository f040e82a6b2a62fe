using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using CrossScreen.Core.Abstractions;
using CrossScreen.Transport;
using CrossScreen.Transport.Control;
using CrossScreen.Transport.Identity;
using CrossScreen.Transport.Pairing;

namespace CrossScreen.App;

/// <summary>
/// The program's start: loads this PC's identity and paired devices, runs the TLS control server,
/// and lets the user answer pairing and remote-control requests, pick the monitor and its
/// resolution, and switch language and theme. Streaming and input are in MainWindow.Streaming.cs.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>Texts set from code, kept as functions so that a language switch can render them again.</summary>
    private readonly Dictionary<TextBlock, Func<string>> _texts = [];
    private readonly DeviceIdentity _identity;
    private readonly IPairedDeviceStore _pairedStore;
    private readonly PairingCoordinator _coordinator = new();
    private readonly ControlServer _controlServer;
    private bool _darkTheme;
    private bool _shutDown;

    public MainWindow()
    {
        AppLocalization.ApplyLanguage(AppLocalization.DetectDefaultLanguage());
        AppLocalization.ApplyTheme(_darkTheme);
        InitializeComponent();

        var dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CrossScreen");
        _identity = DeviceIdentityFactory.LoadOrCreate(dataDirectory, Environment.MachineName, new DpapiSecretProtector());
        _pairedStore = FilePairedDeviceStore.Open(Path.Combine(dataDirectory, "paired-devices.json"));
        _controlServer = new ControlServer(_identity, _pairedStore, _coordinator);

        _pairedStore.Changed += () => OnUi(RefreshPairedDevices);
        _coordinator.PairingRequested += pending => OnUi(() => AskPairing(pending));
        _coordinator.PairingFinished += (pending, outcome) => OnUi(() =>
            ShowStatus("PairingFinishedFormat", pending.ClientDeviceName, AppLocalization.Get("PairingOutcome" + outcome)));
        _controlServer.SessionConnected += session => OnUi(() =>
            ShowStatus("SessionConnectedFormat", session.ClientDeviceName, session.RemoteEndPoint));
        _controlServer.SessionDisconnected += (session, reason) => OnUi(() => OnSessionDisconnected(session, reason));
        _controlServer.RemoteControlRequested += session => OnUi(() => AskRemoteControl(session));
        _controlServer.RemoteControlRevoked += OnRemoteControlRevoked;
        JoinStreaming();

        RefreshPairedDevices();
        RefreshMonitors();
        SetText(RemoteControlText, () => AppLocalization.Get("RemoteControlOff"));
        try
        {
            _controlServer.Start();
            ShowStatus("StatusListeningFormat", _controlServer.BoundPort);
        }
        catch (TransportStartException ex)
        {
            ShowStatus("ServerStartFailedFormat", ex.Message);
        }
        SetText(DeviceInfoText, () => AppLocalization.Format("DeviceInfoFormat", _identity.DeviceName, _controlServer.BoundPort, _identity.FingerprintHex));
    }

    private CaptureTarget? SelectedMonitor => MonitorList.SelectedItem as CaptureTarget;

    /// <summary>Called when a second copy of the program starts.</summary>
    public void RestoreFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    private void OnUi(Action action) => Dispatcher.InvokeAsync(action);

    private void SetText(TextBlock block, Func<string> text)
    {
        _texts[block] = text;
        block.Text = text();
    }

    private void ShowStatus(string key, params object[] args) => SetText(StatusText, () => AppLocalization.Format(key, args));

    private void AskPairing(PendingPairing pending)
    {
        var answer = MessageBox.Show(this,
            AppLocalization.Format("PairingPromptFormat", pending.ClientDeviceName, pending.Sas),
            AppLocalization.Get("PairingTitle"), MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer == MessageBoxResult.Yes) pending.Accept();
        else pending.Reject();
    }

    private void RefreshPairedDevices() => PairedDevicesList.ItemsSource = _pairedStore.GetAll();

    private void OnForgetClick(object sender, RoutedEventArgs e)
    {
        if (PairedDevicesList.SelectedItem is PairedDevice device) _pairedStore.Remove(device.DeviceId);
    }

    private async void AskRemoteControl(AuthenticatedSessionInfo session)
    {
        var answer = MessageBox.Show(this,
            AppLocalization.Format("RemoteControlPromptFormat", session.ClientDeviceName),
            AppLocalization.Get("RemoteControlTitle"), MessageBoxButton.YesNo, MessageBoxImage.Question);
        try
        {
            // The injector learns the monitor before the client can read GRANTED and send input.
            if (answer == MessageBoxResult.Yes && SelectedMonitor is { } monitor)
            {
                _injector.SetMonitorBounds(monitor.Left, monitor.Top, monitor.Width, monitor.Height);
                if (await _controlServer.GrantRemoteControlAsync(monitor.Left, monitor.Top, monitor.Width, monitor.Height))
                {
                    RevokeButton.IsEnabled = true;
                    SetText(RemoteControlText, () => AppLocalization.Format("RemoteControlOnFormat", session.ClientDeviceName));
                }
            }
            else
            {
                await _controlServer.DenyOrRevokeRemoteControlAsync("DENIED", AppLocalization.Get("RemoteControlDenyReason"));
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            SetText(StatusText, () => ex.Message);
        }
    }

    private async void OnRevokeClick(object sender, RoutedEventArgs e) =>
        await _controlServer.DenyOrRevokeRemoteControlAsync("REVOKED", AppLocalization.Get("RemoteControlRevokeReason"));

    /// <summary>Raised by the control server on its own threads: the held inputs go at once, the window follows.</summary>
    private void OnRemoteControlRevoked(string reason)
    {
        _injector.ReleaseAll();
        OnUi(() =>
        {
            RevokeButton.IsEnabled = false;
            SetText(RemoteControlText, () => AppLocalization.Format("RemoteControlRevokedFormat", reason));
        });
    }

    private void RefreshMonitors()
    {
        var selected = SelectedMonitor?.DeviceName;
        var monitors = DisplayMonitors.Enumerate()
            .Select(m => m with
            {
                DisplayName = AppLocalization.Format("MonitorFormat", m.DisplayName, m.Width, m.Height,
                    m.IsPrimary ? AppLocalization.Get("PrimaryMonitorSuffix") : "")
            })
            .ToList();
        MonitorList.DisplayMemberPath = nameof(CaptureTarget.DisplayName);
        MonitorList.ItemsSource = monitors;
        MonitorList.SelectedItem = monitors.FirstOrDefault(m => m.DeviceName == selected)
            ?? monitors.FirstOrDefault(m => m.IsPrimary)
            ?? monitors.FirstOrDefault();
    }

    private void OnMonitorSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SelectedMonitor?.DeviceName is not { } deviceName) return;
        var (modes, current) = DisplayResolutionManager.GetSupportedModes(deviceName);
        ResolutionList.ItemsSource = modes;
        ResolutionList.SelectedItem = modes.FirstOrDefault(m => m.Width == current?.Width && m.Height == current?.Height);
    }

    private void OnApplyResolutionClick(object sender, RoutedEventArgs e)
    {
        if (SelectedMonitor?.DeviceName is not { } deviceName || ResolutionList.SelectedItem is not DisplayResolutionMode mode) return;
        var (success, error) = DisplayResolutionManager.ApplyResolution(deviceName, mode.Width, mode.Height, mode.RefreshHz);
        if (!success)
        {
            SetText(StatusText, () => error ?? "");
            return;
        }
        ShowStatus("ResolutionAppliedFormat", mode.Label);
        RefreshMonitors();
    }

    private void OnLanguageClick(object sender, RoutedEventArgs e)
    {
        AppLocalization.ApplyLanguage(AppLocalization.IsEnglish ? "vi" : "en");
        foreach (var (block, text) in _texts) block.Text = text();
        RefreshMonitors();
    }

    private void OnThemeClick(object sender, RoutedEventArgs e)
    {
        _darkTheme = !_darkTheme;
        AppLocalization.ApplyTheme(_darkTheme);
    }

    /// <summary>The first close is held back until streaming and the server have stopped.</summary>
    protected override async void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_shutDown) return;
        e.Cancel = true;
        await StopStreamingAsync();
        await _controlServer.DisposeAsync();
        _identity.Dispose();
        _shutDown = true;
        Close();
    }
}
