/*
 * Builds, edits and saves a stock purchase from a single supplier for a bound screen. The user
 * picks a supplier with LookupSupplierAsync, then adds products by typed text or product number
 * (EnterAsync into AddProductAsync, which prices a new line from purchase history or a dialog), or
 * from the often-bought and running-low lists. Lines is watched through OnLinesChanged and each
 * line's PropertyChanged, so every edit re-raises the totals and, for quantity and price edits,
 * marks the purchase dirty. SaveAsync creates or updates depending on whether _loaded is set, then
 * Show rebuilds everything from the server's copy. Whenever unsaved lines would be replaced,
 * ConfirmDiscard asks the user first.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ZalveRex.Commands;
using ZalveRex.Documents;
using ZalveRex.Services;

namespace ZalveRex.ViewModels;

/// <summary>
/// Stock purchases from suppliers: supplier → items → save → PDF. Saving a purchase
/// increases stock; the buying price defaults to what the product last cost for that
/// supplier, else the last any supplier charged, and is editable per line.
/// </summary>
public sealed class PurchasesViewModel : ViewModelBase
{
    /// <summary>
    /// The injected services are readonly, so they are never replaced after construction.
    /// </summary>
    private readonly PurchasesApiClient _purchasesApi;
    private readonly SuppliersApiClient _suppliersApi;
    private readonly ProductsApiClient _productsApi;
    private readonly IDialogService _dialogs;
    private readonly BusinessProfile _business;

    /// <summary>
    /// LoadOftenBoughtAsync fills this list for the current supplier; HasOftenBought is a computed
    /// count, so it has to be raised by hand after each change to the list.
    /// </summary>
    public ObservableCollection<OftenBoughtDto> OftenBought { get; } = [];
    public bool HasOftenBought => OftenBought.Count > 0;
    public ICommand AddOftenBoughtCommand { get; }

    private void AddOftenBought(OftenBoughtDto o)
    {
        // A product already on a line gets one more unit instead of a second line, the same
        // merging that AddProductAsync does.
        var existing = Lines.FirstOrDefault(l => l.ProductId == o.ProductId);
        if (existing is not null)
        {
            existing.Quantity += 1m;
            SelectedLine = existing;
            MarkDirty();
            ShowStatus($"{o.Name}: now {existing.Quantity:0.###}.");
            return;
        }
        // The line starts at quantity 1 with an empty SKU, and LastUnitCost serves as both the
        // order price and the last-known cost, so no price dialog opens on this path.
        var line = new PurchaseLineItem(o.ProductId, o.ProductNumber, "", o.Name, 1m, o.LastUnitCost, o.SellingPrice, o.LastUnitCost);
        Lines.Add(line);
        SelectedLine = line;
        MarkDirty();
        ShowStatus($"Added {o.Name} at K {o.LastUnitCost:N2}. Type the quantity in its row.");
    }

    /// <summary>The products this supplier is bought from most, for one-click selection.</summary>
    private async Task LoadOftenBoughtAsync()
    {
        // The supplier is captured before the await so a late reply can be dropped at the check
        // below; for example, if the user picks A and then B, a list for A that arrives after B
        // was picked is discarded.
        var supplier = _supplierId;
        // Clearing first hides the previous supplier's list even when no supplier is set or the
        // request fails.
        OftenBought.Clear();
        OnPropertyChanged(nameof(HasOftenBought));
        if (supplier is null) return;
        try
        {
            var list = await _purchasesApi.GetOftenBoughtAsync(supplier.Value);
            if (_supplierId != supplier) return; // they've since changed it
            foreach (var o in list) OftenBought.Add(o);
        }
        catch (Exception) { /* the shortcut is optional — buying still works */ }
        // This raise comes after the adds so bindings see the final count; after a failure the
        // list stays empty.
        OnPropertyChanged(nameof(HasOftenBought));
    }

    public PurchasesViewModel(
        PurchasesApiClient purchasesApi,
        SuppliersApiClient suppliersApi,
        ProductsApiClient productsApi,
        IDialogService dialogs,
        BusinessProfile business)
    {
        _purchasesApi = purchasesApi;
        _suppliersApi = suppliersApi;
        _productsApi = productsApi;
        _dialogs = dialogs;
        _business = business;

        // The subscription is made before any line is added, so every line that enters the
        // collection gets its per-line handler.
        Lines.CollectionChanged += OnLinesChanged;

        // Clear runs only when nothing unsaved would be lost or the user agrees to discard it.
        NewCommand = new RelayCommand(_ => { if (ConfirmDiscard()) Clear(); });
        SaveCommand = new RelayCommand(async _ => await SaveAsync());
        EditQuantityCommand = new RelayCommand(_ => EditQuantity());
        EditCostCommand = new RelayCommand(_ => EditCost());
        RemoveLineCommand = new RelayCommand(_ => RemoveLine());
        // Passing null results makes LookupProductAsync run its own search whenever the typed text
        // is not empty.
        ProductLookupCommand = new RelayCommand(async _ => await LookupProductAsync(InputText.Trim(), null));
        SupplierLookupCommand = new RelayCommand(async _ => await LookupSupplierAsync());
        SupplierPaymentCommand = new RelayCommand(async _ => await PaySupplierAsync());
        PurchaseLookupCommand = new RelayCommand(async _ => await LookupPurchaseAsync());
        PrintPreviewCommand = new RelayCommand(_ => PrintPreview());
        EnterCommand = new RelayCommand(async _ => await EnterAsync());
        UpCommand = new RelayCommand(_ => MoveSelection(-1));
        DownCommand = new RelayCommand(_ => MoveSelection(1));
        // The row's item arrives as the command parameter; selecting it keeps the highlighted row
        // in step with the button that was pressed.
        MoreCommand = new RelayCommand(p => { if (p is PurchaseLineItem l) { l.Quantity += 1m; SelectedLine = l; MarkDirty(); } });
        LessCommand = new RelayCommand(p =>
        {
            if (p is not PurchaseLineItem l) return;
            SelectedLine = l;
            // Only a quantity above 1 is reduced, and by a whole unit: 3 becomes 2, 1 stays 1, and
            // 1.5 becomes 0.5.
            if (l.Quantity > 1m) { l.Quantity -= 1m; MarkDirty(); }
        });
        RemoveThisLineCommand = new RelayCommand(p => { if (p is PurchaseLineItem l) { SelectedLine = l; RemoveLine(); } });
        AddRunningLowCommand = new RelayCommand(async _ => await AddRunningLowAsync());
        AddOftenBoughtCommand = new RelayCommand(p => { if (p is OftenBoughtDto o) AddOftenBought(o); });
    }

    public ICommand MoreCommand { get; }
    public ICommand LessCommand { get; }
    public ICommand RemoveThisLineCommand { get; }
    public ICommand AddRunningLowCommand { get; }

    public bool IsPharmacy => UserRoles.IsPharmacy;

    private bool _showNoteColumn;
    public bool ShowNoteColumn { get => _showNoteColumn; set => SetField(ref _showNoteColumn, value); }

    /// <summary>
    /// Null means no supplier or no known balance. The setter raises the dependent text and flag
    /// only when SetField reports a real change.
    /// </summary>
    private decimal? _supplierOwed;

    public decimal? SupplierOwed
    {
        get => _supplierOwed;
        private set
        {
            if (!SetField(ref _supplierOwed, value)) return;
            OnPropertyChanged(nameof(SupplierOwedText));
            OnPropertyChanged(nameof(HasSupplierOwed));
        }
    }

    /// <summary>
    /// The banner flag is true only for a positive balance. SupplierOwedText still reads "owed K
    /// 0.00" for a zero balance, and it is empty only for null.
    /// </summary>
    public bool HasSupplierOwed => SupplierOwed is > 0;
    public bool HasSupplier => _supplierId is not null;
    public string SupplierOwedText => SupplierOwed is { } o ? $"owed K {o:N2}" : "";

    /// <summary>
    /// Fractional quantities add up as they are; for example, lines of 3 and 1.5 give LinesText "2
    /// lines · 4.5 units".
    /// </summary>
    public decimal Units => Lines.Sum(l => l.Quantity);
    public string LinesText => $"{Lines.Count} {(Lines.Count == 1 ? "line" : "lines")} · {Units:0.###} units";

    /// <summary>What you sell it for, less what you paid.</summary>
    public string MarginText => TotalSelling > 0 ? $"{Profit / TotalSelling * 100:0}%" : "";

    /// <summary>Lines being bought above their selling price — usually a typing slip.</summary>
    public int LossLines => Lines.Count(l => l.MarginLevel == "Loss");

    /// <summary>
    /// LossLines counts lines whose MarginLevel is "Loss", and the text switches between singular
    /// and plural at exactly one.
    /// </summary>
    public string LossText => LossLines == 0 ? ""
        : $"{LossLines} {(LossLines == 1 ? "line sells" : "lines sell")} below cost: check the order price or selling price.";

    /// <summary>Lines where the delivery note said something other than what you type.</summary>
    public int NoteDifferences => Lines.Count(l => l.HasNoteDifference);

    /// <summary>
    /// SaveText is listed in RaiseTotals, so it refreshes whenever the lines change or a purchase
    /// is shown or cleared.
    /// </summary>
    public string SaveText => _loaded is null ? "Save purchase: stock goes up (F9)" : "Save changes (F9)";

    public ICommand NewCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand EditQuantityCommand { get; }
    public ICommand EditCostCommand { get; }
    public ICommand RemoveLineCommand { get; }
    public ICommand ProductLookupCommand { get; }
    public ICommand SupplierLookupCommand { get; }
    public ICommand SupplierPaymentCommand { get; }
    public ICommand PurchaseLookupCommand { get; }
    public ICommand PrintPreviewCommand { get; }
    public ICommand EnterCommand { get; }
    public ICommand UpCommand { get; }
    public ICommand DownCommand { get; }

    /// <summary>
    /// "(not saved)" appears only when the purchase is dirty and has lines. This matches
    /// ConfirmDiscard, which never asks about an empty form.
    /// </summary>
    public string Title => (_loaded is null ? "New purchase" : $"Purchase #{_loaded.Number}") + (_isDirty && Lines.Count > 0 ? "  (not saved)" : "");
    public bool IsLoaded => _loaded is not null;
    /// <summary>
    /// Paid and Balance come from the last server copy held in _loaded, so they ignore unsaved
    /// edits and are 0 for a new purchase.
    /// </summary>
    public decimal Paid => _loaded?.Paid ?? 0m;
    public decimal Balance => _loaded?.Balance ?? 0m;

    public ObservableCollection<PurchaseLineItem> Lines { get; } = [];

    /// <summary>
    /// Null means a new purchase. Otherwise its Id selects the update call and its Version travels
    /// with the save request.
    /// </summary>
    private PurchaseDto? _loaded;
    /// <summary>
    /// MarkDirty sets this flag; only Show, Clear and LookupPurchaseAsync clear it.
    /// </summary>
    private bool _isDirty;

    private PurchaseLineItem? _selectedLine;
    public PurchaseLineItem? SelectedLine { get => _selectedLine; set => SetField(ref _selectedLine, value); }

    /// <summary>
    /// This field has no setter of its own, so each place that changes it (LookupSupplierAsync,
    /// Show, Clear) raises HasSupplier by hand.
    /// </summary>
    private Guid? _supplierId;
    private string _supplierName = "";
    public string SupplierName { get => _supplierName; private set => SetField(ref _supplierName, value); }

    private DateTime _purchaseDate = DateTime.Today;
    public DateTime PurchaseDate
    {
        get => _purchaseDate;
        set
        {
            // The time part is dropped and a future pick becomes today: choosing tomorrow stores
            // today's date. The purchase is marked dirty only if the stored date actually changes.
            var d = value.Date > DateTime.Today ? DateTime.Today : value.Date; // never future-dated
            if (SetField(ref _purchaseDate, d)) MarkDirty();
        }
    }

    /// <summary>The real present date — the calendar cannot go past it.</summary>
    public DateTime Today => DateTime.Today;

    private string _reference = "";
    /// <summary>
    /// Reference and Note mark the purchase dirty only on a real change. Show and Clear write the
    /// backing fields directly, so loading a purchase leaves it clean.
    /// </summary>
    public string Reference { get => _reference; set { if (SetField(ref _reference, value)) MarkDirty(); } }

    private string _note = "";
    public string Note { get => _note; set { if (SetField(ref _note, value)) MarkDirty(); } }

    private string _inputText = "";
    public string InputText { get => _inputText; set => SetField(ref _inputText, value); }

    public int ItemCount => Lines.Count;
    /// <summary>
    /// Profit feeds MarginText: selling 200 against cost 150 gives a profit of 50, and 50 / 200 *
    /// 100 shows "25%". The margin text is empty when TotalSelling is not positive, which also
    /// avoids dividing by zero.
    /// </summary>
    public decimal TotalOrder => Lines.Sum(l => l.LineTotal);
    public decimal TotalSelling => Lines.Sum(l => l.SellingTotal);
    public decimal Profit => TotalSelling - TotalOrder;

    /// <summary>
    /// Nothing is fetched here; Today is read afresh each time, so raising it lets a bound calendar
    /// limit pick up the current date.
    /// </summary>
    public Task LoadAsync()
    {
        OnPropertyChanged(nameof(Today));
        return Task.CompletedTask;
    }

    public async Task OpenPurchaseAsync(Guid id)
    {
        // Show sets _loaded before the status line runs, which is why the null-forgiving access
        // there holds.
        if (!ConfirmDiscard()) return;
        IsBusy = true; ShowStatus("Opening purchase...");
        try
        {
            Show(await _purchasesApi.GetPurchaseAsync(id));
            ShowStatus($"Purchase #{_loaded!.Number} from {_loaded.SupplierName}. Changes adjust stock when saved.");
        }
        catch (Exception ex) { ShowError("Could not open the purchase. " + Describe(ex)); }
        finally { IsBusy = false; }
    }

    // ---------- entering items ----------

    private async Task EnterAsync()
    {
        // This guard stops a second Enter while an add or search is still running.
        if (IsBusy) return;
        var text = InputText.Trim();
        if (text.Length == 0) return;
        IsBusy = true;
        try
        {
            // A leading "." means a product number. NumberStyles.None accepts digits only, so
            // ".123" looks up 123, while ". 12", ".-5" and "." show the error.
            if (text.StartsWith('.'))
            {
                if (!long.TryParse(text[1..], System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out var number))
                {
                    ShowError("After \".\" type a product number, e.g. .123"); return;
                }
                var product = await _productsApi.GetByNumberAsync(number);
                if (product is null) { ShowError($"No product with number {number}."); return; }
                // AddProductAsync may wait on a price dialog, so the busy flag is dropped before
                // it rather than held through the user's input; the finally block clears it again
                // without harm.
                IsBusy = false;
                await AddProductAsync(product);
                return;
            }

            // Only active stock products are kept, so services and inactive items never reach the
            // matching below.
            var results = (await _productsApi.GetProductsAsync(text)).Where(p => p.IsActive && !p.IsService).ToList();
            // A product matches exactly when its barcode, SKU, part number or OEM number equals
            // the typed text, trimmed and ignoring case.
            var exact = results.Where(p => Same(p.Barcode, text) || Same(p.Sku, text)
                || Same(p.AutoPart?.PartNumber, text) || Same(p.AutoPart?.OemNumber, text)).ToList();
            // A single exact code match wins even among many results; otherwise a single search
            // result is used. For example, 5 results with one barcode "12" add that product, while
            // two products with barcode "12" open the picker instead.
            var match = exact.Count == 1 ? exact[0] : results.Count == 1 ? results[0] : null;
            IsBusy = false;
            if (match is not null) await AddProductAsync(match);
            else if (results.Count == 0) ShowError("Nothing found for \"" + text + "\". Add new items in Products first.");
            else await LookupProductAsync(text, results);
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// When results are passed in, the dialog shows them without searching again; with null results
    /// and a non-empty search, it searches first.
    /// </summary>
    private async Task LookupProductAsync(string search, IEnumerable<ProductDto>? results)
    {
        var lookup = new ProductLookupViewModel(_productsApi, search, results);
        if (results is null && search.Length > 0) await lookup.SearchAsync();
        var chosen = _dialogs.LookupProduct(lookup);
        if (chosen is not null) await AddProductAsync(chosen);
    }

    /// <summary>
    /// The product-number path and the picker reach this method without the filter used for search,
    /// so services and inactive products are rejected here.
    /// </summary>
    private async Task AddProductAsync(ProductDto product, decimal quantity = 1m)
    {
        if (product.IsService)
        {
            ShowError("\"" + product.Name + "\" is a service and has no stock."); return;
        }
        if (!product.IsActive)
        {
            ShowError("\"" + product.Name + "\" is inactive. Activate it in Products first."); return;
        }

        // Scanning the same product again adds to its line.
        var existing = Lines.FirstOrDefault(l => l.ProductId == product.Id);
        // Adding a product that is already listed raises its line's quantity by the requested
        // amount instead of adding a second row.
        if (existing is not null)
        {
            existing.Quantity += quantity;
            SelectedLine = existing;
            InputText = "";
            MarkDirty();
            ShowStatus($"{product.Name}: now {existing.Quantity:0.###}.");
            return;
        }

        // The order price: what this supplier charged last, else what anyone did, else ask.
        decimal? last = null;
        // A non-empty hint marks that the price came from another supplier, which forces the price
        // dialog below.
        var hint = "";
        try
        {
            var lastCost = await _purchasesApi.GetLastCostAsync(product.Id, _supplierId);
            // This supplier's own last price takes priority over any supplier's last price.
            if (lastCost.SupplierUnitCost is { } ours) last = ours;
            else if (lastCost.AnyUnitCost is { } any)
            {
                last = any;
                hint = $"Last price paid: K {any:N2} from {lastCost.AnySupplierName} ({lastCost.AnyDate?.ToLocalTime():yyyy-MM-dd}).";
            }
        }
        catch (Exception) { /* no history is fine: ask for it */ }

        decimal? cost = last;
        // Only this supplier's own history is used without asking. If supplier A last charged
        // 12.50, the line is added at 12.50; if only B charged 13.00, the dialog opens prefilled
        // with 13.00 and the hint.
        if (cost is null || hint.Length > 0)
        {
            cost = AskCost(product.Name, last, hint, product.UnitPrice);
            // Cancelling the price dialog adds nothing.
            if (cost is null) return;
        }
        // last becomes the line's last-known cost, and it is null when there is no history at all.
        var line = new PurchaseLineItem(product.Id, product.ProductNumber, product.Sku, product.Name,
            quantity, cost.Value, product.UnitPrice, last);
        Lines.Add(line);
        SelectedLine = line;
        InputText = "";
        MarkDirty();
        ShowStatus("Added " + product.Name + ". Type the quantity and prices in its row.");
    }

    private async Task AddRunningLowAsync()
    {
        // The running-low list is per supplier, so there is nothing to fetch without one.
        if (_supplierId is not { } supplier)
        {
            ShowError("Choose the supplier first."); return;
        }
        try
        {
            // Products that already have a line are filtered out, so confirming never creates
            // duplicate lines.
            var items = (await _purchasesApi.GetRunningLowAsync(supplier))
                .Where(r => Lines.All(l => l.ProductId != r.ProductId))
                .ToList();

            if (items.Count == 0)
            {
                ShowStatus("Nothing bought from " + SupplierName + " is running low (below its reorder level).");
                return;
            }

            // At most 12 items are listed in the confirmation; for example, 15 items show 12 rows
            // and "...and 3 more".
            var listed = string.Join("\n", items.Take(12).Select(r =>
                $"  {r.Name}: {r.OnHand:0.###} left (reorder at {r.ReorderLevel:0.###}), sells {r.SoldPerWeek:0.#}/week → order {r.Suggested:0.###}"));
            if (items.Count > 12) listed += $"\n  ...and {items.Count - 12} more";
            if (!_dialogs.Confirm(
                    $"Add {items.Count} {(items.Count == 1 ? "item" : "items")} running low, last bought from {SupplierName}?\n\n{listed}\n\n" +
                    "You can change each quantity and price in its row.",
                    "Running low"))
                return;

            // Each item comes in at its suggested quantity; a missing last cost becomes an order
            // price of 0, while the line's last-known cost stays null.
            foreach (var r in items)
                Lines.Add(new PurchaseLineItem(r.ProductId, r.ProductNumber, "", r.Name,
                    r.Suggested, r.LastUnitCost ?? 0m, r.SellingPrice, r.LastUnitCost));

            // The last line added is selected, so the user lands at the end of the new block.
            SelectedLine = Lines.LastOrDefault();
            MarkDirty();
            ShowStatus($"Added {items.Count} items running low. Check the quantities before saving.");
        }
        catch (Exception ex)
        {
            ShowError("Could not load what is running low. " + Describe(ex));
        }
    }

    /// <summary>
    /// The loop ends only on cancel or on a price with at most 2 decimals. Entering 3.456 reopens
    /// the dialog with 3.46 and replaces the hint, so any earlier supplier hint is no longer shown.
    /// </summary>
    private decimal? AskCost(string productName, decimal? suggested, string hint, decimal sellingPrice)
    {
        while (true)
        {
            var cost = _dialogs.AskNumber("Order price",
                $"Buying price per unit for \"{productName}\" (selling price K {sellingPrice:N2})." +
                (hint.Length > 0 ? "\n" + hint : ""), suggested, allowDecimals: true);
            if (cost is null) return null;
            // This checks whether rounding changes the value: 3.45 passes, while 3.455 does not.
            if (decimal.Round(cost.Value, 2) == cost.Value) return cost;
            // The suggestion rounds halves away from zero: 3.455 becomes 3.46, and 3.445 becomes
            // 3.45.
            suggested = decimal.Round(cost.Value, 2, MidpointRounding.AwayFromZero);
            hint = "Prices can have at most 2 decimal places.";
        }
    }

    private void EditQuantity()
    {
        var line = SelectedLine;
        if (line is null) { ShowError("Select a line first."); return; }
        // The dialog is prefilled with the current quantity; cancelling leaves the line unchanged.
        var quantity = _dialogs.AskNumber("Quantity", "Quantity of \"" + line.Name + "\"", line.Quantity, allowDecimals: true);
        if (quantity is null) return;
        line.Quantity = quantity.Value;
        MarkDirty();
    }

    private void EditCost()
    {
        var line = SelectedLine;
        if (line is null) { ShowError("Select a line first."); return; }
        // The dialog reuses AskCost's 2-decimal rule, prefilled with the line's current cost and
        // without a hint.
        var cost = AskCost(line.Name, line.UnitCost, "", line.SellingPrice);
        if (cost is null) return;
        line.UnitCost = cost.Value;
        MarkDirty();
    }

    private void RemoveLine()
    {
        var line = SelectedLine;
        if (line is null) { ShowError("Select a line first."); return; }
        // The index is taken before removal so the row that moves into that position is selected
        // next. Removing index 2 of 3 rows selects the new last row, index 1; removing the only
        // row clears the selection.
        var index = Lines.IndexOf(line);
        Lines.Remove(line);
        SelectedLine = Lines.Count == 0 ? null : Lines[Math.Min(index, Lines.Count - 1)];
        MarkDirty();
    }

    private void MoveSelection(int step)
    {
        if (Lines.Count == 0) return;
        // With no selection the start is -1, so Down selects row 0. Clamp keeps Up on the first
        // row and Down on the last.
        var index = SelectedLine is null ? -1 : Lines.IndexOf(SelectedLine);
        SelectedLine = Lines[Math.Clamp(index + step, 0, Lines.Count - 1)];
    }

    // ---------- supplier / save / print ----------

    private async Task LookupSupplierAsync()
    {
        try
        {
            // Only active suppliers are offered. The label adds the contact number when there is
            // one and what is owed when the balance is positive.
            var suppliers = (await _suppliersApi.GetSuppliersAsync()).Where(s => s.IsActive).ToList();
            if (suppliers.Count == 0) { ShowError("There are no suppliers yet. Add them on the Suppliers screen."); return; }
            var chosen = _dialogs.PickFromList("Suppliers", suppliers, s =>
                s.Name + (s.ContactNumber is null ? "" : "   " + s.ContactNumber) +
                (s.Balance > 0 ? $"   (we owe K {s.Balance:N2})" : ""));
            // Picking the supplier that is already set changes nothing and does not mark the
            // purchase dirty.
            if (chosen is null || chosen.Id == _supplierId) return;
            // Once a loaded purchase has payments, its supplier stays fixed.
            if (_loaded is { Paid: > 0 })
            {
                ShowError("This purchase already has payments, so its supplier cannot be changed."); return;
            }
            _supplierId = chosen.Id;
            SupplierName = chosen.Name;
            // The owed figure comes from the list already fetched, so no second request is needed
            // here.
            SupplierOwed = chosen.Balance;
            OnPropertyChanged(nameof(HasSupplier));
            // The load is not awaited; if the supplier changes again, LoadOftenBoughtAsync drops
            // the stale reply.
            _ = LoadOftenBoughtAsync();
            MarkDirty();
        }
        catch (Exception ex) { ShowError("Could not load suppliers. " + Describe(ex)); }
    }

    private async Task SaveAsync()
    {
        if (IsBusy) return;
        // The checks run in order: supplier, then at least one line, then expiry dates; the first
        // failure stops the save.
        if (_supplierId is not { } supplier) { ShowError("Choose the supplier first."); return; }
        if (Lines.Count == 0) { ShowError("Add at least one item."); return; }

        // A date nobody could type (a paste, an edit box) must never be saved as today.
        if (Lines.FirstOrDefault(l => l.ExpiryIsWrong) is { } badExpiry)
        {
            // Only the first line with an unreadable expiry is reported; the save waits until it
            // is picked again.
            ShowError($"\"{badExpiry.Name}\": the expiry date \"{badExpiry.ExpiryText}\" isn't a date. Pick it again from the calendar.");
            return;
        }

        // Where the quantities differ from the delivery note, the differences are added
        // to the note, so the PDF and the history say what arrived.
        var note = Note.Trim();
        var differences = Lines.Where(l => l.HasNoteDifference)
            .Select(l => $"{l.Name}: {l.Quantity:0.###} of {l.NoteQuantity:0.###} ({l.NoteDifferenceText})")
            .ToList();
        if (differences.Count > 0)
        {
            var summary = "Delivery note differences: " + string.Join("; ", differences) + ".";
            // The marker text keeps the summary from piling up on each save. For example, a note
            // "Late" with one difference becomes "Late Delivery note differences: …", and a later
            // save that finds the marker leaves the note as it is.
            if (!note.Contains("Delivery note differences:", StringComparison.Ordinal))
                note = (note.Length == 0 ? "" : note + " ") + summary;
        }

        // Lines whose selling price was changed send the new price with the save.
        var priceChanges = Lines.Count(l => l.SellingPriceChanged);

        // The date is sent as local midnight of PurchaseDate. A blank reference or note is sent as
        // null, a selling price only for changed lines, batch numbers trimmed, and Version is null
        // for a new purchase.
        var request = new SavePurchaseDto(
            supplier,
            new DateTimeOffset(DateTime.SpecifyKind(PurchaseDate.Date, DateTimeKind.Local)),
            string.IsNullOrWhiteSpace(Reference) ? null : Reference.Trim(),
            note.Length == 0 ? null : note,
            Lines.Select(l => new PurchaseLineRequestDto(l.ProductId, l.Quantity, l.UnitCost,
                l.SellingPriceChanged ? l.SellingPrice : null,
                string.IsNullOrWhiteSpace(l.BatchNumber) ? null : l.BatchNumber.Trim(),
                l.ExpiryDate)).ToList(),
            _loaded?.Version);

        IsBusy = true; ShowStatus("Saving purchase...");
        try
        {
            // This is read before Show replaces _loaded with the saved copy.
            var wasNew = _loaded is null;
            var saved = _loaded is null
                ? await _purchasesApi.CreatePurchaseAsync(request)
                : await _purchasesApi.UpdatePurchaseAsync(_loaded.Id, request);
            // Show rebuilds the lines from the server's copy and leaves the purchase clean;
            // priceChanges was counted before the save, before those line objects were replaced.
            Show(saved);
            var message = wasNew
                ? $"Saved purchase #{saved.Number}. Stock updated. We owe {saved.SupplierName} K {saved.Balance:N2} on it."
                : $"Saved changes to purchase #{saved.Number}. Stock adjusted.";
            var notes = (priceChanges > 0 ? $" New selling price on {priceChanges} {(priceChanges == 1 ? "product" : "products")}." : "")
                + (differences.Count > 0 ? " Delivery note differences are in the note." : "");
            ShowStatus(message + notes);
            // The supplier's owed balance is refetched in the background, since the save can
            // change it.
            _ = LoadSupplierOwedAsync();
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
        finally { IsBusy = false; }
    }

    private async Task LookupPurchaseAsync()
    {
        if (!ConfirmDiscard()) return;
        try
        {
            var purchases = await _purchasesApi.GetPurchasesAsync();
            if (purchases.Count == 0) { ShowStatus("No purchases saved yet."); return; }
            var chosen = _dialogs.PickFromList("Purchases", purchases, p => p.DisplayText);
            // The user already confirmed above, so clearing the flag keeps OpenPurchaseAsync's own
            // ConfirmDiscard from asking a second time.
            if (chosen is not null) { _isDirty = false; await OpenPurchaseAsync(chosen.Id); }
        }
        catch (Exception ex) { ShowError("Could not load purchases. " + Describe(ex)); }
    }

    /// <summary>
    /// Pays the supplier on account, refreshes the open purchase when it has no unsaved
    /// changes, and previews the payment receipt.
    /// </summary>
    private async Task PaySupplierAsync()
    {
        // The payment dialog opens for the current supplier id, which may be null.
        var result = _dialogs.ShowAccountPayment(AccountPaymentViewModel.ForSupplier(_suppliersApi, _supplierId));
        // A cancelled dialog ends the method; Item1 holds the recorded payment.
        if (result is not { } paid) return;
        var payment = paid.Item1;

        // The open purchase is reloaded only when it has no unsaved edits, so Paid and Balance
        // refresh without overwriting the user's work; a failure here is ignored.
        if (_loaded is { } open && !_isDirty)
            try { Show(await _purchasesApi.GetPurchaseAsync(open.Id)); } catch (Exception) { }

        ShowStatus($"Paid {payment.PartyName} K {payment.Amount:N2} ({PaymentMethods.DisplayName(payment.Method)}). " +
            $"We still owe K {payment.BalanceAfter:N2}.");

        // In the file name, spaces in the party name become hyphens, and the payment time is shown
        // as local time down to the minute.
        _dialogs.PreviewDocument(
            PaymentReceiptDocument.Create(_business, payment, 0m),
            "Payment - " + payment.PartyName,
            $"Supplier-payment-{payment.PartyName.Replace(' ', '-')}-{payment.At.ToLocalTime():yyyy-MM-dd-HHmm}.pdf");
    }

    private void PrintPreview()
    {
        // Printing needs a saved and unchanged purchase, so the PDF matches what is stored.
        if (_loaded is null || _isDirty) { ShowError("Save the purchase first, then print it."); return; }
        _dialogs.PreviewDocument(PurchaseDocument.Create(_business, _loaded),
            $"Purchase #{_loaded.Number}", $"Purchase-{_loaded.Number}-{_loaded.SupplierName.Replace(' ', '-')}.pdf");
    }

    /// <summary>
    /// Show writes the backing fields directly, so the setters' MarkDirty and date clamp do not run
    /// while loading. Adding lines re-raises totals but does not mark the purchase dirty, and it
    /// ends clean.
    /// </summary>
    private void Show(PurchaseDto purchase)
    {
        _loaded = purchase;
        Lines.Clear();
        foreach (var l in purchase.Lines)
            Lines.Add(new PurchaseLineItem(l.ProductId, l.ProductNumber, l.Sku, l.ProductName, l.Quantity, l.UnitCost, l.SellingPrice)
                { BatchNumber = l.BatchNumber ?? "", ExpiryText = l.ExpiryDate?.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture) ?? "" });
        _supplierId = purchase.SupplierId;
        SupplierName = purchase.SupplierName;
        OnPropertyChanged(nameof(HasSupplier));
        _ = LoadSupplierOwedAsync();
        _ = LoadOftenBoughtAsync();
        // The stored instant is converted to local time and cut to its date.
        _purchaseDate = purchase.PurchaseDate.ToLocalTime().Date;
        _reference = purchase.Reference ?? "";
        _note = purchase.Note ?? "";
        OnPropertyChanged(nameof(PurchaseDate));
        OnPropertyChanged(nameof(Reference));
        OnPropertyChanged(nameof(Note));
        SelectedLine = Lines.FirstOrDefault();
        _isDirty = false;
        RaiseState();
    }

    /// <summary>
    /// Clear resets every field to a blank purchase dated today and ends clean, without asking;
    /// callers confirm first.
    /// </summary>
    private void Clear()
    {
        _loaded = null;
        Lines.Clear();
        _supplierId = null;
        SupplierName = "";
        SupplierOwed = null;
        OnPropertyChanged(nameof(HasSupplier));
        OftenBought.Clear();
        OnPropertyChanged(nameof(HasOftenBought));
        _purchaseDate = DateTime.Today;
        _reference = "";
        _note = "";
        OnPropertyChanged(nameof(PurchaseDate));
        OnPropertyChanged(nameof(Reference));
        OnPropertyChanged(nameof(Note));
        InputText = "";
        _isDirty = false;
        RaiseState();
        ShowStatus("New purchase. Choose the supplier and add items.");
    }

    /// <summary>
    /// The user is asked only when there are unsaved changes on a non-empty purchase.
    /// </summary>
    private bool ConfirmDiscard() => !_isDirty || Lines.Count == 0
        || _dialogs.Confirm("The current purchase has changes that are not saved. Discard them?", "Purchases");

    /// <summary>
    /// The full supplier list is fetched and searched by id; the result is applied only if that
    /// supplier is still the one selected.
    /// </summary>
    private async Task LoadSupplierOwedAsync()
    {
        if (_supplierId is not { } id) return;
        try
        {
            var supplier = (await _suppliersApi.GetSuppliersAsync()).FirstOrDefault(x => x.Id == id);
            if (_supplierId == id) SupplierOwed = supplier?.Balance;
        }
        catch (Exception) { /* the banner is just extra */ }
    }

    /// <summary>
    /// Only Title depends on the dirty flag, so that is the only property raised.
    /// </summary>
    private void MarkDirty() { _isDirty = true; OnPropertyChanged(nameof(Title)); }

    /// <summary>
    /// RaiseState raises the values that come from _loaded together with all line totals.
    /// </summary>
    private void RaiseState()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(IsLoaded));
        OnPropertyChanged(nameof(Paid));
        OnPropertyChanged(nameof(Balance));
        RaiseTotals();
    }

    /// <summary>
    /// Every property computed from Lines is raised here, because none of them notify on their own.
    /// </summary>
    private void RaiseTotals()
    {
        OnPropertyChanged(nameof(Units));
        OnPropertyChanged(nameof(LinesText));
        OnPropertyChanged(nameof(MarginText));
        OnPropertyChanged(nameof(LossLines));
        OnPropertyChanged(nameof(LossText));
        OnPropertyChanged(nameof(NoteDifferences));
        OnPropertyChanged(nameof(SaveText));
        OnPropertyChanged(nameof(ItemCount));
        OnPropertyChanged(nameof(TotalOrder));
        OnPropertyChanged(nameof(TotalSelling));
        OnPropertyChanged(nameof(Profit));
    }

    /// <summary>
    /// Lines listed in NewItems are hooked and those in OldItems are unhooked, so every edit on a
    /// line reaches OnLineChanged.
    /// </summary>
    private void OnLinesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems is not null)
            foreach (PurchaseLineItem item in e.NewItems) item.PropertyChanged += OnLineChanged;
        if (e.OldItems is not null)
            foreach (PurchaseLineItem item in e.OldItems) item.PropertyChanged -= OnLineChanged;
        RaiseTotals();
        OnPropertyChanged(nameof(Title));
    }

    /// <summary>
    /// Any change on a line refreshes the totals, but only quantity, unit cost and selling price
    /// mark the purchase dirty.
    /// </summary>
    private void OnLineChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        RaiseTotals();
        if (e.PropertyName is nameof(PurchaseLineItem.Quantity) or nameof(PurchaseLineItem.UnitCost) or nameof(PurchaseLineItem.SellingPrice))
            MarkDirty();
    }

    /// <summary>
    /// Only the candidate is trimmed, since EnterAsync passes text that is already trimmed; a null
    /// code never matches.
    /// </summary>
    private static bool Same(string? a, string b) => a is not null && string.Equals(a.Trim(), b, StringComparison.OrdinalIgnoreCase);
}
