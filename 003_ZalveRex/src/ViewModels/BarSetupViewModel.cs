/*
 * Backs the bar setup screen, where staff edit tables, rooms for hire, happy-hour windows,
 * tot-to-bottle stock links, category print stations and this computer's bar and kitchen printers.
 * LoadAsync fills every list from the bar, category and product API clients and reads local
 * printer settings. Picking a row in a list copies it into flat editable form properties, and each
 * save command sends those properties to the API, reloads the affected list and usually resets the
 * form to add mode. All server writes go through RunAsync, so only one runs at a time and its
 * result or error lands in the shared status line.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using ZalveRex.Commands;
using ZalveRex.Services;

namespace ZalveRex.ViewModels;

/// <summary>
/// The bar's setup: tables, rooms for hire, happy-hour windows, the tot/bottle stock links,
/// print stations and this computer's bar and kitchen printers.
/// </summary>
public sealed class BarSetupViewModel : ViewModelBase
{
    /// <summary>
    /// Clients and dialog service are shared with the nested choice setup and with the QR orders
    /// window opened from here.
    /// </summary>
    private readonly BarApiClient _api;
    private readonly ProductsApiClient _productsApi;
    private readonly CategoriesApiClient _categoriesApi;
    private readonly IDialogService _dialogs;

    /// <summary>
    /// Read only when the QR orders command runs, so it must be set before that button is used; it
    /// is not loaded by LoadAsync.
    /// </summary>
    public string BusinessName { get; set; } = "";

    public ObservableCollection<BarTableDto> Tables { get; } = new();
    public ObservableCollection<HappyHourDto> HappyHours { get; } = new();
    /// <summary>
    /// Built once in the constructor; each option's Value is a day number used as a bit position in
    /// a happy hour's Days mask.
    /// </summary>
    public ObservableCollection<CheckOption> Days { get; } = new();
    /// <summary>
    /// Rebuilt on every load from the active categories; each option's Value is the category's
    /// Guid.
    /// </summary>
    public ObservableCollection<CheckOption> HourCategories { get; } = new();
    public ObservableCollection<StockLinkDto> Links { get; } = new();

    /// <summary>
    /// Each row tracks its last saved station so that SaveStationsAsync can send only the rows that
    /// differ.
    /// </summary>
    public ObservableCollection<StationRow> Stations { get; } = new();
    /// <summary>
    /// The first entry is always an empty string, which stands for "no printer" and is saved as
    /// null.
    /// </summary>
    public ObservableCollection<string> Printers { get; } = new();
    public IReadOnlyList<string> StationChoices { get; } = new[] { "None", "Bar", "Kitchen" };

    /// <summary>Rooms for hire.</summary>
    public ObservableCollection<RoomDto> Rooms { get; } = new();
    /// <summary>
    /// Minute steps for rounding up hired-room time; the form defaults to 60.
    /// </summary>
    public IReadOnlyList<int> RoundUpChoices { get; } = new[] { 15, 30, 60 };

    public BarSetupViewModel(BarApiClient api, ProductsApiClient productsApi, CategoriesApiClient categoriesApi, IDialogService dialogs)
    {
        _api = api;
        _productsApi = productsApi;
        _categoriesApi = categoriesApi;
        _dialogs = dialogs;

        // Shares the same bar and product clients, and its own load runs as part of LoadAsync.
        Choices = new ChoiceSetupViewModel(api, productsApi);

        // Filled in the order BarDays.Order gives, with the short labels from BarDays.Short.
        foreach (var d in BarDays.Order())
        {
            Days.Add(new CheckOption(d, BarDays.Short[d]));
        }

        // The async lambdas return void to RelayCommand, so errors must be caught inside the
        // called methods, which LoadAsync and RunAsync do.
        RefreshCommand = new RelayCommand(async _ => await LoadAsync());
        NewTableCommand = new RelayCommand(_ => EditTable(null));
        SaveTableCommand = new RelayCommand(async _ => await SaveTableAsync());
        NewHourCommand = new RelayCommand(_ => EditHour(null));
        SaveHourCommand = new RelayCommand(async _ => await SaveHourAsync());
        // If the picker yields null (cancelled or failed), the ?? keeps the product already chosen
        // rather than clearing it.
        PickTotCommand = new RelayCommand(async _ => TotProduct = await PickProductAsync("Choose the item sold by the tot (e.g. Jameson tot)") ?? TotProduct);
        PickBottleCommand = new RelayCommand(async _ => BottleProduct = await PickProductAsync("Choose the bottle it comes from (e.g. Jameson 750 ml)") ?? BottleProduct);
        SaveLinkCommand = new RelayCommand(async _ => await SaveLinkAsync());
        RemoveLinkCommand = new RelayCommand(async _ => await RemoveLinkAsync());
        SaveStationsCommand = new RelayCommand(async _ => await SaveStationsAsync());
        NewRoomCommand = new RelayCommand(_ => EditRoom(null));
        SaveRoomCommand = new RelayCommand(async _ => await SaveRoomAsync());
        StopRoomCommand = new RelayCommand(async _ => await StopRoomAsync());
        SavePrintersCommand = new RelayCommand(_ => SavePrinters());
        TestBarCommand = new RelayCommand(_ => TestPrint(BarPrinter, "Bar"));
        TestKitchenCommand = new RelayCommand(_ => TestPrint(KitchenPrinter, "Kitchen"));
        // The QR window is opened in admin mode with the business name as it stands at the moment
        // of the click.
        QrOrdersCommand = new RelayCommand(_ => _dialogs.ShowQrOrders(new QrOrdersViewModel(_api, _dialogs, isAdmin: true, BusinessName)));
    }

    public ChoiceSetupViewModel Choices { get; }

    public ICommand RefreshCommand { get; }
    public ICommand NewTableCommand { get; }
    public ICommand SaveTableCommand { get; }
    public ICommand NewHourCommand { get; }
    public ICommand SaveHourCommand { get; }
    public ICommand PickTotCommand { get; }
    public ICommand PickBottleCommand { get; }
    public ICommand SaveLinkCommand { get; }
    public ICommand RemoveLinkCommand { get; }
    public ICommand SaveStationsCommand { get; }
    public ICommand NewRoomCommand { get; }
    public ICommand SaveRoomCommand { get; }
    public ICommand StopRoomCommand { get; }
    public ICommand SavePrintersCommand { get; }
    public ICommand TestBarCommand { get; }
    public ICommand TestKitchenCommand { get; }
    public ICommand QrOrdersCommand { get; }

    // Rooms for hire.
    private RoomDto? _selectedRoom;
    /// <summary>
    /// Choosing a room fills the form; clearing the selection leaves the form as it was.
    /// </summary>
    public RoomDto? SelectedRoom
    {
        get => _selectedRoom;
        set { if (SetField(ref _selectedRoom, value) && value is not null) EditRoom(value); }
    }

    private BarTableDto? _roomTable;
    public BarTableDto? RoomTable { get => _roomTable; set => SetField(ref _roomTable, value); }

    /// <summary>
    /// RoomPerBlock is its negation, so both radio buttons bind to one stored flag; the setter
    /// raises the mirror's change only when the value actually changed.
    /// </summary>
    private bool _roomPerHour = true;
    public bool RoomPerHour
    {
        get => _roomPerHour;
        set { if (SetField(ref _roomPerHour, value)) OnPropertyChanged(nameof(RoomPerBlock)); }
    }

    public bool RoomPerBlock
    {
        get => !RoomPerHour;
        set => RoomPerHour = !value;
    }

    private string _roomRate = "";
    public string RoomRate { get => _roomRate; set => SetField(ref _roomRate, value); }

    /// <summary>
    /// Kept as text for the text box and parsed with Amount on save; the default block is three
    /// hours.
    /// </summary>
    private string _roomBlockHours = "3";
    public string RoomBlockHours { get => _roomBlockHours; set => SetField(ref _roomBlockHours, value); }

    private int _roomRoundUp = 60;
    public int RoomRoundUp { get => _roomRoundUp; set => SetField(ref _roomRoundUp, value); }

    private string _roomMinimum = "";
    public string RoomMinimum { get => _roomMinimum; set => SetField(ref _roomMinimum, value); }

    /// <summary>
    /// True means a guest who spends less than the minimum pays only the shortfall; RoomFullFee is
    /// the opposite choice for the other radio button.
    /// </summary>
    private bool _roomShortfall;
    public bool RoomShortfall
    {
        get => _roomShortfall;
        set { if (SetField(ref _roomShortfall, value)) OnPropertyChanged(nameof(RoomFullFee)); }
    }

    public bool RoomFullFee
    {
        get => !RoomShortfall;
        set => RoomShortfall = !value;
    }

    private string _roomNotes = "";
    public string RoomNotes { get => _roomNotes; set => SetField(ref _roomNotes, value); }

    // ---- Tables ----------------------------------------------------------

    private BarTableDto? _selectedTable;
    public BarTableDto? SelectedTable
    {
        get => _selectedTable;
        set { if (SetField(ref _selectedTable, value) && value is not null) EditTable(value); }
    }

    /// <summary>
    /// Null means the table form adds a new table; a Guid means it updates that table.
    /// </summary>
    private Guid? _tableId;
    public string TableFormTitle => _tableId is null ? "Add table" : "Edit table";

    private string _tableName = "";
    public string TableName { get => _tableName; set => SetField(ref _tableName, value); }

    private string _tableArea = "";
    public string TableArea { get => _tableArea; set => SetField(ref _tableArea, value); }

    /// <summary>
    /// Held as text and parsed on save, where anything unparsable becomes 0.
    /// </summary>
    private string _tableSort = "0";
    public string TableSort { get => _tableSort; set => SetField(ref _tableSort, value); }

    private bool _tableActive = true;
    public bool TableActive { get => _tableActive; set => SetField(ref _tableActive, value); }

    // ---- Happy hours -----------------------------------------------------

    private HappyHourDto? _selectedHour;
    public HappyHourDto? SelectedHour
    {
        get => _selectedHour;
        set { if (SetField(ref _selectedHour, value) && value is not null) EditHour(value); }
    }

    /// <summary>
    /// Null puts the happy-hour form in add mode; SaveHappyHourAsync is given this id, or null for
    /// a new window.
    /// </summary>
    private Guid? _hourId;
    public string HourFormTitle => _hourId is null ? "Add happy hour" : "Edit happy hour";

    private string _hourName = "";
    public string HourName { get => _hourName; set => SetField(ref _hourName, value); }

    private string _hourStart = "17:00";
    public string HourStart { get => _hourStart; set => SetField(ref _hourStart, value); }

    private string _hourEnd = "19:00";
    public string HourEnd { get => _hourEnd; set => SetField(ref _hourEnd, value); }

    private string _hourPercent = "20";
    public string HourPercent { get => _hourPercent; set => SetField(ref _hourPercent, value); }

    private bool _hourActive = true;
    public bool HourActive { get => _hourActive; set => SetField(ref _hourActive, value); }

    // ---- Tot / bottle stock links -----------------------------------------

    private StockLinkDto? _selectedLink;
    public StockLinkDto? SelectedLink { get => _selectedLink; set => SetField(ref _selectedLink, value); }

    private ProductDto? _totProduct;
    /// <summary>
    /// TotText is raised on every set, even when SetField finds no change, so the label always
    /// follows the property.
    /// </summary>
    public ProductDto? TotProduct { get => _totProduct; set { SetField(ref _totProduct, value); OnPropertyChanged(nameof(TotText)); } }

    private ProductDto? _bottleProduct;
    public ProductDto? BottleProduct { get => _bottleProduct; set { SetField(ref _bottleProduct, value); OnPropertyChanged(nameof(BottleText)); } }

    public string TotText => TotProduct?.Name ?? "Not chosen";
    public string BottleText => BottleProduct?.Name ?? "Not chosen";

    /// <summary>
    /// Parsed with the invariant culture, so a decimal point is required; 25 means one bottle
    /// yields 25 tots.
    /// </summary>
    private string _perBottle = "25";
    public string PerBottle { get => _perBottle; set => SetField(ref _perBottle, value); }

    // ---- Printers + stations ----------------------------------------------

    private string _barPrinter = "";
    /// <summary>
    /// These two come from PrinterSettings on this computer, not from the server.
    /// </summary>
    public string BarPrinter { get => _barPrinter; set => SetField(ref _barPrinter, value); }

    private string _kitchenPrinter = "";
    public string KitchenPrinter { get => _kitchenPrinter; set => SetField(ref _kitchenPrinter, value); }

    // ---- Load ------------------------------------------------------------

    public async Task LoadAsync()
    {
        // A second refresh while any load or save is running is ignored.
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            // The lists load one after another; if any call throws, the lists already replaced
            // keep their new contents and the rest keep the old.
            Replace(Tables, await _api.GetTablesAsync());
            Replace(Rooms, await _api.GetRoomsAsync());
            Replace(HappyHours, await _api.GetHappyHoursAsync());
            Replace(Links, await _api.GetStockLinksAsync());
            Replace(Stations, (await _api.GetStationsAsync()).Select(s => new StationRow(s)));
            await Choices.LoadAsync();

            var categories = await _categoriesApi.GetCategoriesAsync();
            // Ticks are captured before the list is rebuilt, so categories stay ticked across a
            // refresh when they still exist and are active.
            var ticked = HourCategories.Where(c => c.IsChecked).Select(c => (Guid)c.Value).ToList();
            Replace(HourCategories, categories.Where(c => c.IsActive).OrderBy(c => c.Name).Select(c => new CheckOption(c.Id, c.Name) { IsChecked = ticked.Contains(c.Id) }));

            var settings = PrinterSettings.Load();
            // The empty entry goes first so a printer can be unset.
            Replace(Printers, new[] { "" }.Concat(TicketPrinter.InstalledPrinters()));
            BarPrinter = settings.BarPrinter ?? "";
            KitchenPrinter = settings.KitchenPrinter ?? "";

            // While an existing window is being edited, its form and the kept ticks survive the
            // reload; otherwise the form resets to defaults.
            if (_hourId is null) EditHour(null); // a fresh Save adds a new window
            ShowStatus($"{Tables.Count} tables, {HappyHours.Count} happy hours, {Links.Count} tot items.");
        }
        catch (Exception ex)
        {
            ShowError("Could not load the bar setup. " + Describe(ex));
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ---- Tables ------------------------------------------------------------

    private void EditTable(BarTableDto? table)
    {
        // Null resets the form to add mode; for a new table the sort order defaults to the next
        // position, e.g. with 4 tables it is "5".
        _tableId = table?.Id;
        TableName = table?.Name ?? "";
        TableArea = table?.Area ?? "";
        // Invariant culture keeps the number free of group separators.
        TableSort = (table?.SortOrder ?? Tables.Count + 1).ToString(CultureInfo.InvariantCulture);
        TableActive = table?.IsActive ?? true;
        OnPropertyChanged(nameof(TableFormTitle));
    }

    private async Task SaveTableAsync()
    {
        if (!int.TryParse(TableSort, out var sort)) sort = 0;

        await RunAsync(async () =>
        {
            // A blank or whitespace area is sent as null rather than as an empty string.
            var payload = new SaveBarTableDto(TableName, string.IsNullOrWhiteSpace(TableArea) ? null : TableArea, sort, TableActive);
            // The pattern match both tests for an id and binds it, choosing update over create.
            var saved = _tableId is { } id ? await _api.UpdateTableAsync(id, payload) : await _api.CreateTableAsync(payload);
            Replace(Tables, await _api.GetTablesAsync());
            // After any save the form returns to add mode, so the next Save creates a table.
            EditTable(null);
            return $"Table \"{saved.Name}\" saved.";
        });
    }

    // ---- Rooms for hire ----------------------------------------------------

    private void EditRoom(RoomDto? room)
    {
        // The room's table is looked up in the current Tables list; if it is not there, the picker
        // shows nothing.
        RoomTable = room is null ? null : Tables.FirstOrDefault(t => t.Id == room.TableId);
        // Anything other than "PerBlock", including no room at all, selects per-hour charging.
        RoomPerHour = room?.ChargeMode != "PerBlock";
        // "0.##" drops trailing zeros, e.g. 500 becomes "500" and 12.50 becomes "12.5"; with no
        // room the rate box is empty.
        RoomRate = room?.Rate.ToString("0.##", CultureInfo.InvariantCulture) ?? "";
        RoomBlockHours = (room?.BlockHours ?? 3m).ToString("0.##", CultureInfo.InvariantCulture);
        RoomRoundUp = room?.RoundUpMinutes ?? 60;
        // A minimum of 0 is shown as an empty box, which Amount turns back into 0 on save.
        RoomMinimum = room is not null && room.MinimumSpend > 0 ? room.MinimumSpend.ToString("0.##", CultureInfo.InvariantCulture) : "";
        RoomShortfall = room?.BelowMinimum == "Shortfall";
        RoomNotes = room?.Notes ?? "";
    }

    private async Task SaveRoomAsync()
    {
        if (RoomTable is null)
        {
            ShowError("Choose the table that is the room (add it under Tables first, e.g. \"VIP room\").");
            return;
        }

        // Amount treats blank text as 0, so an empty rate or minimum is saved as zero; the message
        // lists the three fields that are parsed.
        if (!Amount(RoomRate, out var rate) || !Amount(RoomMinimum, out var minimum) || !Amount(RoomBlockHours, out var block))
        {
            ShowError("Rate, block length and minimum spend: numbers like 500 (leave empty for none).");
            return;
        }

        // Captured before the awaited work so the save uses the table chosen when Save was
        // pressed.
        var table = RoomTable!;
        await RunAsync(async () =>
        {
            // Room settings are saved against the table's id, which makes that table a hired room
            // or updates its terms.
            var saved = await _api.SaveRoomAsync(table.Id, new SaveRoomDto(
                RoomPerHour ? "PerHour" : "PerBlock",
                rate,
                block,
                RoomRoundUp,
                minimum,
                RoomShortfall ? "Shortfall" : "FullFee",
                string.IsNullOrWhiteSpace(RoomNotes) ? null : RoomNotes.Trim()));

            // The form is not reset here, so the same room can be adjusted and saved again.
            Replace(Rooms, await _api.GetRoomsAsync());
            return $"{saved.Name}: {saved.Summary}. It applies to tabs from now on.";
        });
    }

    private async Task StopRoomAsync()
    {
        // Stopping acts on the room selected in the list, not on the table chosen in the form.
        if (SelectedRoom is not { } room)
        {
            ShowError("Select the room in the list.");
            return;
        }

        if (!_dialogs.Confirm($"{room.Name} will be an ordinary table again (no room hire). Continue?", "Rooms for hire"))
        {
            return;
        }

        await RunAsync(async () =>
        {
            // Removing the room settings leaves the table itself in place.
            await _api.DeleteRoomAsync(room.TableId);
            Replace(Rooms, await _api.GetRoomsAsync());
            EditRoom(null);
            return $"{room.Name} is an ordinary table again.";
        });
    }

    // ---- Happy hours -------------------------------------------------------

    private void EditHour(HappyHourDto? hour)
    {
        // With no window given, the form gets defaults: 17:00 to 19:00, 20 percent off, active.
        _hourId = hour?.Id;
        HourName = hour?.Name ?? "";
        HourStart = hour?.StartTime ?? "17:00";
        HourEnd = hour?.EndTime ?? "19:00";
        HourPercent = (hour?.DiscountPercent ?? 20).ToString("0.##", CultureInfo.InvariantCulture);
        HourActive = hour?.IsActive ?? true;

        foreach (var day in Days)
        {
            // For an existing window a day is ticked when its bit is set in Days, e.g. Days = 6
            // ticks day values 1 and 2; for a new window day values 1 to 5 are ticked.
            day.IsChecked = hour is not null ? (hour.Days & (1 << (int)day.Value)) != 0 : (int)day.Value >= 1 && (int)day.Value <= 5;
        }

        foreach (var category in HourCategories)
        {
            // A new window starts with no categories ticked.
            category.IsChecked = hour is not null && hour.CategoryIds.Contains((Guid)category.Value);
        }

        OnPropertyChanged(nameof(HourFormTitle));
    }

    private async Task SaveHourAsync()
    {
        // Start and end times are passed through as typed; only the percent is checked here.
        if (!decimal.TryParse(HourPercent, NumberStyles.Number, CultureInfo.InvariantCulture, out var percent))
        {
            ShowError("Percent off: a number like 20.");
            return;
        }

        // Each ticked day adds its own bit, e.g. ticked values 1, 2 and 3 give 2 + 4 + 8 = 14.
        var days = Days.Where(d => d.IsChecked).Sum(d => 1 << (int)d.Value);
        // An empty list is allowed and, as the success message shows, means the discount applies
        // to everything.
        var categories = HourCategories.Where(c => c.IsChecked).Select(c => (Guid)c.Value).ToList();

        await RunAsync(async () =>
        {
            var saved = await _api.SaveHappyHourAsync(_hourId, new SaveHappyHourDto(HourName, days, HourStart, HourEnd, percent, categories, HourActive));
            Replace(HappyHours, await _api.GetHappyHoursAsync());
            EditHour(null);
            return $"Happy hour \"{saved.Name}\" saved: {saved.Summary}{(categories.Count == 0 ? ", on everything." : ".")}";
        });
    }

    // ---- Tot / bottle stock links -----------------------------------------

    private async Task<ProductDto?> PickProductAsync(string title)
    {
        // Errors are shown here and null is returned, so the pick command keeps its previous
        // product; this path does not use the busy flag.
        try
        {
            // Only active products are offered, sorted by name, and each is shown with its SKU.
            var products = (await _productsApi.GetProductsAsync())
                .Where(p => p.IsActive)
                .OrderBy(p => p.Name)
                .ToList();

            return _dialogs.PickFromList(title, products, p => $"{p.Name}   ({p.Sku})");
        }
        catch (Exception ex)
        {
            ShowError(Describe(ex));
            return null;
        }
    }

    private async Task SaveLinkAsync()
    {
        if (TotProduct is null || BottleProduct is null)
        {
            ShowError("Choose the tot item and the bottle.");
            return;
        }

        // Checked before any call, so a bad number never reaches the server.
        if (!decimal.TryParse(PerBottle, NumberStyles.Number, CultureInfo.InvariantCulture, out var perBottle))
        {
            ShowError("Tots per bottle: a number like 25.");
            return;
        }

        await RunAsync(async () =>
        {
            await _api.SaveStockLinkAsync(TotProduct.Id, BottleProduct.Id, perBottle);
            Replace(Links, await _api.GetStockLinksAsync());
            // The message is built before both pickers are cleared, because it reads their names;
            // e.g. 25 shows as "1/25".
            var message = $"Each {TotProduct.Name} now uses 1/{perBottle:0.###} of a {BottleProduct.Name}.";
            TotProduct = null;
            BottleProduct = null;
            return message;
        });
    }

    private async Task RemoveLinkAsync()
    {
        if (SelectedLink is not { } link)
        {
            ShowError("Select the line to remove.");
            return;
        }

        if (!_dialogs.Confirm($"{link.ProductName} will no longer take stock from {link.SourceProductName}. Continue?", "Tots"))
        {
            return;
        }

        await RunAsync(async () =>
        {
            // The link is removed by the tot product's id.
            await _api.DeleteStockLinkAsync(link.ProductId);
            Replace(Links, await _api.GetStockLinksAsync());
            return $"{link.ProductName} keeps its own stock again.";
        });
    }

    // ---- Stations + printers ----------------------------------------------

    private async Task SaveStationsAsync()
    {
        // Only rows whose station differs from the saved one are sent, one call per row.
        var changed = Stations.Where(s => s.IsChanged).ToList();
        if (changed.Count == 0)
        {
            ShowStatus("Nothing changed.");
            return;
        }

        await RunAsync(async () =>
        {
            foreach (var row in changed)
            {
                await _api.SaveStationAsync(row.CategoryId, row.Station);
                // Each row records its new saved value as soon as its call succeeds, so if a later
                // row fails the earlier ones are already stored.
                row.Saved = row.Station;
            }

            return $"Saved where {changed.Count} categories print. Tills pick this up when the Sales screen opens.";
        });
    }

    /// <summary>
    /// Changes only local settings on this computer and does not go through RunAsync or the busy
    /// flag.
    /// </summary>
    private void SavePrinters()
    {
        try
        {
            // Loaded fresh so any other saved settings are kept when the file is written back.
            var settings = PrinterSettings.Load();
            // A blank choice is stored as null, meaning no printer.
            settings.BarPrinter = string.IsNullOrWhiteSpace(BarPrinter) ? null : BarPrinter;
            settings.KitchenPrinter = string.IsNullOrWhiteSpace(KitchenPrinter) ? null : KitchenPrinter;
            settings.Save();
            ShowStatus("Printers saved for this computer.");
        }
        catch (Exception ex)
        {
            ShowError("Could not save the printers. " + ex.Message);
        }
    }

    /// <summary>
    /// A missing printer stops the test before anything is sent; PrintTest returns null on success
    /// or an error text.
    /// </summary>
    private void TestPrint(string? printer, string station)
    {
        if (string.IsNullOrWhiteSpace(printer))
        {
            ShowError($"Choose the {station.ToLowerInvariant()} printer first.");
            return;
        }

        var error = TicketPrinter.PrintTest(printer, station);
        if (error is null) ShowStatus($"Test ticket sent to {printer}.");
        else ShowError("The test did not print: " + error);
    }

    // ---- Plumbing -----------------------------------------------------------

    private async Task RunAsync(Func<Task<string>> action)
    {
        // A command that arrives while another is running is dropped without any message.
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            // The action's returned string becomes the status message; any exception, including
            // one from the reload inside the action, becomes an error.
            ShowStatus(await action());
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

    /// <summary>
    /// Clears and refills the same collection instance, so bound lists keep their binding.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var item in items) target.Add(item);
    }

    /// <summary>
    /// Blank text counts as 0; the invariant culture with NumberStyles.Number accepts "1,500" as
    /// 1500 and "12.5" as 12.5.
    /// </summary>
    internal static bool Amount(string? text, out decimal value)
    {
        return decimal.TryParse(string.IsNullOrWhiteSpace(text) ? "0" : text, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
    }
}
