/*
 * Runs the main window. It loads the saved configuration, starts listening and LAN discovery,
 * checks the trial and license, and connects to a peer chosen from the discovered list or typed in
 * by hand. Network events are queued onto the dispatcher before they touch controls. Every
 * on-screen text keeps its Japanese source, control texts in _localizedTexts and log entries in
 * _eventLog, so ApplyLanguage can redraw them all when the language changes. Closing only hides
 * the window; the app ends through ExitApplication, which sets the flag that lets the close go
 * through.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using DeskBridge.Core;
using DeskBridge.Core.Configuration;
using DeskBridge.Core.Diagnostics;
using DeskBridge.Network;

namespace DeskBridge.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Held as one constant because the same text is both translated for the tray tip and stored as
    /// a log entry, and it must equal its fixed-table key to be translated.
    /// </summary>
    private const string MinimizedToTrayMessage = "ウィンドウをトレイに格納しました。終了する場合はトレイメニューか停止ツールを使ってください。";

    private readonly ConfigurationStore _configStore = new(ConfigurationStore.DefaultDirectory);
    private readonly AppConfiguration _config;
    private readonly IAppLogger _logger;
    private readonly TcpConnectionManager _connectionManager;
    private readonly TrayService _trayService;
    /// <summary>
    /// Identifies this machine to the licensing server: a hash of the machine name and this
    /// installation's device id.
    /// </summary>
    private readonly string _machineFingerprint;
    private readonly ObservableCollection<DiscoveredDevice> _discoveredDevices = [];
    /// <summary>
    /// The event log's Japanese source texts, newest first, kept so that a language change can show
    /// them again in the new language.
    /// </summary>
    private readonly List<(DateTime Time, string Message)> _eventLog = [];
    /// <summary>
    /// Each translatable control, the dependency property that holds its text, and the source text
    /// read from it at startup, which serves as the Japanese key for Translate.
    /// </summary>
    private readonly List<(FrameworkElement Element, DependencyProperty Property, string Source)> _localizedTexts = [];
    /// <summary>
    /// Until Window_Loaded receives the real trial status this counts as unavailable, so Connect is
    /// refused unless a license has been validated.
    /// </summary>
    private ServerTrialStatus _trialStatus = new(false, "unavailable", null, null, 0);
    /// <summary>
    /// Set only by a successful validation, and cleared only when an empty key box is applied.
    /// </summary>
    private bool _licenseValidated;
    /// <summary>
    /// Lets Window_Closing allow the close, and stops ExitApplication from running twice.
    /// </summary>
    private bool _exitRequested;

    public MainWindow()
    {
        InitializeComponent();
        // The configuration must be loaded before the fingerprint and the first Log call, which
        // both read it.
        _config = _configStore.Load();
        _logger = new FileAppLogger(Path.Combine(_configStore.Directory, "communication.log"));
        Log("設定を読み込みました。");
        // Machine name and device id are joined with "|", UTF-8 encoded and hashed with SHA-256.
        // The result is 64 upper-case hex characters and stays the same as long as both parts do.
        _machineFingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{Environment.MachineName}|{_config.DeviceId}")));

        // The listening side and the connecting side share one status handler, while their packets
        // go to separate handlers.
        _connectionManager = new TcpConnectionManager(_config.DeviceId, _logger);
        _connectionManager.SecondaryServer.ConnectionStatusChanged += OnConnectionStatusChanged;
        _connectionManager.SecondaryServer.PacketReceived += OnSecondaryServerPacketReceived;
        _connectionManager.PrimaryClient.ConnectionStatusChanged += OnConnectionStatusChanged;
        _connectionManager.PrimaryClient.PacketReceived += OnPrimaryClientPacketReceived;
        _connectionManager.DiscoveryService.DeviceDiscovered += OnDeviceDiscovered;
        // The tray gets ExitApplication as its exit callback, which is the path that really ends
        // the app.
        _trayService = new TrayService(this, ExitApplication);

        DiscoveredList.ItemsSource = _discoveredDevices;
        ManualPortBox.Text = _config.ListenPort.ToString();
        LicenseKeyBox.Text = _config.LicenseKey;
        // The texts are read here, before ApplyLanguage, while the controls still hold their
        // markup texts. Read after it, a later language change would try to translate an already
        // translated text.
        foreach (var element in new FrameworkElement[]
        {
            LanguageLabel, HelpButton, StatusLabel, PeersGroup, ManualIpLabel, ManualPortLabel, ConnectButton,
            DisconnectButton, RemoteScreenButton, LicenseGroup, TrialLabel, LicenseKeyLabel, ApplyLicenseButton,
            DiagnosticsGroup, EventLogGroup
        })
        {
            // HeaderedContentControl derives from ContentControl, so it must be tested before the
            // default arm to pick Header over Content.
            var property = element switch
            {
                TextBlock => TextBlock.TextProperty,
                HeaderedContentControl => HeaderedContentControl.HeaderProperty,
                _ => ContentControl.ContentProperty
            };
            // The cast requires each listed property to hold a string; any other value type throws
            // InvalidCastException here.
            _localizedTexts.Add((element, property, (string)element.GetValue(property)));
        }

        // Set before the handler is attached, so restoring the saved language neither saves the
        // configuration nor logs.
        LanguageSelector.SelectedValue = NormalizeLanguage(_config.Ui.Language);
        LanguageSelector.SelectionChanged += LanguageSelector_SelectionChanged;
        // Must come after the tray and the connection manager exist, since ApplyLanguage updates
        // the tray menu and reads the connection state.
        ApplyLanguage();
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // If the port cannot be bound, the app keeps running with the error shown in the
            // status bar, and discovery and the trial check still go ahead.
            await _connectionManager.SecondaryServer.StartAsync(_config.ListenPort);
        }
        catch (SocketException ex)
        {
            _logger.Warning($"Secondary server did not start: {ex.Message}");
            StatusText.Text = ex.Message;
        }

        try
        {
            // Announces this machine's device id, name, the role "Secondary", its listen port and
            // its connection group id.
            await _connectionManager.DiscoveryService.StartAsync(new DiscoveryIdentity(
                _config.DeviceId,
                Environment.MachineName,
                "Secondary",
                _config.ListenPort,
                _config.ConnectionGroupId));
            Log("LAN自動探索を開始しました。");
        }
        catch (SocketException ex)
        {
            _logger.Warning($"LAN discovery did not start: {ex.Message}");
        }

        // Runs on the thread pool so the check does not block the window; the texts are set on the
        // UI thread after the await.
        var h264 = await Task.Run(() => MediaFoundationH264Diagnostics.GetCurrentCached());
        H264StatusText.Text = h264.StatusText;
        H264DetailText.Text = h264.DetailText;

        // The local trial start is stamped once, on first run, and saved so later runs send the
        // same start time.
        if (_config.LocalTrialStartedAtUtc is null)
        {
            _config.LocalTrialStartedAtUtc = DateTimeOffset.UtcNow;
            _configStore.Save(_config);
        }

        _trialStatus = await TrialClient.GetStatusAsync(_machineFingerprint, _config.LocalTrialStartedAtUtc);
        UpdateTrialStatusText();
        // A saved key is checked again at each start; until that check succeeds, Connect depends
        // on the trial status alone.
        if (!string.IsNullOrWhiteSpace(_config.LicenseKey))
        {
            await ValidateLicenseKeyAsync(_config.LicenseKey);
        }
    }

    private async void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        // Connecting needs either a validated license or a trial status that is available and
        // still "trial". An expired, unavailable or not yet loaded status blocks it.
        if (!_licenseValidated && _trialStatus is not { Available: true, Status: "trial" })
        {
            Log("試用期間が終了しているため接続できません。ライセンスキーを入力してください。");
            return;
        }

        string host;
        int port;
        // A selected discovered device wins over the manual fields. Those are used only when
        // nothing is selected, the IP is not blank and the port parses as an integer.
        if (DiscoveredList.SelectedItem is DiscoveredDevice device)
        {
            (host, port) = (device.IpAddress, device.TcpPort);
        }
        else if (!string.IsNullOrWhiteSpace(ManualIpBox.Text) && int.TryParse(ManualPortBox.Text, out port))
        {
            host = ManualIpBox.Text.Trim();
        }
        else
        {
            // Also reached when an IP is typed but the port box does not hold a number.
            Log("接続先にするPCを一覧から選択してください。");
            return;
        }

        var client = _connectionManager.PrimaryClient;
        // Built from the Japanese template so the stored entry fits that format in UiTranslations
        // and LocalizeDynamicLogMessage can rebuild it. For example, host "peer" and port 52000
        // give "peer:52000 へ接続しています。".
        Log(string.Format("{0}:{1} へ接続しています。", host, port));
        try
        {
            await client.ConnectAsync(host, port);
        }
        catch (Exception ex) when (ex is SocketException or ArgumentException)
        {
            // Only socket and argument errors are handled: they are written in English to the file
            // log, shown raw in the status bar, and the click ends without verification. Other
            // exceptions are not caught here.
            _logger.Warning($"Connect to {host}:{port} failed: {ex.Message}");
            StatusText.Text = ex.Message;
            return;
        }

        Log("接続確認のためPingを送信しました。");
        // Only a failed verification is logged; on success the state is left to the status events.
        if (!await client.VerifyConnectionAsync(_config.DeviceId, ConnectionVerificationTimeout))
        {
            Log("相手PCから接続確認応答がないため、未接続として切断しました。");
        }
    }

    private async void DisconnectButton_Click(object sender, RoutedEventArgs e)
    {
        await _connectionManager.PrimaryClient.DisconnectAsync();
        Log("接続先PCから切断しました。");
    }

    private async void ApplyLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        var licenseKey = LicenseKeyBox.Text.Trim();
        // An empty box clears the saved key and the validated flag locally, without asking the
        // server.
        if (licenseKey.Length == 0)
        {
            _licenseValidated = false;
            _config.LicenseKey = "";
            _configStore.Save(_config);
            Log("ライセンスキーを空にしました。");
            return;
        }

        // The key is saved only when the server accepts it; a rejected key leaves the stored key
        // as it was.
        if (await ValidateLicenseKeyAsync(licenseKey))
        {
            _config.LicenseKey = licenseKey;
            _configStore.Save(_config);
            Log("ライセンスキーを保存しました。");
        }
    }

    /// <summary>
    /// A refused key is logged with the fixed text; when the server could not be asked, its message
    /// is logged instead.
    /// </summary>
    private async Task<bool> ValidateLicenseKeyAsync(string licenseKey)
    {
        var result = await LicenseClient.ValidateAsync(licenseKey, _machineFingerprint, Environment.MachineName);
        if (result.IsValid)
        {
            // Stays true afterwards, because a later failed validation does not reset it.
            _licenseValidated = true;
        }
        else
        {
            Log(result.Status == "unavailable" ? result.Message : "ライセンスキーが正しくありません。");
        }

        return result.IsValid;
    }

    private void HelpButton_Click(object sender, RoutedEventArgs e)
    {
        new HelpWindow(_config.Ui.Language) { Owner = this }.Show();
    }

    private void LanguageSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores a selection that is not a language code string, such as a cleared selection.
        if (LanguageSelector.SelectedValue is not string language)
        {
            return;
        }

        _config.Ui.Language = language;
        _configStore.Save(_config);
        ApplyLanguage();
        Log("設定を保存しました。");
    }

    private void ApplyLanguage()
    {
        foreach (var (element, property, source) in _localizedTexts)
        {
            // Always translated from the stored source, so switching languages several times never
            // translates a translation.
            element.SetValue(property, Translate(source));
        }

        _trayService.UpdateMenuText(Translate("表示"), Translate("終了"));
        UpdateConnectionState();
        UpdateTrialStatusText();
        // Rebuilt from _eventLog, which is newest first, so the order and the original times are
        // kept while every message is localized again.
        EventLogList.Items.Clear();
        foreach (var entry in _eventLog)
        {
            EventLogList.Items.Add(FormatLogEntry(entry));
        }
    }

    /// <summary>
    /// A text with no entry for the chosen language stays Japanese.
    /// </summary>
    private string Translate(string japanese)
    {
        return UiTranslations.TryGetValue(NormalizeLanguage(_config.Ui.Language), out var translations) &&
            translations.TryGetValue(japanese, out var translation)
                ? translation
                : japanese;
    }

    private void UpdateConnectionState()
    {
        var connected = _connectionManager.PrimaryClient.IsConnected;
        // Disconnect and remote screen are enabled only while the connecting side reports a
        // connection.
        ConnectionStateText.Text = Translate(connected ? "接続中" : "未接続");
        DisconnectButton.IsEnabled = connected;
        RemoteScreenButton.IsEnabled = connected;
    }

    private void UpdateTrialStatusText()
    {
        // Expired is checked first, so it wins over an expiry date. An available status with a
        // date shows that date in local time as yyyy-MM-dd; anything else shows an untranslated
        // "-".
        TrialStatusText.Text = _trialStatus switch
        {
            { Status: "expired" } => Translate("試用期限切れ"),
            { Available: true, ExpiresAt: { } expiresAt } => expiresAt.ToLocalTime().ToString("yyyy-MM-dd"),
            _ => "-"
        };
    }

    /// <summary>
    /// Writes the message to the communication log and, in the chosen language, to the top of the
    /// on-screen event log.
    /// </summary>
    private void Log(string message)
    {
        _logger.Info(message);
        // Both lists get the new entry at index 0, so EventLogList stays in step with _eventLog,
        // newest first. The Japanese text is what is stored and written to the file.
        _eventLog.Insert(0, (DateTime.Now, message));
        EventLogList.Items.Insert(0, FormatLogEntry(_eventLog[0]));
    }

    private string FormatLogEntry((DateTime Time, string Message) entry)
    {
        // Localized at formatting time, so the same entry reads differently after a language
        // switch, while its HH:mm:ss time stays the moment it was logged.
        return $"{entry.Time:HH:mm:ss} {LocalizeLogMessage(entry.Message)}";
    }

    private void OnConnectionStatusChanged(object? sender, ConnectionStatusChangedEventArgs e)
    {
        // BeginInvoke queues the update on the UI thread, since the event may be raised elsewhere.
        // The status text goes through the same localization as log entries, and the tray tooltip
        // mirrors it.
        Dispatcher.BeginInvoke(() =>
        {
            StatusText.Text = LocalizeLogMessage(e.Message);
            _trayService.StatusText = $"DeskBridge - {StatusText.Text}";
            UpdateConnectionState();
        });
    }

    private void OnDeviceDiscovered(object? sender, DeviceDiscoveredEventArgs e)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // A device heard again at the same address is left as it is, so the selection stays.
            var known = _discoveredDevices.FirstOrDefault(device => device.DeviceId == e.Device.DeviceId);
            if (known is null)
            {
                _discoveredDevices.Add(e.Device);
            }
            else if (known.IpAddress != e.Device.IpAddress || known.TcpPort != e.Device.TcpPort)
            {
                // Devices are matched by DeviceId, so a changed address or port replaces the entry
                // at its index instead of adding a second row.
                _discoveredDevices[_discoveredDevices.IndexOf(known)] = e.Device;
            }
        });
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (_exitRequested)
        {
            return;
        }

        // Without an exit request the close is cancelled and the window is only hidden, so the
        // connection manager keeps running.
        e.Cancel = true;
        Hide();
        // The tip shows the translated text while the log stores the Japanese source, which is
        // translated again whenever the list is drawn.
        _trayService.ShowInfoTip("DeskBridge", LocalizeLogMessage(MinimizedToTrayMessage));
        Log(MinimizedToTrayMessage);
    }

    private async void ExitApplication()
    {
        if (_exitRequested)
        {
            return;
        }

        // Set before the awaits, so a second call returns at once and the window close caused by
        // Shutdown passes through Window_Closing.
        _exitRequested = true;
        // Connections are disposed before the tray icon is removed and before Shutdown.
        await _connectionManager.DisposeAsync();
        _trayService.Dispose();
        Application.Current.Shutdown();
    }
}
