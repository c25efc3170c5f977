/*
 * Drives a kitchen board with three columns of order cards fetched from a bar API client. A
 * ten-second DispatcherTimer and the refresh command both call LoadAsync. LoadAsync pulls every
 * order, compares the ids with the previous fetch to decide whether to beep, and rebuilds all
 * three collections from scratch. AdvanceAsync pushes one order to its next status on the server,
 * then reloads. IsBusy stops a timer tick and a manual refresh from loading at the same time.
 * Start and Stop only control the timer.
 */
using System.Collections.ObjectModel;
using System.Media;
using System.Windows.Input;
using System.Windows.Threading;
using ZalveRex.Commands;
using ZalveRex.Services;

namespace ZalveRex.ViewModels;

/// <summary>
/// Kitchen & Bar Orders: the Cooking, Ready and Served columns. The chef
/// advances each order along. The list refreshes on its own every 10
/// seconds, and a sound plays when a new order comes in.
/// </summary>
public sealed class KitchenViewModel : ViewModelBase
{
    private readonly BarApiClient _api;
    /// <summary>
    /// Ticks run on the UI thread, so the card collections can be changed directly from the tick
    /// handler.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Ids seen on the last successful fetch. It stays null until the first load, so opening the
    /// screen with orders already cooking does not beep.
    /// </summary>
    private HashSet<Guid>? _known;
    private bool _showServed;

    public ObservableCollection<KitchenCard> Cooking { get; } = new();
    public ObservableCollection<KitchenCard> Ready { get; } = new();
    public ObservableCollection<KitchenCard> Served { get; } = new();

    public KitchenViewModel(BarApiClient api)
    {
        _api = api;
        RefreshCommand = new RelayCommand(async _ => await LoadAsync(quiet: false));
        AdvanceCommand = new RelayCommand(async p => await AdvanceAsync(p as KitchenCard));
        // The async lambda is effectively fire-and-forget. That is acceptable only because
        // LoadAsync catches every exception itself.
        _timer.Tick += async (_, _) => await LoadAsync(quiet: true);
    }

    public ICommand RefreshCommand { get; }
    public ICommand AdvanceCommand { get; }

    public bool ShowServed
    {
        get => _showServed;
        set => SetField(ref _showServed, value);
    }

    public string Summary => $"{Cooking.Count} cooking  ·  {Ready.Count} ready to serve";

    public void Start()
    {
        _timer.Start();
        // Starts the first load straight away instead of waiting ten seconds for the first tick.
        // Its errors are reported through ShowError inside LoadAsync.
        _ = LoadAsync(quiet: false);
    }

    public void Stop() => _timer.Stop();

