using System.Diagnostics;
using System.Drawing;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Net.Http.Json;
using Microsoft.Win32;
using FormsMessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using FormsMessageBoxIcon = System.Windows.Forms.MessageBoxIcon;

namespace ZalveRex.Services;

using System.Runtime.CompilerServices;

using ZalveRex.Contracts;

/// <summary>
/// The small icon beside the clock. It shows whether the ZalveRex server is
/// running on this computer, and starts it again when it has stopped.
///
/// The till itself reaches the server over the network, so it can do neither for itself —
/// and the person at the counter should not hear about a server that is resting. When the
/// server has been away a little while they hear about it once, with a balloon from here.
///
/// It is only ever a window onto the server. The server keeps the data.
/// </summary>
public sealed class ServerTray : IDisposable
{
    /// <summary>
    /// The health check runs every ten seconds, so a stopped server is noticed and restarted within
    /// about that long.
    /// </summary>
    private static readonly TimeSpan Every = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Two launches a few minutes apart are almost always one launch and its echo. A second
    /// one tells the service to come up while it is coming up, and the service starts
    /// twice. The till does not have to know any of this.
    /// </summary>
    private static readonly TimeSpan BetweenStarts = TimeSpan.FromMinutes(3);

    private readonly HttpClient _http;

    private readonly System.Windows.Forms.NotifyIcon _icon;
    private readonly System.Windows.Forms.ToolStripMenuItem _stateItem;
    private readonly System.Windows.Forms.ToolStripMenuItem _startItem;
    private readonly DispatcherTimer _timer;

    private readonly Icon _green;
    private readonly Icon _amber;
    private readonly Icon _red;

    /// <summary>
    /// Null until the first check has finished, so a left-click before then starts nothing.
    /// </summary>
    private ServerHealth? _shown;
    private bool _wasDown;
    /// <summary>
    /// Set while a check is in flight, so a slow health call cannot overlap the next tick and start
    /// the server twice.
    /// </summary>
    private bool _checking;
    /// <summary>
    /// MinValue makes the first stop eligible for an automatic start at once, since the gap to now
    /// is far over three minutes.
    /// </summary>
    private DateTime _lastStart = DateTime.MinValue;

