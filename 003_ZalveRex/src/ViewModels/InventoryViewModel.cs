/*
 * Runs the Inventory screen. LoadAsync fetches the stock reasons once, then the stock list
 * (filtered by the trimmed search text, or unfiltered when it is blank). It keeps that whole
 * answer in _all and rebuilds the visible Items from it through the OnlyLow filter. Choosing a
 * product clears its movements and reloads them in the background. RecordMovementAsync checks the
 * product, reason and a non-zero quantity, sends the movement, clears the inputs and reloads the
 * list, which picks the same product again by its id. IsBusy stops loads and recordings from
 * overlapping.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ZalveRex.Commands;
using ZalveRex.Services;

namespace ZalveRex.ViewModels;

/// <summary>
/// The Inventory screen: stock on hand for every product (or only the low ones), the movements
/// of the chosen product, and a manual stock movement with its reason.
/// </summary>
public sealed class InventoryViewModel : ViewModelBase
{
    private readonly InventoryApiClient _api;
    /// <summary>
    /// The last unfiltered answer from the server; Items is rebuilt from it by Fill, so switching
    /// OnlyLow needs no server call.
    /// </summary>
    private List<InventoryItemDto> _all = [];
    private string _search = "";
    private bool _onlyLow;
    private InventoryItemDto? _selectedItem;
    private StockReasonDto? _selectedReason;
    private string _quantityText = "";
    private string _note = "";

    public InventoryViewModel(InventoryApiClient api)
    {
        _api = api;
        RefreshCommand = new RelayCommand(async _ => await LoadAsync());
        // Refresh and Search run the same load; the search text is read inside LoadAsync when it
        // runs.
        SearchCommand = new RelayCommand(async _ => await LoadAsync());
        RecordMovementCommand = new RelayCommand(async _ => await RecordMovementAsync());
    }

    public ObservableCollection<InventoryItemDto> Items { get; } = [];
    public ObservableCollection<StockMovementDto> Movements { get; } = [];
    public ObservableCollection<StockReasonDto> Reasons { get; } = [];

    public ICommand RefreshCommand { get; }
    public ICommand SearchCommand { get; }
    public ICommand RecordMovementCommand { get; }

    public string Search { get => _search; set => SetField(ref _search, value ?? ""); }

    /// <summary>Show only products at or below their reorder level.</summary>
    public bool OnlyLow
    {
        get => _onlyLow;
        // Refilters only on a real change, because SetField reports false when the value is the
        // same.
        set { if (SetField(ref _onlyLow, value)) Fill(); }
    }

    public string LowText => $"{_all.Count(i => i.IsLow)} low on stock";

    public InventoryItemDto? SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (!SetField(ref _selectedItem, value)) return;
            OnPropertyChanged(nameof(HasSelection));
            OnPropertyChanged(nameof(SelectedText));
            // The movements load is started but not awaited; its errors are caught and shown
            // inside LoadMovementsAsync.
            _ = LoadMovementsAsync();
        }
    }

    public bool HasSelection => _selectedItem is not null;
    public string SelectedText => _selectedItem is { } i ? $"{i.Name} ({i.Sku}): {i.OnHand:0.###} on hand" : "Choose a product.";

    public StockReasonDto? SelectedReason { get => _selectedReason; set => SetField(ref _selectedReason, value); }

    /// <summary>How many to move; the reason decides in or out (either way takes a sign).</summary>
    public string QuantityText { get => _quantityText; set => SetField(ref _quantityText, value ?? ""); }
    public string Note { get => _note; set => SetField(ref _note, value ?? ""); }

    public async Task LoadAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        ShowStatus("Loading stock...");
        try
        {
            // Reasons are fetched only while the list is still empty, so after a failed fetch the
            // next load tries again.
            if (Reasons.Count == 0)
            {
                foreach (var reason in await _api.GetReasonsAsync()) Reasons.Add(reason);
                // ??= keeps a reason the user already picked.
                SelectedReason ??= Reasons.FirstOrDefault();
            }
            // The id is taken before the list is replaced, because the new list holds new entries.
            // If that product is no longer in Items (search or OnlyLow hides it), the selection
            // becomes null and the movements are cleared.
            var keep = _selectedItem?.ProductId;
            _all = await _api.GetInventoryAsync(string.IsNullOrWhiteSpace(_search) ? null : _search.Trim());
            Fill();
            SelectedItem = Items.FirstOrDefault(i => i.ProductId == keep);
            // Counts every product the server returned, not only those shown under OnlyLow.
            ShowStatus(_all.Count == 1 ? "1 product." : $"{_all.Count} products.");
        }
        catch (Exception ex)
        {
            ShowError("Could not load the stock. " + Describe(ex));
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void Fill()
    {
        Items.Clear();
        // With OnlyLow off every item passes. LowText is raised here because it counts _all, which
        // may have just changed.
        foreach (var item in _all.Where(i => !_onlyLow || i.IsLow)) Items.Add(item);
        OnPropertyChanged(nameof(LowText));
    }

    private async Task LoadMovementsAsync()
    {
        // Cleared first, so no selection or a failed load leaves an empty list instead of the
        // previous product's movements.
        Movements.Clear();
        if (_selectedItem is not { } item) return;
        try
        {
            foreach (var movement in await _api.GetMovementsAsync(item.ProductId)) Movements.Add(movement);
        }
        catch (Exception ex)
        {
            ShowError("Could not load the movements. " + Describe(ex));
        }
    }

    private async Task RecordMovementAsync()
    {
        if (IsBusy) return;
        if (_selectedItem is not { } item) { ShowError("Choose a product."); return; }
        if (_selectedReason is not { } reason) { ShowError("Choose a reason."); return; }
        // "5" passes and "-2" passes, since the reason decides the direction; "0", "" and "five"
        // are rejected. The text is parsed with the current culture.
        if (!decimal.TryParse(_quantityText.Trim(), out var quantity) || quantity == 0)
        {
            ShowError("Type how many, e.g. 5.");
            return;
        }

        IsBusy = true;
        try
        {
            var result = await _api.RecordMovementAsync(item.ProductId, reason.Code, quantity,
                string.IsNullOrWhiteSpace(_note) ? null : _note.Trim());
            QuantityText = "";
            Note = "";
            // Reset before LoadAsync, which returns at once while IsBusy is true; the finally sets
            // it false again either way.
            IsBusy = false;
            await LoadAsync();
            // Set after the reload because LoadAsync writes its own product-count status. The
            // figure is the server's answer, not a sum worked out here.
            ShowStatus($"{item.Name}: {result.OnHand:0.###} on hand now.");
        }
        catch (Exception ex)
        {
            ShowError(Describe(ex));
        }
        finally
        {
            IsBusy = false;
        }
    }
}
