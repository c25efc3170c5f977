using System.Linq;
using System.Windows;
using Interop = System.Windows.Interop;
using Media = System.Windows.Media;
using Shell = System.Windows.Shell;
using Threading = System.Windows.Threading;

namespace ZalveRex.Services;

/// <summary>
/// Get a window in front of whatever else is on screen, and keep the taskbar
/// badge for waiting and ready orders up to date on every window.
///
/// Bringing forward shows the window if hidden, restores it if minimised,
/// activates it, toggles Topmost on and off, focuses it and finally asks
/// Windows for the foreground through SetForegroundWindow.
/// </summary>
public static class WindowFront
{
    /// <summary>
    /// This is used after the WPF steps as a direct request for the foreground.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    /// <summary>Show a window and bring it in front NOW. For actions that open
    /// a link or send keystrokes, which cannot wait a dispatcher pass.</summary>
    public static void Bring(Window window)
    {
        if (!window.IsVisible)
        {
            window.Show();
        }
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }
        // Restore comes before Activate, because activating a minimised window leaves it on the
        // taskbar.
        window.Activate();
        // Topmost does not stick once something else is forced in front, so set
        // it and let go.
        window.Topmost = true;
        window.Topmost = false;
        window.Focus();

        // Windows decides who may take the foreground; ask for it directly too.
        var hwnd = new Interop.WindowInteropHelper(window).Handle;
        // The handle is zero until the window has a native source. In that case only the WPF steps
        // apply.
        if (hwnd != nint.Zero)
        {
            SetForegroundWindow(hwnd);
        }
    }

    /// <summary>As Bring, then once more on the dispatcher when the application
    /// is idle. A restored (un-minimised) window needs its re-attach to finish,
    /// so the second Activate lands after it.</summary>
    public static void BringSoon(Window window)
    {
        Bring(window);
        // ApplicationIdle runs after pending layout and render work, so the second attempt follows
        // the restore.
        window.Dispatcher.BeginInvoke(new Action(() =>
        {
            // The window may have been closed before the idle pass, so it is not shown again then.
            if (window.IsLoaded)
            {
                Bring(window);
            }
        }), Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>How many table orders are waiting. A taskbar numeral, never a
    /// question: this happens while the cashier is typing into something else.</summary>
    private static int _waiting;

    public static void SetBadge(int waiting)
    {
        _waiting = waiting;
        Refresh();
    }

    private static int _ready;

    /// <summary>How many kitchen orders are ready. Shown as a green badge when
    /// no table order is waiting; the red waiting badge takes precedence.</summary>
    public static void SetReady(int ready)
    {
        _ready = ready;
        Refresh();
    }

    private static void Refresh()
    {
        if (Application.Current is not { } app)
        {
            return;
        }
        // Only windows open now are updated; a window opened later needs its own ApplyBadge call.
        foreach (var window in app.Windows.OfType<Window>())
        {
            ApplyBadge(window);
        }
    }

    public static void ApplyBadge(Window window)
    {
        // Each window gets its own TaskbarItemInfo on first use.
        window.TaskbarItemInfo ??= new Shell.TaskbarItemInfo();
        // A waiting count wins over ready. With both counts at zero the overlay is cleared.
        window.TaskbarItemInfo.Overlay = _waiting > 0
            ? Badge(_waiting, Red)
            : _ready > 0
                ? Badge(_ready, Green)
                : null;
        // Both counts appear in the tooltip even though only one badge is drawn, e.g. "2 table
        // orders waiting  ·  1 kitchen order ready". With both at zero it is empty.
        window.TaskbarItemInfo.Description = string.Join("  ·  ", new[]
        {
            _waiting switch { 0 => null, 1 => "1 table order waiting", _ => $"{_waiting} table orders waiting" },
            _ready switch { 0 => null, 1 => "1 kitchen order ready", _ => $"{_ready} kitchen orders ready" },
        }.Where(t => t != null));
    }

    private static readonly Media.Color Red = Media.Color.FromRgb(220, 38, 38);
    private static readonly Media.Color Green = Media.Color.FromRgb(22, 163, 74);

    /// <summary>A numeral on a coloured disc, drawn rather than loaded from an
    /// asset.</summary>
    private static Media.ImageSource Badge(int count, Media.Color colour)
    {
        // The disc fits two characters, so 10 or more shows "9+", drawn at 15 instead of 20.
        var text = count > 9 ? "9+" : count.ToString(System.Globalization.CultureInfo.InvariantCulture);
        const int size = 32;
        var visual = new Media.DrawingVisual();
        using (var c = visual.RenderOpen())
        {
            c.DrawEllipse(new Media.SolidColorBrush(colour), new Media.Pen(Media.Brushes.White, 2), new Point(size / 2d, size / 2d), size / 2d - 1, size / 2d - 1);
            var label = new Media.FormattedText(
                text,
                System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Media.Typeface(new Media.FontFamily("Segoe UI"), System.Windows.FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
                text.Length > 1 ? 15 : 20,
                Media.Brushes.White,
                1);
            // Centred using the measured text size, so one and two characters both sit in the
            // middle.
            c.DrawText(label, new Point((size - label.Width) / 2, (size - label.Height) / 2));
        }
        var bitmap = new Media.Imaging.RenderTargetBitmap(size, size, 96, 96, Media.PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // Freezing makes the bitmap immutable and usable from any thread.
        bitmap.Freeze();
        return bitmap;
    }
}