    public ServerTray(string baseUrl)
    {
        // The till's own client cannot be used for this: it throws on a failed reply,
        // and the tray needs to be able to tell "answered badly" from "did not answer".
        _http = ServerControl.HealthClient(baseUrl);

        // The three coloured icons are built once here and swapped on each check, rather than
        // drawn again every ten seconds.
        var app = AppIcon();
        _green = WithDot(app, System.Drawing.Color.FromArgb(0x16, 0xa3, 0x4a));
        _amber = WithDot(app, System.Drawing.Color.FromArgb(0xf5, 0x9e, 0x0b));
        _red = WithDot(app, System.Drawing.Color.FromArgb(0xdc, 0x26, 0x26));

        _stateItem = new System.Windows.Forms.ToolStripMenuItem("ZalveRex server") { Enabled = false };

        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add(_stateItem);
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add("Open ZalveRex", null, (_, _) => OpenPos());
        menu.Items.Add(_startItem = new System.Windows.Forms.ToolStripMenuItem("Start server", null, async (_, _) => await StartAsync(byHand: true)));
        menu.Items.Add("Restart server (administrator)", null, (_, _) => Restart());
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add("Open logs", null, (_, _) => OpenLogs());
        menu.Items.Add("About", null, (_, _) => About());

        _icon = new System.Windows.Forms.NotifyIcon
        {
            Icon = _amber,
            Text = "ZalveRex server: checking…",
            ContextMenuStrip = menu,
            Visible = true,
        };

        // A single left-click on a stopped server starts it; a double-click opens the till.
        // Right-click is still the menu: start, restart, logs.
        _icon.MouseClick += async (_, e) =>
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left
                && _shown is ServerHealth.NoAnswer)
                await StartAsync(byHand: true);
        };
        _icon.DoubleClick += (_, _) => OpenPos();

        _timer = new DispatcherTimer { Interval = Every };
        _timer.Tick += async (_, _) => await CheckAsync();
        _timer.Start();

        // The first check runs now rather than waiting ten seconds for the timer, so the amber
        // "checking" state is brief.
        _ = CheckAsync();

        // Put it where the network clock is. Taskbar settings are stored per executable.
        // The shortcut may not pin itself, and until it is pinned Windows files the icon
        // under "Other system tray icons", behind a chevron, which is where the person at
        // the counter cannot get at it. It is asked for twice over the first minute, for
        // the pin sticks quietly once Explorer has caught up with us.
        _ = Task.Run(async () =>
        {
            // The icon's settings key appears only after Explorer has registered it, so the first
            // attempt waits a few seconds.
            await Task.Delay(TimeSpan.FromSeconds(5));
            PinToTaskbar();
            await Task.Delay(TimeSpan.FromMinutes(1));
            PinToTaskbar();
        });
    }

    /// <summary>
    /// Sets where the notification icon sits, for this application and no other, and
    /// writes nothing if it has been done.
    /// </summary>
    private static void PinToTaskbar()
    {
        try
        {
            using var view = Registry.CurrentUser.OpenSubKey(@"Control Panel\NotifyIconSettings", writable: false);
            if (view is null) return;

            foreach (var name in view.GetSubKeyNames())
            {
                using var key = view.OpenSubKey(name, writable: true);
                var path = key?.GetValue("ExecutablePath") as string;
                // Matching on the file name alone covers the executable wherever it is installed;
                // every other application's entry is left alone.
                if (path is null || !path.EndsWith("ZalveRex.exe", StringComparison.OrdinalIgnoreCase))
                    continue;
                // An existing IsPromoted is never overwritten, so a person who unpinned the icon
                // is not overruled.
                if (key!.GetValue("IsPromoted") is null)
                    key.SetValue("IsPromoted", 1, RegistryValueKind.DWord);
            }
        }
        catch (Exception) { /* without the pin it sits behind the chevron; nothing else breaks */ }
    }

    private async Task CheckAsync()
    {
        // A tick that arrives while the previous check is still waiting is dropped, not queued.
        if (_checking) return;
        _checking = true;
        try
        {
            var (health, message) = await ServerControl.HealthAsync(_http);

            // "Not answering" has two quite different causes: the server is stopped, or it is
            // in the middle of starting and has not answered its first health check yet. Only
            // the first of them means it needs starting. Without this, the tray saw the second
            // moment, started it again, and every launch started the server exactly twice.
            if (health == ServerHealth.NoAnswer)
            {
                var state = await ServerControl.StateAsync("ZalveRexApi");
                if (state == "StartPending")
                    health = ServerHealth.Starting;
                else if (state == "Stopped" && DateTime.UtcNow - _lastStart > BetweenStarts)
                {
                    Show(ServerHealth.Starting, "starting it again…");
                    Notify("ZalveRex server stopped", "Starting it again…");
                    await StartAsync(byHand: false);
                    // Returns before the Healthy/_wasDown bookkeeping, since StartAsync has
                    // already set the icon and marked the server as down.
                    return;
                }
            }

            Show(health, message);

            // _wasDown makes the "running again" balloon appear once per outage, not on every
            // healthy tick.
            if (health == ServerHealth.Healthy && _wasDown)
            {
                _wasDown = false;
                Notify("ZalveRex server is running again", "The tills can carry on.");
            }
            else if (health != ServerHealth.Healthy)
                _wasDown = true;
        }
        finally { _checking = false; }
    }

    private async Task StartAsync(bool byHand)
    {
        // Stamped before the start is attempted, so a failed start also holds off automatic
        // retries for three minutes.
        _lastStart = DateTime.UtcNow;
        // Marking it down here makes the later healthy check announce that the server is running
        // again.
        _wasDown = true;

        var error = await ServerControl.StartAsync();
        if (error is not null)
        {
            Show(ServerHealth.NoAnswer);
            Notify("ZalveRex server didn't start", error);
            return;
        }

        Show(ServerHealth.Starting, "starting…");
        // Only a start asked for from the tray gets a balloon; an automatic start has already had
        // its "stopped" balloon in CheckAsync.
        if (byHand)
            Notify("Starting ZalveRex server", "It's ready in a moment.");
    }

    private void Show(ServerHealth health, string? message = null)
    {
        _shown = health;

        var (icon, text) = health switch
        {
            ServerHealth.Healthy => (_green, "running"),
            ServerHealth.Starting => (_amber, string.IsNullOrWhiteSpace(message) ? "starting…" : message),
            _ => (_red, "stopped. Click to start."),
        };

        _icon.Icon = icon;
        // Start is offered only while the server gives no answer; a server that is running or
        // starting cannot be started from here.
        _startItem.Enabled = health == ServerHealth.NoAnswer;

        // NotifyIcon.Text has a length limit, and setting a longer one throws.
        var tip = "ZalveRex server: " + text;
        // For a 70-character tip, the tooltip becomes its first 62 characters plus an ellipsis, 63
        // in all; the menu line is cut at 80 instead.
        _icon.Text = tip.Length > 63 ? tip[..62] + "…" : tip;
        _stateItem.Text = tip.Length > 80 ? tip[..79] + "…" : tip;
    }

    private void Notify(string title, string text)
    {
        _icon.BalloonTipTitle = title;
        _icon.BalloonTipText = text;
        _icon.ShowBalloonTip(5000);
    }

    private static void OpenPos()
    {
        // The same executable, started again.
        try
        {
            var exe = Environment.ProcessPath;
            if (exe is not null)
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
        }
        catch (Exception) { /* nothing else to do from here */ }
    }

    private void Restart()
    {
        if (!ServerControl.RestartAsAdministrator()) return;
        // A successful restart is treated like a start, so the three-minute guard keeps CheckAsync
        // from starting it again while it comes back up.
        _lastStart = DateTime.UtcNow;
        _wasDown = true;
        Show(ServerHealth.Starting, "restarting…");
    }

    private static void OpenLogs()
    {
        // Explorer opens the folder, or its default view when the folder is not there yet.
        var folder = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Daltano", "logs");

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = System.IO.Directory.Exists(folder) ? $"\"{folder}\"" : "",
                UseShellExecute = true,
            });
        }
        catch (Exception) { }
    }

    private static void About()
    {
        var version = typeof(ServerTray).Assembly.GetName().Version?.ToString(3) ?? "";
        System.Windows.MessageBox.Show(
            $"ZalveRex {version}\n\n" +
            "This icon shows whether ZalveRex's server is running on this computer, and " +
            "starts it again when it has stopped.\n\n" +
            "Daltano ICT · 0900 000 000",
            "ZalveRex server",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private static Icon AppIcon()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (exe is not null)
            {
                var icon = Icon.ExtractAssociatedIcon(exe);
                if (icon is not null) return icon;
            }
        }
        catch (Exception) { }
        // Falls back to the generic application icon whenever the executable's own icon cannot be
        // read.
        return SystemIcons.Application;
    }

    /// <summary>The application's own icon, with a coloured dot to say what the server is doing.</summary>
    private static Icon WithDot(Icon appIcon, System.Drawing.Color colour)
    {
        using var bitmap = new System.Drawing.Bitmap(32, 32);
        using (var g = System.Drawing.Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.DrawIcon(new Icon(appIcon, 32, 32), new System.Drawing.Rectangle(0, 0, 32, 32));

            using var fill = new System.Drawing.SolidBrush(colour);
            using var ring = new System.Drawing.Pen(System.Drawing.Color.White, 2);
            // A 16-pixel dot in the bottom-right quarter of the 32-pixel icon, with a white ring
            // so it stays visible against the artwork.
            g.FillEllipse(fill, 15, 15, 16, 16);
            g.DrawEllipse(ring, 15, 15, 16, 16);
        }
        // The icon wraps a handle taken from the bitmap; the bitmap itself is disposed when the
        // method ends.
        return Icon.FromHandle(bitmap.GetHicon());
    }

    public void Dispose()
    {
        // The timer is stopped first so that no tick touches the icon or the client after they are
        // disposed.
        _timer.Stop();
        _icon.Visible = false;
        _icon.Dispose();
        _http.Dispose();
    }
}
