/*
 * Gathers today's figures for the home screen from the reports, inventory and sales APIs and
 * exposes them as bindable properties. The quick-action commands only raise NavigateRequested, so
 * a subscriber decides what opening a screen means. LoadAsync makes its calls one after another
 * while IsBusy blocks re-entry. If one call fails, the later calls do not run and figures already
 * set stay updated.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ZalveRex.Commands;
using ZalveRex.Services;
using ZalveRex.ViewModels;

namespace ZalveRex.ViewModels;

public sealed class DashboardViewModel : ViewModelBase
{
    private readonly ReportsApiClient _reportsApi;
    private readonly InventoryApiClient _inventoryApi;
    private readonly SalesApiClient _salesApi;

    public DashboardViewModel(ReportsApiClient reportsApi, InventoryApiClient inventoryApi, SalesApiClient salesApi,
        string businessName, string businessType = "")
    {
        BusinessType = businessType;
        _reportsApi = reportsApi;
        _inventoryApi = inventoryApi;
        _salesApi = salesApi;

        BusinessName = businessName;

        NewSaleCommand = new RelayCommand(_ => NavigateRequested?.Invoke("Sales", false));
        AddProductCommand = new RelayCommand(_ => NavigateRequested?.Invoke("Products", true));
        ViewInventoryCommand = new RelayCommand(_ => NavigateRequested?.Invoke("Inventory", false));
        ViewReportsCommand = new RelayCommand(_ => NavigateRequested?.Invoke("Reports", false));
        RefreshCommand = new RelayCommand(async _ => await LoadAsync());
    }

    /// <summary>
    /// Sent up to the shell: a screen name and whether to open its add form too.
    /// A plain view navigation, so the dashboard does not need to know the shell.
    /// </summary>
    public event Action<string, bool>? NavigateRequested;

    /// <summary>
    /// What kind of business this is.
    /// </summary>
    public string BusinessType { get; }

    public string BusinessName { get; }
    public ObservableCollection<SaleSummaryDto> RecentSales { get; } = [];
    public ObservableCollection<InventoryItemDto> LowStockItems { get; } = [];

    public ICommand NewSaleCommand { get; }
    public ICommand AddProductCommand { get; }
    public ICommand ViewInventoryCommand { get; }
    public ICommand ViewReportsCommand { get; }
    public ICommand RefreshCommand { get; }

    /// <summary>
    /// Each private setter goes through SetField, so the view hears of every new figure that
    /// LoadAsync sets.
    /// </summary>
    public decimal SalesToday { get; private set => SetField(ref field, value); }
    public int TransactionsToday { get; private set => SetField(ref field, value); }
    public decimal ReceivedToday { get; private set => SetField(ref field, value); }
    public int StockedProducts { get; private set => SetField(ref field, value); }
    public int LowStockCount { get; private set => SetField(ref field, value); }
    public decimal OwedByCustomers { get; private set => SetField(ref field, value); }
    public int CustomersOwing { get; private set => SetField(ref field, value); }

    /// <summary>
    /// Worked out from the local clock on each read, so 16:59 gives afternoon and 17:00 gives
    /// evening. LoadAsync raises its change so a refresh updates it.
    /// </summary>
    public string Greeting => DateTime.Now.Hour switch
    {
        < 12 => "Good morning",
        < 17 => "Good afternoon",
        _ => "Good evening"
    };

    public async Task LoadAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        OnPropertyChanged(nameof(Greeting));

        try
        {
            // Covers local midnight to the next midnight, with both ends carrying the local time
            // zone offset.
            var start = new DateTimeOffset(DateTime.Today);
            var end = new DateTimeOffset(DateTime.Today.AddDays(1));

            var summary = await _reportsApi.GetSalesSummaryAsync(start, end);
            SalesToday = summary.Total;
            TransactionsToday = summary.SaleCount;
            ReceivedToday = summary.TotalPaymentsReceived;

            // Only active items count toward the stocked total and the low-stock figures.
            var inventory = (await _inventoryApi.GetInventoryAsync(null)).Where(i => i.IsActive).ToList();
            StockedProducts = inventory.Count;

            LowStockItems.Clear();
            // Shows at most 8 low items, those with the least on hand first. LowStockCount counts
            // every low item, so it can exceed the rows shown.
            foreach (var item in inventory.Where(i => i.IsLow).OrderBy(i => i.OnHand).Take(8))
            {
                LowStockItems.Add(item);
            }
            LowStockCount = inventory.Count(i => i.IsLow);

            var balances = await _reportsApi.GetCustomerBalancesAsync();
            OwedByCustomers = balances.Sum(b => b.Balance);
            // The number of entries in the balances report, taken as the count of customers owing.
            CustomersOwing = balances.Count;

            var sales = await _salesApi.GetSalesAsync();
            RecentSales.Clear();
            // Keeps the first 8 sales in the order the API returns them.
            foreach (var sale in sales.Take(8))
            {
                RecentSales.Add(sale);
            }

            ShowStatus($"Updated {DateTime.Now:t}.");
        }
        catch (Exception ex)
        {
            ShowError("Could not load the dashboard. " + Describe(ex));
        }
        finally
        {
            IsBusy = false;
        }
    }
}