    public async Task LoadAsync(bool quiet = false)
    {
        // A tick that lands while a load is in progress is dropped, not queued. The next tick
        // picks up any changes.
        if (IsBusy)
        {
            return;
        }
        IsBusy = true;
        try
        {
            var orders = await _api.GetKitchenOrdersAsync();

            // A new order beeps; the front window shows how many are ready.
            WindowFront.SetReady(orders.Count(o => o.IsReady));
            var currentIds = orders.Select(o => o.Id).ToHashSet();
            // Beeps only for an id that is cooking and was absent last time. An order moved back
            // to cooking, whose id is already known, stays silent.
            if (_known is not null && orders.Any(o => o.IsCooking && !_known.Contains(o.Id)))
            {
                SystemSounds.Exclamation.Play();
            }
            // The set is replaced only after a successful fetch. After a failure, the next success
            // still compares against the last good list.
            _known = currentIds;

            // Every card is recreated on each load. That keeps time-based card text such as IsLate
            // and the waiting minutes current, since cards raise no change events.
            Fill(Cooking, orders.Where(o => o.IsCooking));
            Fill(Ready, orders.Where(o => o.IsReady));
            // The most recently served order comes first.
            Fill(Served, orders.Where(o => o.IsServed).OrderByDescending(o => o.ServedAt));
            // Summary reads the collection counts, so it is raised only after all three lists are
            // refilled.
            OnPropertyChanged(nameof(Summary));

            // Quiet timer loads normally leave the status line alone. After an earlier error,
            // though, a successful quiet load replaces the error text with the update time.
            if (!quiet || HasError)
            {
                ShowStatus($"Updated {DateTime.Now:HH:mm:ss}.");
            }
        }
        catch (Exception ex)
        {
            ShowError("Could not load the kitchen orders. " + Describe(ex) + " Trying again in 10 seconds.");
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task AdvanceAsync(KitchenCard? card)
    {
        if (card is null)
        {
            return;
        }
        // The status cycle is Cooking to Ready to Served, and anything else goes back to Cooking.
        // ActionText below uses the same mapping for the button label.
        var next = card.Order.IsCooking ? "Ready" : card.Order.IsReady ? "Served" : "Cooking";
        try
        {
            await _api.SetKitchenStatusAsync(card.Order.Id, next);
            // The message below reads card.Order, which is the status from before the change,
            // because the reload builds new cards.
            await LoadAsync(quiet: true);
            ShowStatus(next switch
            {
                "Ready" when card.Order.IsTakeaway && card.Order.CustomerName is not null => $"Order #{card.Order.Number} is ready: call {card.Order.CustomerName}.",
                "Ready" => $"Order #{card.Order.Number} is ready to serve.",
                "Served" => $"Order #{card.Order.Number} served.",
                _ => $"Order #{card.Order.Number} is back on the cooking list.",
            });
        }
        catch (Exception ex)
        {
            ShowError(Describe(ex));
        }
    }

    private static void Fill(ObservableCollection<KitchenCard> list, IEnumerable<KitchenOrderDto> orders)
    {
        list.Clear();
        foreach (var order in orders)
        {
            list.Add(new KitchenCard(order));
        }
    }
}

/// <summary>One kitchen order, as it shows on its card.</summary>
public sealed class KitchenCard
{
    public KitchenCard(KitchenOrderDto order) => Order = order;

    public KitchenOrderDto Order { get; }

    public string Heading => $"#{Order.Number}  {Order.Title}";

    public string SubText
    {
        get
        {
            var where = Order.Kind switch
            {
                "Takeaway" => "Takeaway" + (Order.Phone is null ? "" : " (" + Order.Phone + ")"),
                "Counter" => "Counter",
                _ => Order.Round is int round ? $"Round {round}" : "Table",
            };
            // How long it has been waiting, or how long ago it left.
            var when = string.Empty;
            // A served order with no ServedAt time falls through to the ready or created branches
            // below.
            if (Order.IsServed && Order.ServedAt is DateTimeOffset served)
            {
                when = Order.CollectedBy is not null
                    ? $"picked up by {Order.CollectedBy} {served.ToLocalTime():HH:mm}"
                    : $"served {served.ToLocalTime():HH:mm}";
            }
            else if (Order.IsReady && Order.ReadyAt is DateTimeOffset ready)
            {
                when = "ready " + Minutes(ready);
            }
            else
            {
                when = Minutes(Order.CreatedAt);
            }
            // Empty parts are dropped, so a null CreatedBy or an empty time adds no separator.
            // Example: "Round 2  ·  5 min".
            return string.Join("  ·  ", new[] { where, when, Order.CreatedBy }.Where(t => !string.IsNullOrEmpty(t)));
        }
    }

    public string ActionText => Order.IsCooking ? "Ready" : Order.IsReady ? "Served" : "Back to cooking";

    /// <summary>
    /// Measured from creation, not from a status change. Only cooking orders can be late.
    /// </summary>
    public bool IsLate => Order.IsCooking && (DateTimeOffset.Now - Order.CreatedAt) > TimeSpan.FromMinutes(20);

    private static string Minutes(DateTimeOffset since)
    {
        // Negative ages, such as a CreatedAt ahead of the local clock, are clamped to zero. The
        // cast truncates, so 4.9 minutes shows as "4 min".
        var mins = (int)Math.Max(0, (DateTimeOffset.Now - since).TotalMinutes);
        return mins < 1 ? "just now" : $"{mins} min";
    }
}
