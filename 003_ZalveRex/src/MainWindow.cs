/*
 * Shows whether the server behind ApiHealthClient answers, and keeps checking it while the window
 * is open. The first check runs when the window loads and only then starts the timer; each tick
 * and the manual button go through CheckServerAsync, which the shared _checking flag keeps to one
 * run at a time. A success records the time and sets the timer back to 30 seconds, while any
 * failure shows the reason and shortens it to 10 seconds. The scroll handlers only move the side
 * menu or show its hint.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using ZalveRex.Services;
using ZalveRex.ViewModels;

namespace ZalveRex;

public partial class MainWindow
{
    private static readonly Brush Online = new SolidColorBrush(Color.FromRgb(134, 239, 172));
    private static readonly Brush Checking = new SolidColorBrush(Color.FromRgb(252, 211, 77));
    private static readonly Brush Offline = new SolidColorBrush(Color.FromRgb(252, 165, 165));
    private static readonly TimeSpan Every = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan EveryWhileDown = TimeSpan.FromSeconds(10);
    private readonly ApiHealthClient _apiHealthClient;
    private readonly DispatcherTimer _timer = new() { Interval = Every };
    /// <summary>
    /// Set while a check is awaiting, so a tick or click that arrives meanwhile returns at once
    /// instead of starting a second request.
    /// </summary>
    private bool _checking;
    /// <summary>
    /// Null until the first check ends; quiet checks keep the current label only while this is
    /// true.
    /// </summary>
    private bool? _up;
    private DateTime? _lastUp;

    public MainWindow(ApiHealthClient apiHealthClient, MainWindowViewModel viewModel)
    {
        InitializeComponent();
        _apiHealthClient = apiHealthClient;
        DataContext = viewModel;
        _timer.Tick += async (_, _) => await CheckServerAsync(quiet: true);
        Loaded += async (_, _) =>
        {
            await CheckServerAsync(quiet: false);
            _timer.Start();
        };
        Closed += (_, _) => _timer.Stop();
    }

    private async void CheckServer_Click(object sender, RoutedEventArgs e) => await CheckServerAsync(quiet: false);

    /// <summary>
    /// The 1-pixel margin hides the hint when scrolling stops just short of the end, e.g. an offset
    /// of 199.5 with a scrollable height of 200.
    /// </summary>
    private void MenuScroll_ScrollChanged(object sender, System.Windows.Controls.ScrollChangedEventArgs e) =>
        MenuMoreHint.Visibility = MenuScroll.VerticalOffset < MenuScroll.ScrollableHeight - 1
            ? Visibility.Visible
            : Visibility.Collapsed;

    private void MenuMore_Click(object sender, RoutedEventArgs e) =>
        MenuScroll.ScrollToVerticalOffset(MenuScroll.VerticalOffset + MenuScroll.ViewportHeight * 0.7);

    private async Task CheckServerAsync(bool quiet)
    {
        if (_checking)
        {
            return;
        }
        _checking = true;

        // A quiet check while online leaves the green label in place, so the regular polls don't
        // flicker the status.
        if (!quiet || _up != true)
        {
            ApiStatusText.Text = "● Server: checking...";
            ApiStatusText.Foreground = Checking;
        }

        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            await _apiHealthClient.CheckHealthAsync(timeout.Token);
            _up = true;
            _lastUp = DateTime.Now;
            ApiStatusText.Text = "● Server online";
            ApiStatusText.Foreground = Online;
            ApiStatusText.ToolTip = $"Checked at {_lastUp:HH:mm:ss}. Checked again every {Every.TotalSeconds:0} seconds.";
            CheckServerButton.Visibility = Visibility.Collapsed;
            _timer.Interval = Every;
        }
        catch (Exception ex)
        {
            _up = false;
            // The 8-second token surfaces as OperationCanceledException, which gets a plain
            // message in place of its own.
            var reason = ex is OperationCanceledException ? "The server did not answer within 8 seconds." : ex.Message;
            ApiStatusText.Text = "● Server offline";
            ApiStatusText.Foreground = Offline;
            ApiStatusText.ToolTip = reason + Environment.NewLine +
                                    (_lastUp is { } last ? $"Last reached at {last:HH:mm:ss}. " : "") +
                                    $"Trying again every {EveryWhileDown.TotalSeconds:0} seconds; sales can't be saved until it is back.";
            CheckServerButton.Visibility = Visibility.Visible;
            _timer.Interval = EveryWhileDown;
        }
        finally
        {
            _checking = false;
        }
    }
}
