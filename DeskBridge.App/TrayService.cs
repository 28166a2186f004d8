/*
 * Puts the app in the notification area with a context menu and double-click that bring back the
 * main window, and an exit item that runs the caller's callback or shuts WPF down. The constructor
 * builds the menu, loads the embedded icon and makes the tray icon visible at once. Callers then
 * adjust tooltip, labels and balloon tips, and must call Dispose to remove the icon.
 */
using System.Drawing;
using System.IO;
using WinForms = System.Windows.Forms;
using System.Windows;

namespace DeskBridge.App;

internal sealed class TrayService : IDisposable
{
    private readonly Window _mainWindow;
    private readonly Action? _exitRequested;
    private readonly WinForms.NotifyIcon _notifyIcon;
    private readonly WinForms.ToolStripItem _showItem;
    private readonly WinForms.ToolStripItem _exitItem;
    private readonly Icon? _trayIcon;

    public TrayService(Window mainWindow, Action? exitRequested = null)
    {
        _mainWindow = mainWindow;
        _exitRequested = exitRequested;

        var menu = new WinForms.ContextMenuStrip();
        _showItem = menu.Items.Add("表示", null, (_, _) => ShowWindow());
        _exitItem = menu.Items.Add("終了", null, (_, _) => ExitApplication());
        _trayIcon = LoadTrayIcon();

        _notifyIcon = new WinForms.NotifyIcon
        {
            Icon = _trayIcon ?? SystemIcons.Application,
            Text = "DeskBridge",
            Visible = true,
            ContextMenuStrip = menu
        };
        _notifyIcon.DoubleClick += (_, _) => ShowWindow();
    }

    public string StatusText
    {
        // Longer text is cut to its first 60 characters, so a 75-character status keeps only its
        // first 60.
        set => _notifyIcon.Text = value.Length > 60 ? value[..60] : value;
    }

    public void UpdateMenuText(string showText, string exitText)
    {
        _showItem.Text = showText;
        _exitItem.Text = exitText;
    }

    public void ShowInfoTip(string title, string message)
    {
        _notifyIcon.ShowBalloonTip(3000, title, message, WinForms.ToolTipIcon.Info);
    }

    public void Dispose()
    {
        // Hiding before disposal takes the icon out of the tray at once.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        // Only the loaded icon is owned here; the system fallback icon is never disposed.
        _trayIcon?.Dispose();
    }

    private void ShowWindow()
    {
        if (!_mainWindow.IsVisible)
        {
            _mainWindow.Show();
        }

        // Show alone would leave a minimized window minimized, so the state is restored
        // explicitly.
        _mainWindow.WindowState = WindowState.Normal;
        _mainWindow.Activate();
    }

    private void ExitApplication()
    {
        // A supplied callback runs instead of shutting down.
        if (_exitRequested is not null)
        {
            _exitRequested();
            return;
        }

        Application.Current.Shutdown();
    }

    private static Icon? LoadTrayIcon()
    {
        try
        {
            var resource = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/app-icon.ico", UriKind.Absolute));
            if (resource?.Stream is null)
            {
                return null;
            }

            using var stream = resource.Stream;
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            memory.Position = 0;
            // Cloning from an in-memory copy gives an icon that outlives the disposed stream and
            // temporary icon.
            using var icon = new Icon(memory);
            return (Icon)icon.Clone();
        }
        catch
        {
            // Any load failure yields null, and the constructor falls back to the system
            // application icon.
            return null;
        }
    }
}
