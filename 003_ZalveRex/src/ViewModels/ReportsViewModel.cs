/*
 * Backs the reports screen. It keeps a list of reports that starts with a built-in overview, loads
 * the filter choices, runs the selected report against the server and passes the result to a PDF
 * preview. LoadAsync fetches the server catalogue, then the filter options, then runs the current
 * report. Selecting a report, pressing Run, or choosing Today or This month all go through
 * RunAsync, which uses IsBusy to avoid overlapping runs. RunAsync fills one of three result
 * stores: Summary and its collections for the overview, a label list for the client-rendered
 * report, or Table for everything else. ExportPdf reads whichever of these the last run filled.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ZalveRex.Commands;
using ZalveRex.Documents;
using ZalveRex.Services;

namespace ZalveRex.ViewModels;

public sealed class ReportsViewModel : ViewModelBase
{
    private readonly ReportsApiClient _reportsApi;
    private readonly IDialogService _dialogs;
    private readonly BusinessProfile _business;
    private readonly CategoriesApiClient _categoriesApi;
    private readonly InventoryApiClient _inventoryApi;
    private readonly ProductsApiClient _productsApi;
    private readonly ShopSession _shopSession;
    /// <summary>
    /// Stays null on a single-shop server, because the options list is empty and FirstOrDefault
    /// finds nothing.
    /// </summary>
    private ShopFilterOption? _shopFilter;

    private const string OverviewKey = "overview";

    private SalesSummaryDto? _summary;
    /// <summary>
    /// The dates the current Summary figures cover, recorded after the overview finishes loading,
    /// so later edits to FromDate and ToDate do not change them.
    /// </summary>
    private (DateTime From, DateTime To) _summaryPeriod;
    private ReportInfoDto? _selectedReport;
    private ReportTableDto? _table;
    private bool _catalogLoaded;
    /// <summary>
    /// Starts on the shared "all" option, so RunAsync can read the filter's Id before any options
    /// have loaded.
    /// </summary>
    private CategoryOption? _categoryFilter = AllCategories;
    private ReasonFilterOption? _reasonFilter = AllReasons;
    private IReadOnlyList<LabelItem> _labels = Array.Empty<LabelItem>();
    private DateTime _fromDate = DateTime.Today;
    private DateTime _toDate = DateTime.Today;

    public ReportsViewModel(ReportsApiClient reportsApi,
        IDialogService dialogs,
        BusinessProfile business,
        CategoriesApiClient categoriesApi,
        InventoryApiClient inventoryApi,
        ProductsApiClient productsApi,
        ShopSession shopSession)
    {
        _shopSession = shopSession;
        _reportsApi = reportsApi;
        _dialogs = dialogs;
        _business = business;
        _categoriesApi = categoriesApi;
        _inventoryApi = inventoryApi;
        _productsApi = productsApi;

        // The "all" options are added first so each filter list has an entry to select before
        // LoadFilterOptionsAsync rebuilds the lists.
        CategoryFilterOptions.Add(AllCategories);
        ReasonFilterOptions.Add(AllReasons);

        // The overview is built into the app, so it shows even while the server's report
        // catalogue is still loading, and still works if that call fails.
        Reports.Add(new ReportInfoDto(OverviewKey, "Overview",
            "Sales summary, money received, top products and customers who owe.",
            true, null, false));
        // Assigned through the field, not the property, so the constructor does not start a run;
        // LoadAsync runs the report.
        _selectedReport = Reports[0];

        ExportPdfCommand = new RelayCommand(_ => ExportPdf());
        RunCommand = new RelayCommand(async _ => await RunAsync());
        // Both dates are today, and RunAsync extends the end by one day, so the query covers the
        // whole of today.
        TodayCommand = new RelayCommand(async _ => await SetPeriodAsync(DateTime.Today, DateTime.Today));
        ThisMonthCommand = new RelayCommand(async _ =>
        {
            var today = DateTime.Today;
            // For example, on 17 March this runs from 1 March to 17 March.
            await SetPeriodAsync(new DateTime(today.Year, today.Month, 1), today);
        });
    }

    public CategoryOption? CategoryFilter
    {
        get => _categoryFilter;
        // A null from a cleared combo box becomes the "all" option, which keeps RunAsync's
        // CategoryFilter!.Id from dereferencing null.
        set => SetField(ref _categoryFilter, value ?? AllCategories);
    }

    public ReasonFilterOption? ReasonFilter
    {
        get => _reasonFilter;
        set => SetField(ref _reasonFilter, value ?? AllReasons);
    }

    public ShopFilterOption? ShopFilter
    {
        get => _shopFilter;
        // Null is allowed here; ShopFilterKey then falls back to the session's ReportShopKey.
        set => SetField(ref _shopFilter, value);
    }

    // Only meaningful for reports that read shop data, and only on a multi-shop server.
    public bool ShowsShopFilter => _shopSession.IsMultiShop && !IsOverview && !IsLabels;

    public bool ShowsCategoryFilter => SelectedReport?.HasCategoryFilter == true;

    public bool ShowsReasonFilter => SelectedReport?.HasReasonFilter == true;

    /// <summary>
    /// A client-rendered report is built locally from products as a label sheet rather than fetched
    /// from the server as a table.
    /// </summary>
    public bool IsLabels => SelectedReport?.ClientRendered == true;

    public ICommand RunCommand { get; }

    public ICommand TodayCommand { get; }

    public ICommand ThisMonthCommand { get; }

    public ObservableCollection<ReportInfoDto> Reports { get; } = [];

    public ObservableCollection<CategoryOption> CategoryFilterOptions { get; } = [];

    public ObservableCollection<ReasonFilterOption> ReasonFilterOptions { get; } = [];

    public ObservableCollection<ShopFilterOption> ShopFilterOptions { get; } = [];

    public ICommand ExportPdfCommand { get; }

    public ReportInfoDto? SelectedReport
    {
        get => _selectedReport;
        set
        {
            // SetField returns false when the value is unchanged, so re-selecting the same report
            // does not start a new run.
            if (!SetField(ref _selectedReport, value))
                return;
            OnPropertyChanged(nameof(IsOverview));
            OnPropertyChanged(nameof(UsesPeriod));
            OnPropertyChanged(nameof(ShowsCategoryFilter));
            OnPropertyChanged(nameof(ShowsReasonFilter));
            OnPropertyChanged(nameof(IsLabels));
            OnPropertyChanged(nameof(ShowsShopFilter));
            // Clears the previous report's table so it does not show under the new report. If a
            // run is already in progress, the RunAsync below returns at once, and that run's
            // finally block starts the new one.
            Table = null;
            _ = RunAsync();
        }
    }

    public bool IsOverview => SelectedReport?.Key == OverviewKey;

    /// <summary>
    /// With nothing selected, the period pickers stay visible.
    /// </summary>
    public bool UsesPeriod => SelectedReport?.UsesPeriod ?? true;

    public ReportTableDto? Table
    {
        get => _table;
        private set => SetField(ref _table, value);
    }

    public DateTime FromDate
    {
        get => _fromDate;
        // Only the date part is kept, so the range RunAsync builds starts and ends at midnight.
        set => SetField(ref _fromDate, value.Date);
    }

    public DateTime ToDate
    {
        get => _toDate;
        set => SetField(ref _toDate, value.Date);
    }

    public SalesSummaryDto? Summary
    {
        get => _summary;
        private set => SetField(ref _summary, value);
    }

    public ObservableCollection<PaymentMethodTotalDto> PaymentsReceived { get; } = [];

    public ObservableCollection<TopProductDto> TopProducts { get; } = [];

    public ObservableCollection<CustomerBalanceDto> CustomerBalances { get; } = [];

    public async Task LoadAsync()
    {
        // The flag is set only after a successful fetch, so a failed catalogue load is tried again
        // the next time LoadAsync runs.
        if (!_catalogLoaded)
        {
            try
            {
                // Server reports are appended after the built-in overview, which stays first.
                foreach (var report in await _reportsApi.GetCatalogAsync())
                    Reports.Add(report);
                _catalogLoaded = true;
            }
            catch (Exception ex)
            {
                ShowError("Could not load the list of reports. " + Describe(ex));
                // Still load the filter lists and run the built-in overview below.
            }
        }

        await LoadFilterOptionsAsync();
        await RunAsync();
    }

    private async Task LoadFilterOptionsAsync()
    {
        // These reports can be filtered by any of these things. Fetched as they're
        // needed — a cook who never opens Reports never loads them.
        try
        {
            // Saves the current choice so it can be restored after the list is cleared and
            // refilled.
            var selectedCategory = CategoryFilter;
            CategoryFilterOptions.Clear();
            CategoryFilterOptions.Add(AllCategories);
            foreach (var category in (await _categoriesApi.GetCategoriesAsync()).Where(c => c.IsActive))
                CategoryFilterOptions.Add(new CategoryOption(category.Id, category.Name));
            // If no new option equals the earlier choice, the filter falls back to "all
            // categories".
            CategoryFilter = CategoryFilterOptions.FirstOrDefault(c => c == selectedCategory)
                             ?? AllCategories;
            // Raised again so a bound list re-reads the selection after its items were replaced.
            OnPropertyChanged(nameof(CategoryFilter));

            LoadShopFilterOptions();

            // A count of one means only the "all" entry is present, so reasons are fetched once
            // per view model; "Sale" is put ahead of the server's reasons.
            if (ReasonFilterOptions.Count <= 1)   // stock reasons don't change often either
            {
                ReasonFilterOptions.Add(new ReasonFilterOption("Sale", "Sale"));
                foreach (var reason in await _inventoryApi.GetReasonsAsync())
                    ReasonFilterOptions.Add(new ReasonFilterOption(reason.Code, reason.Name));
            }
        }
        catch (Exception ex)
        {
            ShowError("Could not load report filters. " + Describe(ex));
        }
    }

    /// <summary>
    /// Rebuilt on each load. On a single-shop server it stays empty, which hides the choice.
    /// </summary>
    private void LoadShopFilterOptions()
    {
        var selected = ShopFilter;
        ShopFilterOptions.Clear();
        if (_shopSession.IsMultiShop)
        {
            // Both all-shops options have a null Key and differ only in Grouped, which RunAsync
            // sends as groupByShop.
            ShopFilterOptions.Add(new ShopFilterOption(null, Grouped: true, "All shops, grouped by shop"));
            ShopFilterOptions.Add(new ShopFilterOption(null, Grouped: false, "All shops combined"));
            foreach (var shop in _shopSession.Choices)
                ShopFilterOptions.Add(new ShopFilterOption(shop.Id?.ToString() ?? "main", false, shop.Text));
        }

        // ShopFilterOption is a record, so an equal option keeps the earlier choice. Otherwise the
        // option whose key matches the session's report shop is used, or null if none matches.
        ShopFilter = ShopFilterOptions.FirstOrDefault(o => o == selected)
                     ?? ShopFilterOptions.FirstOrDefault(o => o.Key == _shopSession.ReportShopKey);
        OnPropertyChanged(nameof(ShopFilter));
        OnPropertyChanged(nameof(ShowsShopFilter));
    }

    private async Task SetPeriodAsync(DateTime from, DateTime to)
    {
        FromDate = from;
        ToDate = to;
        await RunAsync();
    }

    private async Task RunAsync()
    {
        // A run already in progress swallows the new request instead of queueing it, so changing
        // the period mid-run does not start a second run; a report chosen mid-run is run after it.
        if (IsBusy || SelectedReport is null)
            return;
        // Captured so the finally block can tell whether another report was selected during the
        // awaits.
        var report = SelectedReport;
        if (ToDate < FromDate)
        {
            ShowError("The end date must be on or after the start date.");
            return;
        }

        // The range runs from local midnight on FromDate to midnight after ToDate. For example, 1
        // to 17 March becomes 1 March 00:00 to 18 March 00:00, so the whole last day is included.
        var from = new DateTimeOffset(DateTime.SpecifyKind(FromDate, DateTimeKind.Local));
        var to = new DateTimeOffset(DateTime.SpecifyKind(ToDate.AddDays(1), DateTimeKind.Local));

        IsBusy = true;
        ShowStatus("Running report...");
        try
        {
            if (IsOverview)
            {
                // Taken before the await, because the dates can be edited while the data loads.
                var period = (From: FromDate, To: ToDate);
                await LoadOverviewAsync(from, to);
                // The export prints the period these figures are for, not dates edited since.
                _summaryPeriod = period;
                ShowStatus($"{period.From:d} to {period.To:d}.");
                return;
            }

            if (IsLabels)
            {
                await LoadLabelsAsync();
                return;
            }

            // A filter is sent only if the report declares it, and the period only if the report
            // uses one; otherwise null is passed.
            Table = await _reportsApi.GetTableAsync(
                SelectedReport.Key,
                UsesPeriod ? from : null,
                UsesPeriod ? to : null,
                ShowsCategoryFilter ? CategoryFilter!.Id : null,
                reason: ShowsReasonFilter ? ReasonFilter!.Code : null,
                shop: ShopFilterKey(),
                groupByShop: ShopFilter?.Grouped == true);
            ShowStatus(Table.Period ?? "");
        }
        catch (Exception ex)
        {
            ShowError("Could not run the report. " + Describe(ex));
        }
        finally
        {
            IsBusy = false;
            // The report chosen while this one ran gets its own table, not this one.
            if (SelectedReport != report)
            {
                Table = null;
                await RunAsync();
            }
        }
    }

    // The selected shop as the `shop` query value, or null when the report has no shop choice.
    private string? ShopFilterKey()
    {
        // A single-shop server sends no shop value.
        if (!_shopSession.IsMultiShop)
            return null;
        var filter = ShopFilter;
        if (filter is null)
            return _shopSession.ReportShopKey;
        // Both all-shops options map to "all"; whether results are grouped is sent separately.
        return filter.Key ?? "all";
    }

    private async Task LoadLabelsAsync()
    {
        // CategoryFilter cannot be null because of its setter; the "all" option passes a null Id.
        var products = (await _productsApi.GetProductsAsync(null, CategoryFilter!.Id))
            .Where(p => p.IsActive).ToList();
        // Only products whose barcode BarcodeRenderer can draw become labels; the rest are counted
        // as skipped.
        _labels = products.Where(p => BarcodeRenderer.CanRender(p.Barcode))
            .Select(p => new LabelItem(p.Name, p.UnitPrice, p.Barcode!))
            .ToList();
        var skipped = products.Count - _labels.Count;
        // Ceiling division. If LabelsPerSheet were 24, then 25 labels give (25 + 23) / 24 = 2
        // sheets, and 0 labels give 0 sheets.
        var sheets = (_labels.Count + LabelSheetDocument.LabelsPerSheet - 1) / LabelSheetDocument.LabelsPerSheet;
        ShowStatus($"{_labels.Count} labels on {sheets} A4 sheet(s). " +
                   (skipped > 0 ? $"{skipped} products without a barcode are left out. " : "") +
                   "Press Preview Report.");
    }

    private async Task LoadOverviewAsync(DateTimeOffset from, DateTimeOffset to)
    {
        // Payments come from the summary itself; top products and customer balances are separate
        // calls, and the balances call takes no period.
        Summary = await _reportsApi.GetSalesSummaryAsync(from, to);

        PaymentsReceived.Clear();
        foreach (var payment in Summary.PaymentsReceived)
            PaymentsReceived.Add(payment);

        TopProducts.Clear();
        foreach (var topProduct in await _reportsApi.GetTopProductsAsync(from, to))
            TopProducts.Add(topProduct);

        CustomerBalances.Clear();
        foreach (var line in await _reportsApi.GetCustomerBalancesAsync())
            CustomerBalances.Add(line);
    }

    private void ExportPdf()
    {
        // Each branch needs the data its own kind of run filled; any other report needs Table.
        if (IsOverview)
        {
            if (Summary is null)
            {
                ShowError("Run the report first.");
                return;
            }

            // The title and file name use _summaryPeriod, the period the figures were loaded for.
            _dialogs.PreviewDocument(SalesReportDocument.Create(
                    _business, _summaryPeriod.From, _summaryPeriod.To, Summary,
                    TopProducts.ToList(), CustomerBalances.ToList()),
                title: "Sales overview",
                suggestedFileName: $"Sales-overview-{_summaryPeriod.From:yyyy-MM-dd}-to-{_summaryPeriod.To:yyyy-MM-dd}.pdf");
            return;
        }

        if (IsLabels)
        {
            if (_labels.Count == 0)
            {
                ShowError("No labels to print. Run the report, or give products barcodes first.");
                return;
            }

            _dialogs.PreviewDocument(LabelSheetDocument.Create(_labels),
                title: "Product labels",
                suggestedFileName: $"Product-labels-{DateTime.Today:yyyy-MM-dd}.pdf");
            return;
        }

        if (Table is null)
        {
            ShowError("Run the report first.");
            return;
        }

        _dialogs.PreviewDocument(TableReportDocument.Create(
            new BusinessProfile(_business.Name, _business.BusinessType) { Logo = _business.Logo }, Table),
            title: Table.Title,
            suggestedFileName: $"{Table.Title.Replace(' ', '-')}-{DateTime.Today:yyyy-MM-dd}.pdf");
    }

    /// <summary>
    /// Shared "all" sentinels with a null Id. The instance field initializers and the filter
    /// setters use them in place of a real choice.
    /// </summary>
    private static readonly CategoryOption AllCategories = new(null, "(all categories)");
    private static readonly ReasonFilterOption AllReasons = new(null, "(all reasons)");
}

/// <summary>
/// A null Code stands for all reasons; the server's reasons use their own code as Code.
/// </summary>
public sealed record ReasonFilterOption(string? Code, string Name);

// Which shop a shop-restricted report covers. Key is null for all shops (grouped by shop or
// combined), or a shop id ("main" for the shop without one).
public sealed record ShopFilterOption(string? Key, bool Grouped, string Name);
