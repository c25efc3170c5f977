/*
 * Loads, edits and saves the ZRA Smart Invoice setup through FiscalApiClient. LoadAsync fetches
 * the settings and shop branches first, then the unit code lists, the tax-code mappings, the queue
 * of unsigned documents and the product code rows, in that order; a failure before the item step
 * stops the rest and shows one error. Item classes are searched in the downloaded code lists, and
 * a chosen class is written onto the selected product row, which is saved at once. Saving
 * settings, retrying a document and downloading codes each refresh only the parts they affect.
 * IsBusy guards both save and download against a second run.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using ZalveRex.Commands;
using ZalveRex.Services;

namespace ZalveRex.ViewModels;

/// <summary>
/// Electronic fiscalisation setup: who the business is
/// (TPIN, BHFID), the ZRA device it sends from, the tax codes, the product codes
/// (each carries its item class and item code from the ZRA code lists), the
/// branch of each shop, and what is waiting to be sent.
/// </summary>
public sealed class FiscalViewModel : ViewModelBase
{
    /// <summary>
    /// ZRA tax types and their descriptions.
    /// </summary>
    public IReadOnlyList<FiscalCodeDto> TaxTypes { get; } = new[]
    {
        new FiscalCodeDto("A", "Standard rated 16%"),
        new FiscalCodeDto("B", "Minimum Taxable Value (MTV)"),
        new FiscalCodeDto("C1", "Exports 0%"),
        new FiscalCodeDto("C2", "Zero-rating LPO 0%"),
        new FiscalCodeDto("C3", "Zero-rated by nature 0%"),
        new FiscalCodeDto("D", "Exempt"),
        new FiscalCodeDto("E", "Disbursement"),
        new FiscalCodeDto("RVAT", "Reverse VAT"),
        new FiscalCodeDto("TOT", "Turnover tax (not VAT registered)")
    };

    private readonly FiscalApiClient _api;
    private ItemCodeRow? _selectedItem;

    public ObservableCollection<FiscalCodeDto> PackagingUnits { get; } = new();

    public ObservableCollection<FiscalCodeDto> QuantityUnits { get; } = new();

    public ObservableCollection<FiscalCodeDto> ClassResults { get; } = new();

    /// <summary>
    /// These Values are the same strings that LoadQueueAsync and SaveAsync compare Mode against.
    /// </summary>
    public IReadOnlyList<FilterOption> Modes { get; } = new[]
    {
        new FilterOption("Off", "Off: nothing is sent to ZRA"),
        new FilterOption("Test", "Test: practice, receipts say TEST (nothing sent)"),
        new FilterOption("Live", "Live: every sale is sent to ZRA through the VSDC")
    };

    public ObservableCollection<ShopBranchRow> Shops { get; } = new();

    public ObservableCollection<FiscalDocumentDto> Waiting { get; } = new();

    public ObservableCollection<TaxCodeRow> TaxCodes { get; } = new();

    public ObservableCollection<ItemCodeRow> ItemCodes { get; } = new();

    /// <summary>
    /// Before LoadAsync runs, the mode is Off and the branch id is "000".
    /// </summary>
    private string _mode = "Off";
    private string _tpin = "";
    private string _branchId = "000";
    private string _vsdcUrl = "";
    private string _deviceSerial = "";
    private string _queueText = "";
    private string _testText = "";
    private string _itemSearch = "";
    private bool _missingOnly = true;
    private string _codesText = "";

    public string CodesText { get => _codesText; private set => SetField(ref _codesText, value); }
    private string _classSearch = "";

    /// <summary>
    /// A null from the binding is stored as "", so the Trim in FindClassAsync never meets null.
    /// </summary>
    public string ClassSearch { get => _classSearch; set => SetField(ref _classSearch, value ?? ""); }

    public FiscalViewModel(FiscalApiClient api)
    {
        _api = api;
        SaveCommand = new RelayCommand(async _ => await SaveAsync());
        TestCommand = new RelayCommand(async _ => await TestAsync());
        RefreshCommand = new RelayCommand(async _ => await LoadAsync());
        // Parameters are cast with "as", so a missing or wrong-typed parameter arrives as null and
        // the method returns early.
        RetryCommand = new RelayCommand(async p => await RetryAsync(p as FiscalDocumentDto));
        SaveTaxCodeCommand = new RelayCommand(async p => await SaveTaxCodeAsync(p as TaxCodeRow));
        SaveItemCodeCommand = new RelayCommand(async p => await SaveItemCodeAsync(p as ItemCodeRow));
        SearchItemsCommand = new RelayCommand(async _ => await LoadItemsAsync());
        DownloadCodesCommand = new RelayCommand(async _ => await DownloadCodesAsync());
        FindClassCommand = new RelayCommand(async _ => await FindClassAsync());
        UseClassCommand = new RelayCommand(async p => await UseClassAsync(p as FiscalCodeDto));
    }

    public ItemCodeRow? SelectedItem { get => _selectedItem; set => SetField(ref _selectedItem, value); }

    public ICommand DownloadCodesCommand { get; }

    public ICommand FindClassCommand { get; }

    public ICommand UseClassCommand { get; }

    /// <summary>
    /// A null value falls back to "Off", the same as the field's default.
    /// </summary>
    public string Mode { get => _mode; set => SetField(ref _mode, value ?? "Off"); }

    public string Tpin { get => _tpin; set => SetField(ref _tpin, value ?? ""); }

    public string BranchId { get => _branchId; set => SetField(ref _branchId, value ?? ""); }

    public string VsdcUrl { get => _vsdcUrl; set => SetField(ref _vsdcUrl, value ?? ""); }

    public string DeviceSerial { get => _deviceSerial; set => SetField(ref _deviceSerial, value ?? ""); }

    public bool HasShops => Shops.Count > 0;

    public string QueueText { get => _queueText; private set => SetField(ref _queueText, value); }

    public string TestText { get => _testText; private set => SetField(ref _testText, value); }

    public string ItemSearch { get => _itemSearch; set => SetField(ref _itemSearch, value ?? ""); }

    public bool MissingOnly
    {
        get => _missingOnly;
        // Toggling starts an item reload that is not awaited; LoadItemsAsync catches its own
        // errors.
        set { if (SetField(ref _missingOnly, value)) _ = LoadItemsAsync(); }
    }

    public ICommand SaveCommand { get; }

    public ICommand TestCommand { get; }

    public ICommand RefreshCommand { get; }

    public ICommand RetryCommand { get; }

    public ICommand SaveTaxCodeCommand { get; }

    public ICommand SaveItemCodeCommand { get; }

    public ICommand SearchItemsCommand { get; }

    public async Task LoadAsync()
    {
        try
        {
            var settings = await _api.GetSettingsAsync();
            Mode = settings.Mode;
            Tpin = settings.Tpin ?? "";
            BranchId = settings.BranchId;
            VsdcUrl = settings.VsdcUrl ?? "";
            DeviceSerial = settings.DeviceSerial ?? "";
            Shops.Clear();
            foreach (var shop in settings.Shops)
            {
                // Shops are copied into rows so their branch ids can be edited and sent back by
                // SaveAsync.
                Shops.Add(new ShopBranchRow { ShopId = shop.ShopId, Shop = shop.Shop, BranchId = shop.BranchId });
            }
            OnPropertyChanged(nameof(HasShops));

            // The download time is shown in local time with the short "g" date and time format.
            CodesText = settings.CodesUpdatedAt is { } codesAt
                ? $"ZRA's code lists were downloaded on {codesAt.ToLocalTime():g}."
                : "ZRA's code lists are not downloaded yet (needs Live mode and a working VSDC). Until then, type the codes.";

            await LoadUnitListsAsync();

            TaxCodes.Clear();
            foreach (var code in await _api.GetTaxCodesAsync())
            {
                TaxCodes.Add(code);
            }

            await LoadQueueAsync();
            await LoadItemsAsync();
            // The empty status clears any earlier message once everything has loaded.
            ShowStatus("");
        }
        catch (Exception ex)
        {
            ShowError("Could not load the Smart Invoice settings. " + Describe(ex));
        }
    }

    private async Task LoadQueueAsync()
    {
        var status = await _api.GetStatusAsync();
        // For example, SignedToday 12, Pending 3 and Failed 1 give "12 signed today · 3 waiting ·
        // 1 need attention". The last error is added only when something is pending. The stock
        // line appears only when StockWaiting is above zero, ending in ": " plus the stock error,
        // or in "." when there is none.
        QueueText = status.Mode == "Off"
            ? "Smart Invoice is off."
            : $"{status.SignedToday} signed today  ·  {status.Pending} waiting  ·  {status.Failed} need attention"
              + (status.Pending > 0 && status.LastError is not null ? $"\nLast problem: {status.LastError}" : "")
              + (status.StockWaiting > 0 ? $"\n{status.StockWaiting} sales waiting to be reported to ZRA's stock{(status.StockError is { } err ? ": " + err : ".")}" : "");

        Waiting.Clear();
        // All documents are fetched with a null filter, and the Signed ones are dropped here.
        foreach (var document in (await _api.GetDocumentsAsync(null)).Where(d => d.Status != "Signed"))
        {
            Waiting.Add(document);
        }
    }

    /// <summary>
    /// Errors are caught here, so a failed item load does not stop LoadAsync. Because ItemCodes is
    /// cleared first, the list stays empty after a failure.
    /// </summary>
    private async Task LoadItemsAsync()
    {
        try
        {
            ItemCodes.Clear();
            foreach (var item in await _api.GetItemCodesAsync(ItemSearch.Trim(), MissingOnly))
            {
                ItemCodes.Add(item);
            }
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
    }

    private async Task LoadUnitListsAsync()
    {
        PackagingUnits.Clear();
        // The first list fills PackagingUnits and the second fills QuantityUnits. Errors are not
        // caught here and go to the caller's catch.
        foreach (var unit in await _api.GetCodeListAsync("17"))
        {
            PackagingUnits.Add(unit);
        }
        QuantityUnits.Clear();
        foreach (var unit in await _api.GetCodeListAsync("10"))
        {
            QuantityUnits.Add(unit);
        }
    }

    private async Task DownloadCodesAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        ShowStatus("Downloading ZRA's code lists from the VSDC...");
        try
        {
            var result = await _api.RefreshCodesAsync();
            // CodesText is set before the unit lists reload, so if that reload fails the new date
            // still shows beside the error.
            CodesText = $"ZRA's code lists were downloaded on {result.UpdatedAt.ToLocalTime():g}.";
            await LoadUnitListsAsync();
            ShowStatus($"Downloaded {result.Codes} codes and {result.ItemClasses} item classes.");
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
        finally { IsBusy = false; }
    }

    private async Task FindClassAsync()
    {
        try
        {
            ClassResults.Clear();
            foreach (var code in await _api.FindItemClassesAsync(ClassSearch.Trim()))
            {
                ClassResults.Add(code);
            }
            if (ClassResults.Count == 0)
            {
                // The "download first" hint depends on CodesText being empty or containing "not
                // downloaded". Rewording the message in LoadAsync would change which hint appears.
                ShowStatus(string.IsNullOrEmpty(CodesText) || CodesText.Contains("not downloaded")
                    ? "No item classes here yet: download ZRA's code lists first."
                    : "No item class matches. Try a more general word (e.g. \"beer\", \"bread\", \"tyre\").");
            }
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
    }

    private async Task UseClassAsync(FiscalCodeDto? code)
    {
        if (code is null) return;
        var item = SelectedItem;
        if (item is null)
        {
            ShowStatus("First click the product in the list above, then Use on the item class.");
            return;
        }
        // The class code is written onto the row object itself and saved at once. If the save
        // fails, the row keeps the new code even though the server does not have it.
        item.ItemClassCode = code.Code;
        await SaveItemCodeAsync(item);
    }

    private async Task SaveAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            // Each shop sends only ShopId and BranchId; its name is not sent.
            await _api.SaveSettingsAsync(new
            {
                Mode, Tpin, BranchId, VsdcUrl, DeviceSerial,
                Shops = Shops.Select(s => new { s.ShopId, s.BranchId }).ToList()
            });
            // Any mode other than Off or Test gets the Live message.
            ShowStatus(Mode switch
            {
                "Off" => "Saved. Smart Invoice is off.",
                "Test" => "Saved. Test mode: new sales get a TEST block on the receipt; nothing goes to ZRA.",
                _ => "Saved. New sales are sent to ZRA through the VSDC."
            });
            // The queue is reloaded because its text depends on the saved mode.
            await LoadQueueAsync();
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
        finally { IsBusy = false; }
    }

    private async Task TestAsync()
    {
        try
        {
            var result = await _api.TestAsync();
            TestText = (result.Ok ? "OK: " : "Problem: ") + result.Message;
        }
        catch (Exception ex)
        {
            // Exceptions appear in TestText beside the test button rather than in the status line.
            TestText = "Problem: " + Describe(ex);
        }
    }

    private async Task RetryAsync(FiscalDocumentDto? doc)
    {
        if (doc is null) return;
        try
        {
            await _api.RetryAsync(doc.Id);
            // The queue reloads after a fixed 1500 ms pause. Nothing here waits for the retry
            // itself, so a slow retry can still show as waiting.
            await Task.Delay(1500);
            await LoadQueueAsync();
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
    }

    private async Task SaveTaxCodeAsync(TaxCodeRow? row)
    {
        if (row is null) return;
        try
        {
            // Only the tax category id and the chosen ZRA tax code are sent.
            await _api.SaveTaxCodeAsync(row.TaxCategoryId, row.ZraTaxCode);
            ShowStatus("ZRA tax code saved for " + row.Name + ".");
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
    }

    private async Task SaveItemCodeAsync(ItemCodeRow? row)
    {
        if (row is null) return;
        try
        {
            await _api.SaveItemCodeAsync(row);
            ShowStatus("ZRA codes saved for " + row.Name + ".");
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
    }

}

/// <summary>One shop's branch (ZRA branch id / BHFID).</summary>
public sealed class ShopBranchRow
{
    public Guid ShopId { get; init; }

    public string Shop { get; init; } = "";

    /// <summary>
    /// BranchId has a setter, unlike ShopId and Shop, because it is the one column the user edits
    /// and SaveAsync sends back.
    /// </summary>
    public string BranchId { get; set; } = null!;
}
