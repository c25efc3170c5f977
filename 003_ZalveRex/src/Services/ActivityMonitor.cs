using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace ZalveRex.Services;

/// <summary>
/// A visible reminder whenever the till is waiting on the network for something longer than a quarter of a
/// second. While any waits are active, one overlay is shown for the whole moment.
/// </summary>
public sealed class ActivityMonitor : INotifyPropertyChanged
{
    /// <summary>How long a request may run before the overlay appears.</summary>
    private static readonly TimeSpan ShowDelay = TimeSpan.FromMilliseconds(250);

    /// <summary>The one monitor the whole till shares, so every screen starts and stops the same overlay.</summary>
    public static ActivityMonitor Instance { get; } = new();

    private readonly DispatcherTimer _timer;

    private ActivityMonitor()
    {
        // Fires once per delay; the tick stops it and Refresh decides whether to show the overlay.
        _timer = new DispatcherTimer { Interval = ShowDelay };
        _timer.Tick += (_, _) =>
        {
            _timer.Stop();
            Refresh();
        };
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private sealed class Activity : IDisposable
    {
        private ActivityMonitor? _owner;
        /// <summary>
        /// An int for Interlocked, so End runs at most once even if disposed from two threads.
        /// </summary>
        private int _disposed;

        public Activity(ActivityMonitor monitor, string message, DateTime started)
        {
            _owner = monitor;
            Message = message;
            Started = started;
        }

        public string Message { get; }
        public DateTime Started { get; }

        public void Dispose()
        {
            // Only the first Dispose ends the activity; later ones do nothing.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _owner!.End(this);
            }
        }
    }

    private readonly object _gate = new();
    private readonly List<Activity> _active = new();

    private bool _isVisible;
    public bool IsVisible
    {
        get => _isVisible;
        private set
        {
            if (_isVisible == value)
            {
                return;
            }

            _isVisible = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
        }
    }

    private string _message = "";
    public string Message
    {
        get => _message;
        private set
        {
            if (_message == value)
            {
                return;
            }

            _message = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Message)));
        }
    }

    /// <summary>True while anything is being waited for.</summary>
    public bool IsBusy
    {
        get
        {
            // The list is changed from any thread, so every read takes the lock.
            lock (_gate)
            {
                return _active.Count > 0;
            }
        }
    }

    /// <summary>
    /// Tells the monitor that work is starting, and returns the token that ends it when disposed.
    /// Make a using block around the network part only, so it covers exactly the waiting.
    /// </summary>
    public IDisposable Begin(string message)
    {
        var activity = new Activity(this, message, DateTime.UtcNow);
        lock (_gate)
        {
            _active.Add(activity);
        }

        // The overlay properties are bound in the view, so Refresh runs on the UI thread.
        OnUiThread(Refresh);
        return activity;
    }

    /// <summary>Waits until nothing is being waited for, or until the timeout has passed.</summary>
    public async Task WaitUntilIdleAsync(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;

        // Give any wait that just began a moment to be counted before asking.
        await Task.Delay(100);
        // Returns at the deadline even when work is still running; it does not throw.
        while (IsBusy && DateTime.UtcNow < deadline)
        {
            await Task.Delay(100);
        }
    }

    private void End(Activity activity)
    {
        lock (_gate)
        {
            // Removed under the lock; the overlay only changes once Refresh runs on the UI thread.
            _active.Remove(activity);
        }

        OnUiThread(Refresh);
    }

    /// <summary>
    /// Shows the overlay only once the oldest active wait has gone past the delay, so quick answers
    /// never flash it; until then a timer covers the rest of the delay.
    /// </summary>
    private void Refresh()
    {
        Activity? oldest;
        int count;
        lock (_gate)
        {
            // Sorted by start time so the delay counts from the earliest wait, not the newest.
            oldest = _active.OrderBy(a => a.Started).FirstOrDefault();
            count = _active.Count;
        }

        if (oldest is null)
        {
            _timer.Stop();
            IsVisible = false;
            Message = "";
            return;
        }

        // E.g. three waits show "Saving user... (+2 more)" with the oldest one's text.
        Message = count > 1
            ? $"{oldest.Message} (+{count - 1} more)"
            : oldest.Message;

        // E.g. the oldest began 100 ms ago, so the timer is set for the other 150 ms.
        var waited = DateTime.UtcNow - oldest.Started;
        if (waited >= ShowDelay)
        {
            IsVisible = true;
        }
        else if (!_timer.IsEnabled)
        {
            _timer.Interval = ShowDelay - waited;
            _timer.Start();
        }
    }

    private static void OnUiThread(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // With no application or already on the UI thread it runs at once; else it is queued.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            dispatcher.BeginInvoke(action);
        }
    }
}
