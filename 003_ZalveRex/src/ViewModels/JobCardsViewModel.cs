/*
 * Drives the job-card screen. It loads a list of job cards from the server, filtered by the search
 * text and by open-only or all. Picking a card loads the full card into the form fields through
 * Show, and edits mark the form dirty through Touch unless _filling is up. SaveAsync sends the
 * form and puts the server's copy back on screen. Print, WhatsApp, deposit and status actions
 * first call SavedAsync, so they work on a server copy, and invoicing hands that copy to
 * InvoiceRequested subscribers. Show and AddLabour read tax rates, services and customer options
 * that LoadAsync fills, so LoadAsync is meant to run first.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Input;
using ZalveRex.Commands;
using ZalveRex.Documents;
using ZalveRex.Services;

namespace ZalveRex.ViewModels;

/// <summary>
/// Job cards: the estimate the mechanic prints or sends on WhatsApp before the work, and turns into a sale
/// once the customer has paid. A job lives Draft → Sent → Approved → Invoiced (or Cancelled).
/// </summary>
public sealed class JobCardsViewModel : ViewModelBase
{
    /// <summary>
    /// Single shared option with a null Id. IsUnregistered tests that Id, and LoadAsync always puts
    /// this same instance first in CustomerOptions.
    /// </summary>
    private static readonly CustomerOption NotRegistered = new(null, "Not registered (type the name)");

    private readonly AutoShopApiClient _api;
    private readonly ProductsApiClient _products;
    private readonly CustomersApiClient _customers;
    private readonly VehiclesApiClient _vehicles;
    private readonly IDialogService _dialogs;
    private readonly BusinessProfile _business;
    private readonly ProductImageCache _images;

    /// <summary>
    /// The last copy of the card the server returned; null while the form holds a new card not
    /// saved yet. IsSaved, Title, Status and the Can… flags all read it.
    /// </summary>
    private JobCardDto? _job;
    private JobCardSummaryDto? _selected;
    /// <summary>
    /// Whether the form is shown at all: set by New and by opening a card, cleared when a
    /// never-saved card is thrown away.
    /// </summary>
    private bool _editing;
    private bool _isDirty;
    /// <summary>
    /// _filling is raised while code writes many fields at once, so that Touch does not count those
    /// writes as user edits; _showAll switches the list between open cards and all cards.
    /// </summary>
    private bool _filling, _showAll;
    /// <summary>
    /// Lookups by id used for tax rates, labour services and customer details; LoadAsync fills them
    /// and AddPart adds each product the user picks.
    /// </summary>
    private Dictionary<Guid, ProductDto> _productById = new();
    private Dictionary<Guid, CustomerDto> _customerById = new();
    /// <summary>
    /// Makes with their model lists; FillModels reads it to offer models for the typed make.
    /// </summary>
    private IReadOnlyList<VehicleMakeDto> _makes = Array.Empty<VehicleMakeDto>();

    // --- The edit form ---
    private string _search = "", _customerName = "", _customerPhone = "", _plate = "", _plateInfo = "",
        _make = "", _model = "", _year = "", _mileage = "", _note = "";
    /// <summary>
    /// A new form starts with no registered customer.
    /// </summary>
    private CustomerOption _customer = NotRegistered;

    public JobCardsViewModel(AutoShopApiClient api, ProductsApiClient products, CustomersApiClient customers,
        VehiclesApiClient vehicles, IDialogService dialogs, BusinessProfile business, ProductImageCache images)
    {
        _api = api;
        _products = products;
        _customers = customers;
        _vehicles = vehicles;
        _dialogs = dialogs;
        _business = business;
        _images = images;

        RefreshCommand = new RelayCommand(async _ => await LoadListAsync());
        NewCommand = new RelayCommand(async _ => await NewAsync());
        SaveCommand = new RelayCommand(async _ => await SaveAsync());
        FindPlateCommand = new RelayCommand(async _ => await FindPlateAsync());
        AddPartCommand = new RelayCommand(_ => AddPart());
        AddLabourCommand = new RelayCommand(_ => AddLabour());
        RemoveLineCommand = new RelayCommand(p => RemoveLine(p as JobLineItem));
        PrintCommand = new RelayCommand(async _ => await PrintAsync());
        WhatsAppCommand = new RelayCommand(async _ => await WhatsAppAsync());
        DepositCommand = new RelayCommand(async _ => await TakeDepositAsync());
        RemoveDepositCommand = new RelayCommand(async _ => await RemoveDepositAsync());
        // Approve and Back to draft share SetStatusAsync and differ only in the status name they
        // send.
        ApproveCommand = new RelayCommand(async _ => await SetStatusAsync("Approved"));
        BackToDraftCommand = new RelayCommand(async _ => await SetStatusAsync("Draft"));
        CancelJobCommand = new RelayCommand(async _ => await CancelJobAsync());
        InvoiceCommand = new RelayCommand(async _ => await InvoiceAsync());

        // Every add or remove on either list goes to OnLinesChanged, which hooks each new line's
        // PropertyChanged so a quantity change also updates the totals.
        Parts.CollectionChanged += (_, e) => OnLinesChanged(e);
        Labour.CollectionChanged += (_, e) => OnLinesChanged(e);

        // The progress bar has these four steps only; Cancelled is not one of them, so RaiseAll
        // marks no step for a cancelled card.
        foreach (var step in new[] { "Draft", "Sent", "Approved", "Invoiced" })
            Steps.Add(new StatusStep(step));
    }

    /// <summary>The user wants this job turned into a sale.</summary>
    public event Func<JobCardDto, Task>? InvoiceRequested;

    public ObservableCollection<JobCardSummaryDto> Jobs { get; } = new();
    public ObservableCollection<StatusStep> Steps { get; } = new();
    /// <summary>
    /// The sentinel option is always first, so the picker always offers typing a name by hand.
    /// </summary>
    public ObservableCollection<CustomerOption> CustomerOptions { get; } = new() { NotRegistered };
    public ObservableCollection<string> Makes { get; } = new();
    /// <summary>
    /// Filled by FillModels from the current make; empty when the make is not in _makes.
    /// </summary>
    public ObservableCollection<string> ModelsForMake { get; } = new();
    public ObservableCollection<JobLineItem> Parts { get; } = new();
    public ObservableCollection<JobLineItem> Labour { get; } = new();

    public ICommand RefreshCommand { get; }
    public ICommand NewCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand FindPlateCommand { get; }
    public ICommand AddPartCommand { get; }
    public ICommand AddLabourCommand { get; }
    public ICommand RemoveLineCommand { get; }
    public ICommand PrintCommand { get; }
    public ICommand WhatsAppCommand { get; }
    public ICommand DepositCommand { get; }
    public ICommand RemoveDepositCommand { get; }
    public ICommand ApproveCommand { get; }
    public ICommand BackToDraftCommand { get; }
    public ICommand CancelJobCommand { get; }
    public ICommand InvoiceCommand { get; }

    // --- The list ---

    public string Search
    {
        get => _search;
        // Changing the search does not reload; the text is used at the next LoadListAsync, e.g.
        // from Refresh.
        set => SetField(ref _search, value ?? "");
    }

    public bool ShowAll
    {
        get => _showAll;
        set
        {
            // Reload only on a real change; the call is not awaited, and LoadListAsync shows its
            // own errors.
            if (!SetField(ref _showAll, value)) return;
            _ = LoadListAsync();
        }
    }

    /// <summary>
    /// Example: three open cards, one of them Sent, gives "3 open · 1 waiting for approval".
    /// </summary>
    public string ListText => Jobs.Count switch
    {
        0 => _showAll ? "No job cards yet." : "No open job cards. Press New job card.",
        _ => $"{Jobs.Count} {(_showAll ? "job cards" : "open")} · {Jobs.Count(j => j.Status == "Sent")} waiting for approval",
    };

    public JobCardSummaryDto? Selected
    {
        get => _selected;
        set
        {
            // Setting it to null only clears the selection; the form stays as it is.
            if (Equals(_selected, value)) return;
            _selected = value;
            OnPropertyChanged();
            // Not awaited; OpenAsync may ask about unsaved changes before loading.
            if (value != null) _ = OpenAsync(value.Id);
        }
    }

    // --- The editor ---

    public bool HasJob => _editing;
    public bool HasNoJob => !_editing;

    /// <summary>False while the screen holds a new job not saved to the server yet.</summary>
    public bool IsSaved => _job is not null;

    /// <summary>
    /// A new card (_job null) is editable, because a null status does not match the pattern;
    /// invoiced and cancelled cards are read-only.
    /// </summary>
    public bool IsEditable => _editing && _job?.Status is not ("Invoiced" or "Cancelled");

    public bool IsDirty
    {
        get => _isDirty;
        private set
        {
            // Title shows "(not saved)", so it is raised with every change of this flag.
            if (!SetField(ref _isDirty, value)) return;
            OnPropertyChanged(nameof(Title));
        }
    }

    /// <summary>
    /// Example: card number 42 with edits reads "Job card 42 (not saved)".
    /// </summary>
    public string Title => _job is null ? "New job card" : $"Job card {_job.Number}" + (_isDirty ? " (not saved)" : "");

    /// <summary>
    /// A new card counts as Draft, so the progress bar shows Draft as current.
    /// </summary>
    public string Status => _job?.Status ?? "Draft";

    /// <summary>
    /// The null case is the new, never-saved card.
    /// </summary>
    public string StatusText => _job?.Status switch
    {
        null => "Fill in the car and customer, add the parts and labour, then Save.",
        "Invoiced" => _job.SaleNumber is { } n ? $"Invoiced on sale #{n}." : "Invoiced.",
        "Cancelled" => "Cancelled.",
        "Approved" => "Approved: do the work, then Invoice and pay.",
        "Sent" => "With the customer: waiting for approval.",
        _ => "Draft: print it or send it on WhatsApp for the customer to approve.",
    };

    public CustomerOption Customer
    {
        get => _customer;
        set
        {
            // Null maps to the sentinel; when the value is unchanged SetField returns false and
            // nothing below runs, so picking the same customer again does not retype the name.
            if (!SetField(ref _customer, value ?? NotRegistered)) return;
            // Picking a registered customer fills the name and phone in (but never types over a phone that is there).
            if (_customer.Id is { } id && _customerById.TryGetValue(id, out var c))
            {
                _customerName = c.Name;
                OnPropertyChanged(nameof(CustomerName));
                if (!string.IsNullOrWhiteSpace(c.Phone) && _customerPhone.Trim().Length == 0)
                {
                    _customerPhone = c.Phone!;
                    OnPropertyChanged(nameof(CustomerPhone));
                }
            }
            // IsUnregistered depends on the picked option, so it is raised on every change.
            OnPropertyChanged(nameof(IsUnregistered));
            Touch();
        }
    }

    public bool IsUnregistered => _customer.Id == null;

    public string CustomerName
    {
        get => _customerName;
        set { if (SetField(ref _customerName, value ?? "")) Touch(); }
    }

    public string CustomerPhone
    {
        get => _customerPhone;
        set { if (SetField(ref _customerPhone, value ?? "")) Touch(); }
    }

    public string Plate
    {
        get => _plate;
        set
        {
            // A new plate makes the last lookup message wrong, so it is cleared.
            if (!SetField(ref _plate, value ?? "")) return;
            PlateInfo = "";
            Touch();
        }
    }

    public string PlateInfo
    {
        get => _plateInfo;
        private set => SetField(ref _plateInfo, value);
    }

    public string Make
    {
        get => _make;
        set
        {
            // A new make refreshes the model suggestions; the typed model is left as it is.
            if (!SetField(ref _make, value ?? "")) return;
            FillModels();
            Touch();
        }
    }

    public string Model
    {
        get => _model;
        set { if (SetField(ref _model, value ?? "")) Touch(); }
    }

    public string Year
    {
        get => _year;
        set { if (SetField(ref _year, value ?? "")) Touch(); }
    }

    public string Mileage
    {
        get => _mileage;
        set { if (SetField(ref _mileage, value ?? "")) Touch(); }
    }

    public string Note
    {
        get => _note;
        set { if (SetField(ref _note, value ?? "")) Touch(); }
    }

    /// <summary>
    /// Raised by OnLinesChanged so the empty-list hints follow the collections.
    /// </summary>
    public bool HasNoParts => Parts.Count == 0;
    public bool HasNoLabour => Labour.Count == 0;

    // --- Totals ---

    public decimal PartsTotal => Parts.Sum(l => l.LineTotal);
    /// <summary>
    /// Worked out afresh from the lines on each read; RaiseTotals tells the screen when to read
    /// them again.
    /// </summary>
    public decimal LabourTotal => Labour.Sum(l => l.LineTotal);
    public decimal Total => PartsTotal + LabourTotal;

    /// <summary>VAT included in the prices above; zero when the business doesn't register for VAT.</summary>
    public decimal TaxTotal => BusinessRules.ShowsTax ? Parts.Concat(Labour).Sum(l => l.TaxAmount) : 0;

    /// <summary>
    /// The screen reads this to show or hide the VAT row.
    /// </summary>
    public bool ShowsTax => BusinessRules.ShowsTax;

    /// <summary>What the customer has already paid on account for this job.</summary>
    public decimal Deposit => _job?.Deposit ?? 0;
    /// <summary>
    /// Both read the deposit from the server copy only; a new card has none.
    /// </summary>
    public bool HasDeposit => Deposit > 0;

    /// <summary>"Cash, 5 Jul": how the deposit was paid and when.</summary>
    public string DepositText => _job is { Deposit: > 0 } j
        ? $"{PaymentMethods.DisplayName(j.DepositMethod ?? "Cash")}"
          + (j.DepositReceivedAt is { } d ? $", {d.ToLocalTime():d MMM}" : "")
        : "";

    /// <summary>What is left once the deposit is taken off.</summary>
    public decimal StillToPay => Math.Max(0, Total - Deposit);

    /// <summary>
    /// All four are false for a new card: with _job null the status is null and the deposit
    /// comparisons are false. A deposit can be taken only once; it must be removed before another
    /// one is taken.
    /// </summary>
    public bool CanApprove => IsEditable && _job?.Status is "Draft" or "Sent";
    public bool CanBackToDraft => IsEditable && _job?.Status is "Approved" or "Sent";
    public bool CanTakeDeposit => IsEditable && IsSaved && _job?.Deposit == 0;
    public bool CanRemoveDeposit => IsEditable && _job?.Deposit > 0;

    // --- Loading ---

    public async Task LoadAsync()
    {
        // A failure in any step skips the rest of this block, but the list below still loads.
        try
        {
            var products = await _products.GetProductsAsync();
            // ToDictionary throws on a repeated Id, which lands in the catch below.
            _productById = products.ToDictionary(p => p.Id);

            var customers = await _customers.GetCustomersAsync();
            _customerById = customers.ToDictionary(c => c.Id);
            // The picked customer is remembered and restored after the list is rebuilt; _filling
            // is up so that any write to Customer during the rebuild does not count as an edit.
            var selected = _customer;
            _filling = true;
            CustomerOptions.Clear();
            CustomerOptions.Add(NotRegistered);
            foreach (var c in customers.Where(c => c.IsActive).OrderBy(c => c.Name))
                CustomerOptions.Add(new CustomerOption(c.Id, c.Name));
            // The earlier pick is kept when an equal option is still listed; a customer no longer
            // active is not listed and falls back to the sentinel. The field is set directly, so
            // the name and phone are not overwritten.
            _customer = CustomerOptions.FirstOrDefault(c => c == selected) ?? NotRegistered;
            _filling = false;
            OnPropertyChanged(nameof(Customer));

            _makes = await _vehicles.GetMakesAsync();
            Makes.Clear();
            foreach (var m in _makes) Makes.Add(m.Name);
            FillModels();
        }
        catch (Exception ex)
        {
            // The exception may come while _filling is up, and leaving it up would stop every
            // later edit from marking the form dirty.
            _filling = false;
            ShowError("Could not load products and customers. " + Describe(ex));
        }

        // Runs whether or not the lookups loaded.
        await LoadListAsync();
    }

    private async Task LoadListAsync()
    {
        try
        {
            // Open-only is the opposite of ShowAll; the search text is trimmed before it is sent.
            var jobs = await _api.GetJobCardsAsync(_search.Trim(), openOnly: !_showAll);
            var selectedId = _selected?.Id;
            Jobs.Clear();
            foreach (var j in jobs) Jobs.Add(j);
            // The selection is put back by id, setting the field directly so OpenAsync is not
            // started again; it becomes null when the card is no longer in the list.
            _selected = Jobs.FirstOrDefault(j => j.Id == selectedId);
            OnPropertyChanged(nameof(Selected));
            OnPropertyChanged(nameof(ListText));
        }
        catch (Exception ex)
        {
            ShowError("Could not load the job cards. " + Describe(ex));
        }
    }

    private async Task OpenAsync(Guid id)
    {
        // The card already open and clean is not fetched again. With unsaved edits it goes through
        // the prompt, and answering no reloads the server copy over the edits.
        if (_job?.Id == id && !_isDirty) return;
        // When the user chose to save and the save failed, the current form stays.
        if (!await KeepOrDropChangesAsync()) return;

        try
        {
            Show(await _api.GetJobCardAsync(id));
            ShowStatus("");
        }
        catch (Exception ex)
        {
            ShowError(Describe(ex));
        }
    }

    /// <summary>True when it is all right to leave the screen as it is (nothing unsaved, or saved now).</summary>
    private async Task<bool> KeepOrDropChangesAsync()
    {
        // A clean or read-only form needs no question. Answering no drops the edits; answering yes
        // saves, and a failed save returns false, which keeps the user on the form.
        if (!_isDirty || !IsEditable) return true;
        if (!_dialogs.Confirm("Save the changes to " + (_job is null ? "the new job card" : $"job card {_job.Number}") + " first?",
            "Job card"))
            return true; // left without saving

        return await SaveAsync() != null;
    }

    private async Task NewAsync()
    {
        if (!await KeepOrDropChangesAsync()) return;

        // Fields are reset directly under _filling: clearing the line lists raises OnLinesChanged,
        // whose Touch would otherwise mark the new form dirty.
        _job = null;
        _editing = true;
        _filling = true;
        _customer = NotRegistered;
        _customerName = _customerPhone = _plate = _plateInfo = _make = _model = _year = _mileage = "";
        _note = "Quote valid 7 days.";
        Parts.Clear();
        Labour.Clear();
        _filling = false;
        // A new card has no row in the list yet.
        _selected = null;
        OnPropertyChanged(nameof(Selected));
        FillModels();
        // Cleared after the reset, then RaiseAll tells the screen about every field written
        // directly.
        IsDirty = false;
        RaiseAll();
        ShowStatus("New job card: type the plate and press Enter, add parts and labour, then Save.");
    }

    private void Show(JobCardDto job)
    {
        _job = job;
        _editing = true;
        _filling = true;
        // A customer not among the options, such as an inactive one, shows as the sentinel while
        // the stored name is kept.
        _customer = CustomerOptions.FirstOrDefault(c => c.Id == job.CustomerId) ?? NotRegistered;
        _customerName = job.CustomerName;
        _customerPhone = job.CustomerPhone ?? "";
        _plate = job.Plate ?? "";
        _plateInfo = "";
        _make = job.Make ?? "";
        _model = job.Model ?? "";
        // Written with the invariant culture, the same culture SaveAsync parses with.
        _year = job.Year?.ToString(CultureInfo.InvariantCulture) ?? "";
        _mileage = job.Mileage?.ToString(CultureInfo.InvariantCulture) ?? "";
        _note = job.Note ?? "";

        Parts.Clear();
        Labour.Clear();
        foreach (var line in job.Lines)
        {
            // Such lines get a tax rate of 0.
            _productById.TryGetValue(line.ProductId, out var product); // null for a product deleted since
            var item = new JobLineItem(line.Kind, line.ProductId, line.Sku, line.Description, line.Mechanic,
                line.Quantity, line.UnitPrice, line.OnHand, product?.TaxRate ?? 0);
            (item.IsLabour ? Labour : Parts).Add(item);
        }

        _filling = false;
        FillModels();
        IsDirty = false;
        RaiseAll();
    }

    /// <returns>The saved job card, or null when validation or the server refused it (it says why).</returns>
    private async Task<JobCardDto?> SaveAsync()
    {
        // A read-only card is returned unchanged, so callers like SavedAsync can go on with it.
        if (!IsEditable) return _job;

        int? year = null;
        if (_year.Trim().Length > 0)
        {
            // NumberStyles.None allows digits only: "2011" passes; "-5", "+5" and "2 011" are
            // rejected.
            if (!int.TryParse(_year.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var y))
            {
                ShowError("Year: a number like 2011, or leave it empty.");
                return null;
            }
            year = y;
        }

        int? mileage = null;
        if (_mileage.Trim().Length > 0)
        {
            // "128,000 km" is fine; the number it says is what counts.
            if (!int.TryParse(new string(_mileage.Where(char.IsDigit).ToArray()), NumberStyles.None,
                CultureInfo.InvariantCulture, out var km))
            {
                ShowError("Mileage: the km on the odometer, or leave it empty.");
                return null;
            }
            mileage = km;
        }

        // Blank turns empty text into null and trims the rest, so the server gets null rather than
        // spaces.
        var request = new SaveJobCardDto(
            _customer.Id,
            Blank(_customerName),
            Blank(_customerPhone),
            Blank(_plate),
            Blank(_make),
            Blank(_model),
            year,
            mileage,
            Blank(_note),
            Parts.Concat(Labour)
                .Select(l => new JobLineRequestDto(l.Kind, l.ProductId, Blank(l.Description), Blank(l.Mechanic),
                    l.Quantity, l.IsLabour ? l.UnitPrice : null))
                .ToList());

        IsBusy = true;
        try
        {
            // A new card is created; a saved card is updated by its id.
            var saved = _job is null
                ? await _api.CreateJobCardAsync(request)
                : await _api.UpdateJobCardAsync(_job.Id, request);

            // The server copy, with its number and totals, replaces the form and clears the dirty
            // flag.
            Show(saved);
            ShowStatus($"Job card {saved.Number} saved.");
            await LoadListAsync();
            // Keep the selection on the same job card in the refreshed list.
            _selected = Jobs.FirstOrDefault(j => j.Id == saved.Id);
            OnPropertyChanged(nameof(Selected));
            return saved;
        }
        catch (Exception ex)
        {
            ShowError("Not saved. " + Describe(ex));
            return null;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Save first when the screen has unsaved changes, so a print always shows what was asked for.</summary>
    private async Task<JobCardDto?> SavedAsync()
    {
        // No form gives null. A saved card with no edits, or a read-only one, is returned without
        // a call; a new or edited card is saved first.
        if (!_editing) return null;
        if (_job is not null && (!_isDirty || !IsEditable)) return _job;
        return await SaveAsync();
    }

    // --- Actions ---

    private async Task FindPlateAsync()
    {
        // Fewer than two characters after AutoShopApiClient.Normalize is not worth a lookup.
        if (AutoShopApiClient.Normalize(_plate).Length < 2)
        {
            PlateInfo = "Type the number plate first.";
            return;
        }

        try
        {
            var car = await _api.FindCarAsync(_plate);
            // No match: the typed plate stays and the user types the car in.
            if (car is null)
            {
                PlateInfo = "New car: type the make and model. It is remembered when you save.";
                return;
            }

            // Fields are written directly under _filling so each setter's side effects do not run;
            // a year the car lacks keeps the typed one, the customer changes only when the owner
            // is among the options, and the phone is filled only when empty.
            _filling = true;
            _plate = car.Plate;
            _make = car.Make;
            _model = car.Model ?? "";
            if (car.Year is { } y) _year = y.ToString(CultureInfo.InvariantCulture);
            if (car.CustomerId is { } owner && CustomerOptions.FirstOrDefault(c => c.Id == owner) is { } option)
            {
                _customer = option;
                _customerName = option.Name;
                if (_customerPhone.Trim().Length == 0) _customerPhone = car.CustomerPhone ?? "";
            }
            _filling = false;

            FillModels();
            RaiseAll();
            // Called after _filling is down, so the lookup counts as one edit.
            Touch();
            // Set after the fields, because these writes did not go through the Plate setter that
            // clears it.
            PlateInfo = car.CarText + (car.CustomerName == null ? "" : " · " + car.CustomerName);
        }
        catch (Exception ex)
        {
            _filling = false;
            PlateInfo = "Could not look up the plate. " + Describe(ex);
        }
    }

    private void AddPart()
    {
        if (!IsEditable) return;

        var product = _dialogs.LookupProduct(new ProductLookupViewModel(_products, "", null, _images));
        if (product == null) return;

        // Cached so later tax lookups, as in ToQuotation, find this product.
        _productById[product.Id] = product;
        // Picking a product already on the card adds one to that line instead of adding a second
        // line.
        var existing = Parts.FirstOrDefault(l => l.ProductId == product.Id);
        if (existing != null)
        {
            existing.Quantity += 1;
            return;
        }

        // Service products carry no stock count.
        Parts.Add(new JobLineItem("Part", product.Id, product.Sku, product.Name, null, 1, product.UnitPrice,
            product.IsService ? null : product.OnHand, product.TaxRate));
    }

    /// <summary>
    /// Labour is charged per hour of a service the product list has already priced (i.e., the owner's hourly rate).
    /// </summary>
    private void AddLabour()
    {
        const int HourSuggestion = 1;

        if (!IsEditable) return;

        // Labour services come from the cache LoadAsync filled; with only one service the list is
        // skipped.
        var services = _productById.Values.Where(p => p.IsService && p.IsActive).OrderBy(p => p.Name).ToList();
        if (services.Count == 0)
        {
            ShowError("Add a service for labour first: Products → New product, tick Service, e.g. \"Labour per hour\" at your hourly rate.");
            return;
        }

        var service = services.Count == 1
            ? services[0]
            : _dialogs.PickFromList("Which labour?", services, p => $"{p.Name}    K {p.UnitPrice:N2}");
        if (service == null) return;

        // The words come in the mechanic's own: "Front brake service", not the shelf name.
        var description = _dialogs.AskText("Labour", "What work is done? (e.g. Front brake service)", service.Name, required: false);
        // Null means the user backed out.
        if (description == null) return;

        var hours = _dialogs.AskNumber("Hours", $"How many hours for {description}?", HourSuggestion, true);
        // Rejects null, zero and negative hours.
        if (hours is not > 0) return;

        // The line starts without a mechanic; the price per hour is the service's unit price.
        Labour.Add(new JobLineItem("Labour", service.Id, service.Sku, description, null, hours.Value, service.UnitPrice, null, service.TaxRate));
    }

    private void RemoveLine(JobLineItem? line)
    {
        if (line == null || !IsEditable) return;
        // Remove returns false when the line is not in Parts, so the line is then removed from
        // Labour.
        if (!Parts.Remove(line))
            Labour.Remove(line);
    }

    private async Task SetStatusAsync(string status)
    {
        // The status change applies to the saved content; when saving fails nothing is sent.
        var job = await SavedAsync();
        if (job == null) return;

        try
        {
            // The returned card replaces the form, so the steps and buttons follow the new status.
            Show(await _api.SetJobStatusAsync(job.Id, status));
            // The last arm also covers "Draft".
            ShowStatus(status switch
            {
                "Approved" => $"Job card {job.Number} approved.",
                "Sent" => $"Job card {job.Number} is with the customer.",
                "Cancelled" => $"Job card {job.Number} cancelled.",
                _ => $"Job card {job.Number} is a draft again.",
            });
            await LoadListAsync();
        }
        catch (Exception ex)
        {
            ShowError(Describe(ex));
        }
    }

    private async Task CancelJobAsync()
    {
        // A card never saved has nothing on the server to cancel.
        if (_job == null)
        {
            // Never saved: just throw the form away.
            if (_dialogs.Confirm("Throw away this new job card?", "Job card"))
            {
                // Only hides the form; the next New resets the fields.
                _editing = false;
                IsDirty = false;
                RaiseAll();
            }
            return;
        }

        if (!_dialogs.Confirm($"Cancel job card {_job.Number}? It can't be invoiced after that.", "Cancel job card"))
            return;
        // Clearing the flag first makes SavedAsync in SetStatusAsync return the current copy, so
        // unsaved edits are dropped rather than saved onto a cancelled card.
        IsDirty = false;
        await SetStatusAsync("Cancelled");
    }

    /// <summary>
    /// Records a deposit the customer has paid on account of this job. Saves the card first so the deposit
    /// belongs to it.
    /// </summary>
    private async Task TakeDepositAsync()
    {
        var job = await SavedAsync();
        if (job == null) return;

        var amount = _dialogs.AskNumber("Deposit", $"Deposit for job card {job.Number} (total K {job.Total:N2})", null, true);
        if (amount is not > 0) return;

        // The first value of each option is what the server receives; the second is shown to the
        // user.
        var methods = new List<PaymentMethodOption>
        {
            new("Cash", "Cash"),
            new("MobileMoney", "Mobile money"),
            new("Card", "Card"),
        };
        var method = _dialogs.PickFromList("How was the deposit paid?", methods, m => m.DisplayName);
        if (method == null) return;

        string? reference = null;
        // Cash has no reference; other methods may give one or leave it empty.
        if (method.Value != "Cash")
            reference = _dialogs.AskText("Reference", "Transaction id or card slip number (optional)");

        try
        {
            // An empty reference goes as null.
            Show(await _api.SetJobDepositAsync(job.Id, method.Value, amount.Value, Blank(reference)));
            ShowStatus($"Deposit K {amount.Value:N2} recorded. It counts towards the invoice, dated today.");
            await LoadListAsync();
        }
        catch (Exception ex)
        {
            ShowError(Describe(ex));
        }
    }

    private async Task RemoveDepositAsync()
    {
        var job = _job;
        // Also covers no card open.
        if (job is not { Deposit: > 0 }) return;

        if (!_dialogs.Confirm($"Give back K {job.Deposit:N2} and remove the deposit?", "Deposit"))
            return;

        try
        {
            // A zero amount clears the deposit; the method is sent only because the call needs
            // one.
            Show(await _api.SetJobDepositAsync(job.Id, "Cash", 0, null));
            ShowStatus("Deposit removed. Give the money back to the customer.");
            await LoadListAsync();
        }
        catch (Exception ex)
        {
            ShowError(Describe(ex));
        }
    }

    /// <summary>
    /// The quotation document for the paper job card. The VAT of each line is worked out of its VAT-inclusive
    /// line total.
    /// </summary>
    private QuotationDto ToQuotation(JobCardDto job)
    {
        var lines = job.Lines.Select(l =>
        {
            // The rate is 0 when the business does not show VAT or the product is not cached.
            // Example: a K 115.00 line at 15% gives 115 × 15 / 115 = K 15.00 VAT.
            var rate = BusinessRules.ShowsTax && _productById.TryGetValue(l.ProductId, out var p) ? p.TaxRate : 0;
            var vat = decimal.Round(l.LineTotal * rate / (100 + rate), 2, MidpointRounding.AwayFromZero);
            // Labour reads "Labour: Front brake service", with the mechanic in brackets when one
            // is set.
            var text = l.Kind == "Labour" ? "Labour: " + l.Description
                + (string.IsNullOrWhiteSpace(l.Mechanic) ? "" : " (" + l.Mechanic + ")")
                : l.Description;
            return new QuotationLineResultDto(l.ProductId, l.Sku, text, l.Quantity, l.UnitPrice, 0, l.LineTotal, null, rate, vat);
        }).ToList();

        // The plate, the car and the km go on their own line; the mechanic's note after them.
        var vehicle = string.Join(" · ", new[] { job.Plate, job.CarText.Length > 0 ? job.CarText : null,
            job.Mileage is { } km ? $"{km:N0} km" : null }.Where(s => !string.IsNullOrWhiteSpace(s)));
        // Blank lines are dropped, so a card with no vehicle, deposit or note gets an empty note.
        var note = string.Join("\n", new[]
        {
            vehicle.Length > 0 ? "Vehicle: " + vehicle : null,
            job.Deposit > 0 ? $"Deposit paid: K {job.Deposit:N2}. Still to pay: K {Math.Max(0, job.Total - job.Deposit):N2}." : null,
            job.Note,
        }.Where(s => !string.IsNullOrWhiteSpace(s)));

        // Valid for seven days from the last update. The tax total is the sum of the VAT worked
        // out above, not TaxTotal.
        return new QuotationDto(
            job.Id, job.Number, job.UpdatedAt, job.UpdatedAt.AddDays(7),
            job.CustomerId, job.CustomerName, null, job.CustomerPhone,
            note,
            job.Total, 0, job.Total,
            lines.Sum(l => l.TaxAmount), lines);
    }

    /// <summary>Digits only, in the wa.me form: a Zambian 0977… becomes 260977….</summary>
    private static string WhatsAppNumber(string? phone)
    {
        // Example: "977 123456" has nine digits starting with 9 and becomes "260977123456". Any
        // other length or start is passed on as it is.
        var digits = new string((phone ?? "").Where(char.IsDigit).ToArray());
        if (digits.Length == 10 && digits.StartsWith('0')) return "260" + digits[1..];
        if (digits.Length == 9 && (digits.StartsWith('9') || digits.StartsWith('7'))) return "260" + digits;
        return digits; // "260977…", or empty: WhatsApp asks who to send it to
    }

    /// <summary>
    /// Sends the quote as a WhatsApp message and marks a draft job as sent to the customer.
    /// </summary>
    private async Task WhatsAppAsync()
    {
        var job = await SavedAsync();
        if (job == null) return;

        var sb = new StringBuilder();
        sb.AppendLine($"Hello {job.CustomerName},");
        sb.Append($"Here is our quote (job card {job.Number})");
        // The car part is left out when there is neither a plate nor car text.
        if (job.Plate != null || job.CarText.Length > 0)
            sb.Append($" for {string.Join(" ", new[] { job.Plate, job.CarText }.Where(s => !string.IsNullOrWhiteSpace(s)))}");
        sb.AppendLine(":");
        foreach (var l in job.Lines)
            sb.AppendLine(l.Kind == "Labour"
                ? $"- {l.Description}: {l.Quantity:0.##} h, K {l.LineTotal:N2}"
                : $"- {l.Description} × {l.Quantity:0.##}: K {l.LineTotal:N2}");
        sb.AppendLine($"Total: K {job.Total:N2}");
        if (job.Deposit > 0)
            sb.AppendLine($"Deposit paid: K {job.Deposit:N2}. Still to pay: K {Math.Max(0, job.Total - job.Deposit):N2}");
        if (!string.IsNullOrWhiteSpace(job.Note)) sb.AppendLine(job.Note);
        sb.AppendLine("Reply YES to go ahead.");
        sb.Append(_business.Name);

        var phone = WhatsAppNumber(job.CustomerPhone);
        // The whole message is escaped into the query so line breaks and symbols reach WhatsApp
        // intact.
        var url = "https://wa.me/" + phone + "?text=" + Uri.EscapeDataString(sb.ToString());
        try
        {
            // UseShellExecute lets the operating system open the link in its default handler.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            ShowStatus(phone.Length == 0 ? "WhatsApp opened: choose the customer, then send." : "WhatsApp opened with the quote: press send.");
        }
        catch (Exception ex)
        {
            ShowError("Could not open WhatsApp. " + ex.Message);
            return;
        }

        // Runs only after WhatsApp opened; SetStatusAsync's own SavedAsync returns the clean copy
        // without saving again.
        if (job.Status == "Draft" && IsEditable)
            await SetStatusAsync("Sent");
    }

    private async Task PrintAsync()
    {
        var job = await SavedAsync();
        if (job == null) return;

        _dialogs.PreviewDocument(QuotationDocument.Create(_business, ToQuotation(job), $"Job card {job.Number}"), $"Job card {job.Number}", $"JobCard-{job.Number}.pdf");
        // Printing a draft also marks it sent, as the WhatsApp action does.
        if (job.Status == "Draft" && IsEditable)
            await SetStatusAsync("Sent");
    }

    private async Task InvoiceAsync()
    {
        var job = await SavedAsync();
        if (job == null) return;

        // Checked on the saved copy, so lines removed but not yet saved do not count.
        if (job.Lines.Count == 0)
        {
            ShowError("Add the parts and labour first.");
            return;
        }

        // An unapproved card can still be invoiced once the user confirms.
        if (job.Status != "Approved"
            && !_dialogs.Confirm($"Job card {job.Number} isn't approved yet. Invoice it anyway?", "Invoice and pay"))
            return;

        // With no subscriber nothing happens; the handler is awaited.
        if (InvoiceRequested != null)
            await InvoiceRequested(job);
    }

    // --- Form plumbing ---

    private void FillModels()
    {
        // The make is matched trimmed and ignoring case: "toyota " finds "Toyota"; an unknown make
        // leaves no models.
        ModelsForMake.Clear();
        var make = _makes.FirstOrDefault(m => string.Equals(m.Name, _make.Trim(), StringComparison.OrdinalIgnoreCase));
        foreach (var m in make?.Models ?? Array.Empty<string>())
            ModelsForMake.Add(m);
    }

    private void OnLinesChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // New lines are hooked and removed lines unhooked, so edits inside a line reach
        // OnLineChanged.
        foreach (var l in e.NewItems ?? Array.Empty<object>()) ((JobLineItem)l).PropertyChanged += OnLineChanged;
        foreach (var l in e.OldItems ?? Array.Empty<object>()) ((JobLineItem)l).PropertyChanged -= OnLineChanged;
        RaiseTotals();
        OnPropertyChanged(nameof(HasNoParts));
        OnPropertyChanged(nameof(HasNoLabour));
        Touch();
    }

    private void OnLineChanged(object? sender, PropertyChangedEventArgs e)
    {
        RaiseTotals();
        Touch();
    }

    private void Touch()
    {
        // Ignored while fields are written in bulk, and when no form is shown.
        if (_filling || !_editing) return;
        IsDirty = true;
    }

    private void RaiseTotals()
    {
        OnPropertyChanged(nameof(PartsTotal));
        OnPropertyChanged(nameof(LabourTotal));
        OnPropertyChanged(nameof(Total));
        OnPropertyChanged(nameof(TaxTotal));
        OnPropertyChanged(nameof(StillToPay));
    }

    private void RaiseAll()
    {
        foreach (var step in Steps)
        {
            // Example: Approved is index 2, so Draft and Sent are done and Approved is current.
            // Cancelled gives −1, so no step is current or done.
            var order = Array.IndexOf(new[] { "Draft", "Sent", "Approved", "Invoiced" }, step.Name);
            var current = Array.IndexOf(new[] { "Draft", "Sent", "Approved", "Invoiced" }, Status);
            step.IsCurrent = order == current;
            step.IsDone = current >= 0 && order < current;
        }
        // Most fields are written directly, bypassing their setters, so every bound property is
        // raised here.
        foreach (var p in new[] { nameof(HasJob), nameof(HasNoJob), nameof(IsSaved), nameof(IsEditable), nameof(Title),
            nameof(Status), nameof(StatusText), nameof(Customer), nameof(IsUnregistered), nameof(CustomerName), nameof(CustomerPhone),
            nameof(Plate), nameof(PlateInfo), nameof(Make), nameof(Model), nameof(Year), nameof(Mileage), nameof(Note),
            nameof(Deposit), nameof(HasDeposit), nameof(DepositText),
            nameof(CanApprove), nameof(CanBackToDraft), nameof(CanTakeDeposit), nameof(CanRemoveDeposit), nameof(HasNoParts), nameof(HasNoLabour) })
            OnPropertyChanged(p);
        RaiseTotals();
    }

    /// <summary>
    /// Example: "  ABC 1 " becomes "ABC 1"; "   " becomes null.
    /// </summary>
    private static string? Blank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
