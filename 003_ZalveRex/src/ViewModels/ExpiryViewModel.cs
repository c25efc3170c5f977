/*
 * Lists stock batches by how close they are to expiry, lets the user write a selected batch off as
 * Expired, and records expiry dates for stock already on hand. LoadAsync asks the pharmacy API for
 * batches in the chosen window and refills Batches, keeping the same batch selected by Id. It then
 * builds a summary of the expired and soon-expiring value. Changing Window starts a reload, and
 * both a write-off and an added batch reload when they succeed. SearchAsync fills OpeningResults,
 * and AddOpeningAsync needs a chosen product, an expiry date and a positive quantity before it
 * calls the API.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using ZalveRex.Commands;
using ZalveRex.Services;

namespace ZalveRex.ViewModels;

public sealed class ExpiryViewModel : ViewModelBase
{
    private readonly PharmacyApiClient _api;
    private readonly ProductsApiClient _products;
    private readonly IDialogService _dialogs;
    private FilterOption _window;
    private BatchDto? _selected;
    private ProductDto? _openingProduct;
    private DateTime? _openingExpiry;
    private string _summary = "";
    private string _openingSearch = "";
    private string _openingBatch = "";
    private string _openingQuantity = "";

    public ExpiryViewModel(PharmacyApiClient api, ProductsApiClient products, IDialogService dialogs, bool mayWriteOff)
    {
        _api = api;
        _products = products;
        _dialogs = dialogs;
        MayWriteOff = mayWriteOff;
        // The first option, "90", is the default, so a new view shows expired batches plus the
        // next three months.
        _window = WindowOptions[0];
        RefreshCommand = new RelayCommand(async _ => await LoadAsync());
        WriteOffCommand = new RelayCommand(async _ => await WriteOffAsync());
        SearchCommand = new RelayCommand(async _ => await SearchAsync());
        AddOpeningCommand = new RelayCommand(async _ => await AddOpeningAsync());
    }

    // The dates say what is about to be lost; selling faster is the point.
    public IReadOnlyList<FilterOption> WindowOptions { get; } = new[]
    {
        new FilterOption("90", "Expired and the next 3 months"),
        new FilterOption("30", "Expired and the next 30 days"),
        new FilterOption("180", "Expired and the next 6 months"),
        new FilterOption("0", "Expired only"),
        new FilterOption(null, "All batches")
    };

    public ObservableCollection<BatchDto> Batches { get; } = new();

    public ObservableCollection<ProductDto> OpeningResults { get; } = new();

    /// <summary>
    /// A reload starts only when SetField reports a change, and it is not awaited. If a load is
    /// already running, LoadAsync's IsBusy check returns at once, so the new window is not applied
    /// until the next refresh.
    /// </summary>
    public FilterOption Window { get => _window; set { if (SetField(ref _window, value)) _ = LoadAsync(); } }

    /// <summary>
    /// CanWriteOff is computed, so its change is raised by hand after every set of Selected.
    /// </summary>
    public BatchDto? Selected { get => _selected; set { SetField(ref _selected, value); OnPropertyChanged(nameof(CanWriteOff)); } }

    public bool MayWriteOff { get; }

    public bool CanWriteOff => MayWriteOff && Selected is not null;

    public string Summary { get => _summary; private set => SetField(ref _summary, value); }

    public ICommand RefreshCommand { get; }

    public ICommand WriteOffCommand { get; }

    public ICommand SearchCommand { get; }

    public ICommand AddOpeningCommand { get; }

    public string OpeningSearch { get => _openingSearch; set => SetField(ref _openingSearch, value); }

    public ProductDto? OpeningProduct { get => _openingProduct; set => SetField(ref _openingProduct, value); }

    public string OpeningBatch { get => _openingBatch; set => SetField(ref _openingBatch, value); }

    public DateTime? OpeningExpiry { get => _openingExpiry; set => SetField(ref _openingExpiry, value); }

    public string OpeningQuantity { get => _openingQuantity; set => SetField(ref _openingQuantity, value); }

    public async Task LoadAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            // "0" gives 0 days and "90" gives 90. The "All batches" option has a null Value, so
            // TryParse fails and null is sent.
            int? days = int.TryParse(Window.Value, out var parsed) ? parsed : null;
            var all = await _api.GetBatchesAsync(days);
            // The Id is kept before the refill so the same batch is selected again afterwards. If
            // that batch is gone, for example after a write-off, or nothing was selected, Selected
            // becomes null.
            var keepId = Selected?.Id;
            Batches.Clear();
            foreach (var batch in all) Batches.Add(batch);
            Selected = Batches.FirstOrDefault(b => b.Id == keepId);

            // At a glance: what has gone and what about to — both at the price it sells for.
            var expired = all.Where(b => b.IsExpired).ToList();
            // Counts and sums use every returned batch. For example, two expired batches worth
            // 12.50 and 7.50 show as "K 20.00", because N2 gives two decimals.
            var soon = all.Where(b => b.IsSoon).ToList();
            Summary = all.Count == 0
                ? "Nothing here. Expiry dates come from purchases (Purchases: batch and expiry on each line) or from Add below."
                : $"{expired.Count} batches expired (K {expired.Sum(b => b.Value):N2} at selling price); {soon.Count} expire within 30 days (K {soon.Sum(b => b.Value):N2}). Sell those first.";
            ShowStatus($"{all.Count} batches.");
        }
        catch (Exception ex)
        {
            ShowError("Could not load the expiry dates. " + Describe(ex));
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task WriteOffAsync()
    {
        // The batch is copied to a local because Selected is reset by the LoadAsync that follows
        // the write-off.
        var batch = Selected;
        if (batch is null) return;

        var when = batch.IsExpired ? "expired" : "not expired yet";
        if (!_dialogs.Confirm(
                $"Take {batch.QuantityText} of \"{batch.ProductName}\" (batch {batch.BatchNumber ?? "-"}, {when}) out of stock as Expired?\n\n" +
                "The stock goes down and the loss shows in the stock movement report.",
                "Write off"))
            return;

        try
        {
            var written = await _api.WriteOffAsync(batch.Id);
            // The 0.### format drops trailing zeros, so 2.50 shows as "2.5" and 3 shows as "3".
            ShowStatus($"Written off: {written.Quantity:0.###} of {batch.ProductName}.");
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ShowError("Could not write it off. " + Describe(ex));
        }
    }

    private async Task SearchAsync()
    {
        try
        {
            var found = await _products.GetProductsAsync(OpeningSearch);
            OpeningResults.Clear();
            // Services and inactive products are dropped and at most 50 are listed. The first
            // result is chosen so Add works without a further click.
            foreach (var product in found.Where(p => !p.IsService && p.IsActive).Take(50)) OpeningResults.Add(product);
            OpeningProduct = OpeningResults.FirstOrDefault();
            if (OpeningResults.Count == 0)
                ShowError("No product found. Products with no stock of their own (services, loose tablets) have no batches.");
        }
        catch (Exception ex)
        {
            ShowError("Could not search. " + Describe(ex));
        }
    }

    private async Task AddOpeningAsync()
    {
        if (OpeningProduct is null)
        {
            ShowError("Search and choose the product first.");
            return;
        }
        // The pattern binds the non-null date to expiry.
        if (OpeningExpiry is not { } expiry)
        {
            ShowError("Choose the expiry date.");
            return;
        }
        // The quantity is read in the current culture, with thousands separators allowed, so "1,5"
        // is 1.5 where the comma is the decimal mark. Zero and negative values are rejected.
        if (!decimal.TryParse(OpeningQuantity, NumberStyles.Number, CultureInfo.CurrentCulture, out var quantity) || quantity <= 0)
        {
            ShowError("Type how many have this expiry date.");
            return;
        }

        try
        {
            // A blank batch number is sent as null; any other value is trimmed.
            var batchNumber = string.IsNullOrWhiteSpace(OpeningBatch) ? null : OpeningBatch.Trim();
            // DateOnly.FromDateTime drops the time part of the picked date.
            await _api.AddOpeningBatchAsync(OpeningProduct.Id, batchNumber, DateOnly.FromDateTime(expiry), quantity);
            ShowStatus($"Expiry date added for {quantity:0.###} of {OpeningProduct.Name}.");
            // The product stays chosen so several dates can be entered for it one after another.
            OpeningBatch = "";
            OpeningQuantity = "";
            OpeningExpiry = null;
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ShowError("Could not add it. " + Describe(ex));
        }
    }
}
