/*
 * Runs the Settings screen over two API clients. LoadAsync fills each section. The business
 * contact and selling rules must load or the whole load reports one error, while sample data,
 * phone link, remote access and phone sales each sit in their own try, so a failure only blanks
 * that section's text. Printer choices live in a PrinterSettings object loaded from this computer;
 * the printer properties write into it and only SavePrinters stores it. Most actions call the
 * server and then LoadAsync to redraw. After its own load, LoadAsync loads the Tills, Backup,
 * MobileMoney and Fiscal panels in turn.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using ZalveRex.Commands;
using ZalveRex.Services;

namespace ZalveRex.ViewModels;

/// <summary>
/// The Settings screen: business contact, selling rules and tax status, the logo, this till's
/// receipt printer, sample products, the owner's phone link and remote access, the sales phones;
/// and the panels for tills, backup, fiscal invoices and mobile money.
/// </summary>
public sealed class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// _api serves the business, selling, logo, sample data and sales-phone calls; _phoneLink
    /// serves the owner's phone link and remote access.
    /// </summary>
    private readonly SettingsApiClient _api;
    private readonly PhoneLinkApiClient _phoneLink;
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Saving a name or a logo writes into this shared profile as well as into this view model.
    /// </summary>
    private readonly BusinessProfile _business;
    /// <summary>
    /// Read once when the view model is made. Printer changes stay in this object until
    /// SavePrinters writes it.
    /// </summary>
    private readonly PrinterSettings _printers = PrinterSettings.Load();

    private string _businessName = "";
    private string _phone = "";
    private string _town = "";
    private bool _stopSalesWhenOutOfStock;
    /// <summary>
    /// Starting values shown before the first load; ShowSelling replaces all of them.
    /// </summary>
    private bool _quotationsEnabled = true;
    private bool _customerCreditAllowed = true;
    private bool _cashiersMayReturn;
    /// <summary>
    /// Kept as text so the box can hold anything; SaveSellingAsync parses it and refuses what is
    /// not a whole number.
    /// </summary>
    private string _returnDays = "30";
    private string _taxStatus = TaxStatuses.NotSet;
    private string _barFocus = BarFocuses.Drinks;
    private string _sampleDataText = "";
    private string _phoneLinkText = "";
    private string _phoneAddress = "";
    /// <summary>
    /// Cleared after each successful remote access call, so the token does not stay in the box.
    /// </summary>
    private string _remoteAccessToken = "";
    private string _remoteAccessText = "";
    private bool _phoneSalesEnabled;
    private string _phoneSalesFrom = "";
    private string _phoneSalesTo = "";
    private string _phoneSalesRadius = "";
    private string _phoneSalesPriceHours = "";
    private string _phoneSalesText = "";
    private BackupSettingsViewModel? _backup;
    private FiscalViewModel? _fiscal;
    private MobileMoneySettingsViewModel? _mobileMoney;

    public SettingsViewModel(SettingsApiClient api, PhoneLinkApiClient phoneLink, IDialogService dialogs, BusinessProfile business)
    {
        _api = api;
        _phoneLink = phoneLink;
        _dialogs = dialogs;
        _business = business;
        RefreshCommand = new RelayCommand(async _ => await LoadAsync());
        SaveBusinessCommand = new RelayCommand(async _ => await SaveBusinessAsync());
        SaveSellingCommand = new RelayCommand(async _ => await SaveSellingAsync());
        ChooseLogoCommand = new RelayCommand(async _ => await ChooseLogoAsync());
        RemoveLogoCommand = new RelayCommand(async _ => await RemoveLogoAsync());
        SavePrintersCommand = new RelayCommand(_ => SavePrinters());
        AddSampleDataCommand = new RelayCommand(async _ => await SampleDataAsync(true));
        RemoveSampleDataCommand = new RelayCommand(async _ => await SampleDataAsync(false));
        LinkPhoneCommand = new RelayCommand(async _ => await LinkPhoneAsync());
        // The parameter is the clicked row; anything that is not a LinkedPhoneDto is ignored
        // without a message.
        RemovePhoneCommand = new RelayCommand(async p => { if (p is LinkedPhoneDto phone) await RemovePhoneAsync(phone); });
        SavePhoneAddressCommand = new RelayCommand(async _ => await SavePhoneAddressAsync());
        // The token and address are read and trimmed when the command runs, not when it is made.
        TurnOnRemoteAccessCommand = new RelayCommand(async _ => await RemoteAccessAsync(() => _phoneLink.TurnOnRemoteAccessAsync(RemoteAccessToken.Trim(), PhoneAddress.Trim())));
        RemoteAccessFromDaltanoCommand = new RelayCommand(async _ => await RemoteAccessAsync(() => _phoneLink.RemoteAccessFromDaltanoAsync()));
        TurnOffRemoteAccessCommand = new RelayCommand(async _ => await TurnOffRemoteAccessAsync());
        PairSalesPhoneCommand = new RelayCommand(async _ => await PairSalesPhoneAsync());
        SavePhoneSalesCommand = new RelayCommand(async _ => await SavePhoneSalesAsync());
        RenameSalesPhoneCommand = new RelayCommand(async p => { if (p is SalesPhoneDto phone) await RenameSalesPhoneAsync(phone); });
        ToggleSalesPhoneCommand = new RelayCommand(async p => { if (p is SalesPhoneDto phone) await ToggleSalesPhoneAsync(phone); });
        RemoveSalesPhoneCommand = new RelayCommand(async p => { if (p is SalesPhoneDto phone) await RemoveSalesPhoneAsync(phone); });
    }

    // The panels, made by App beside this one.
    public TillsSettingsViewModel? Tills { get; init; }
    /// <summary>
    /// Backup, Fiscal and MobileMoney raise a change because they can be set after construction;
    /// Tills can only be set at creation.
    /// </summary>
    public BackupSettingsViewModel? Backup { get => _backup; set => SetField(ref _backup, value); }
    public FiscalViewModel? Fiscal { get => _fiscal; set => SetField(ref _fiscal, value); }
    public MobileMoneySettingsViewModel? MobileMoney { get => _mobileMoney; set => SetField(ref _mobileMoney, value); }

    public ICommand RefreshCommand { get; }
    public ICommand SaveBusinessCommand { get; }
    public ICommand SaveSellingCommand { get; }
    public ICommand ChooseLogoCommand { get; }
    public ICommand RemoveLogoCommand { get; }
    public ICommand SavePrintersCommand { get; }
    public ICommand AddSampleDataCommand { get; }
    public ICommand RemoveSampleDataCommand { get; }
    public ICommand LinkPhoneCommand { get; }
    public ICommand RemovePhoneCommand { get; }
    public ICommand SavePhoneAddressCommand { get; }
    public ICommand TurnOnRemoteAccessCommand { get; }
    public ICommand RemoteAccessFromDaltanoCommand { get; }
    public ICommand TurnOffRemoteAccessCommand { get; }
    public ICommand PairSalesPhoneCommand { get; }
    public ICommand SavePhoneSalesCommand { get; }
    public ICommand RenameSalesPhoneCommand { get; }
    public ICommand ToggleSalesPhoneCommand { get; }
    public ICommand RemoveSalesPhoneCommand { get; }

    public string BusinessType => _business.BusinessType;
    /// <summary>
    /// Also decides whether BarFocus is sent when the selling rules are saved.
    /// </summary>
    public bool IsBar => _business.BusinessType == "BarRestaurant";

    // ----- Business contact -----
    public string BusinessName { get => _businessName; set => SetField(ref _businessName, value ?? ""); }
    public string Phone { get => _phone; set => SetField(ref _phone, value ?? ""); }
    public string Town { get => _town; set => SetField(ref _town, value ?? ""); }

    // ----- Selling -----
    public bool StopSalesWhenOutOfStock { get => _stopSalesWhenOutOfStock; set => SetField(ref _stopSalesWhenOutOfStock, value); }
    public bool QuotationsEnabled { get => _quotationsEnabled; set => SetField(ref _quotationsEnabled, value); }
    public bool CustomerCreditAllowed { get => _customerCreditAllowed; set => SetField(ref _customerCreditAllowed, value); }
    public bool CashiersMayReturn { get => _cashiersMayReturn; set => SetField(ref _cashiersMayReturn, value); }
    public string ReturnDays { get => _returnDays; set => SetField(ref _returnDays, value ?? ""); }
    public IReadOnlyList<PickListItem> TaxStatusChoices { get; } =
        TaxStatuses.Choices.Select(c => new PickListItem(c.Value, c.Label)).ToList();
    /// <summary>The tax status value (SelectedValuePath="Value" over TaxStatusChoices).</summary>
    public string TaxStatus { get => _taxStatus; set => SetField(ref _taxStatus, value ?? TaxStatuses.NotSet); }
    public IReadOnlyList<PickListItem> BarFocusChoices { get; } =
        BarFocuses.Choices.Select(c => new PickListItem(c.Value, c.Label)).ToList();
    /// <summary>
    /// A null from the binding falls back to Drinks, so the value is never null.
    /// </summary>
    public string BarFocus { get => _barFocus; set => SetField(ref _barFocus, value ?? BarFocuses.Drinks); }

    // ----- Logo -----
    public bool HasLogo => _business.Logo is { Length: > 0 };
    /// <summary>
    /// A new bitmap is built from the bytes each time Logo is read; an empty byte array counts as
    /// no logo.
    /// </summary>
    public System.Windows.Media.Imaging.BitmapImage? Logo => HasLogo ? ImageTools.ToBitmap(_business.Logo!) : null;

    // ----- This till's printers (kept on this computer) -----
    public ObservableCollection<string> Printers { get; } = [];
    /// <summary>
    /// These setters raise a change on every set, even when the value is the same, and never save
    /// by themselves.
    /// </summary>
    public string? ReceiptPrinter { get => _printers.ReceiptPrinter; set { _printers.ReceiptPrinter = value; OnPropertyChanged(); } }
    public string? BarPrinter { get => _printers.BarPrinter; set { _printers.BarPrinter = value; OnPropertyChanged(); } }
    public string? KitchenPrinter { get => _printers.KitchenPrinter; set { _printers.KitchenPrinter = value; OnPropertyChanged(); } }
    public bool AutoPrintReceipt { get => _printers.AutoPrintReceipt; set { _printers.AutoPrintReceipt = value; OnPropertyChanged(); } }
    public bool OpenDrawerOnCash { get => _printers.OpenDrawerOnCash; set { _printers.OpenDrawerOnCash = value; OnPropertyChanged(); } }
    public int PaperWidthMm { get => _printers.PaperWidthMm; set { _printers.PaperWidthMm = value; OnPropertyChanged(); } }

    // ----- Sample products -----
    public string SampleDataText { get => _sampleDataText; private set => SetField(ref _sampleDataText, value); }

    // ----- The owner's phone -----
    public ObservableCollection<LinkedPhoneDto> LinkedPhones { get; } = [];
    public string PhoneLinkText { get => _phoneLinkText; private set => SetField(ref _phoneLinkText, value); }
    /// <summary>The https address phones reach this computer at.</summary>
    public string PhoneAddress { get => _phoneAddress; set => SetField(ref _phoneAddress, value ?? ""); }
    /// <summary>The remote access program's (cloudflared) tunnel token, typed by hand.</summary>
    public string RemoteAccessToken { get => _remoteAccessToken; set => SetField(ref _remoteAccessToken, value ?? ""); }
    public string RemoteAccessText { get => _remoteAccessText; private set => SetField(ref _remoteAccessText, value); }

    // ----- Sales phones (staff selling from their phones) -----
    public ObservableCollection<SalesPhoneDto> SalesPhones { get; } = [];
    public ObservableCollection<string> PhoneSalesToCheck { get; } = [];
    public string PhoneSalesText { get => _phoneSalesText; private set => SetField(ref _phoneSalesText, value); }
    public bool PhoneSalesEnabled { get => _phoneSalesEnabled; set => SetField(ref _phoneSalesEnabled, value); }
    /// <summary>Selling hours as HH:mm.</summary>
    public string PhoneSalesFrom { get => _phoneSalesFrom; set => SetField(ref _phoneSalesFrom, value ?? ""); }
    public string PhoneSalesTo { get => _phoneSalesTo; set => SetField(ref _phoneSalesTo, value ?? ""); }
    public string PhoneSalesRadius { get => _phoneSalesRadius; set => SetField(ref _phoneSalesRadius, value ?? ""); }
    public string PhoneSalesPriceHours { get => _phoneSalesPriceHours; set => SetField(ref _phoneSalesPriceHours, value ?? ""); }

    public async Task LoadAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        ShowStatus("Loading settings...");
        try
        {
            var contact = await _api.GetBusinessAsync();
            // The server's name wins; only when it is null does the profile's name fill in.
            BusinessName = contact.BusinessName ?? _business.Name;
            Phone = contact.Phone ?? "";
            Town = contact.Town ?? "";

            // A failure here goes to the outer catch, so the later sections and the printer list
            // are skipped for this load.
            ShowSelling(await _api.GetSellingAsync());

            try
            {
                var sample = await _api.GetSampleDataAsync();
                // For 12 products with 3 hidden this reads "12 sample products (3 hidden).".
                SampleDataText = sample.Products == 0
                    ? "No sample products."
                    : $"{sample.Products} sample products ({sample.Hidden} hidden).";
            }
            catch (Exception) { SampleDataText = ""; }

            try
            {
                var link = await _phoneLink.GetAsync();
                // Cleared only after the call returns, so on a failure the old list stays while
                // the text is blanked.
                LinkedPhones.Clear();
                foreach (var phone in link.Phones) LinkedPhones.Add(phone);
                PhoneLinkText = link.Phones.Count == 0
                    ? "No phone linked yet."
                    : $"{link.Phones.Count} phone(s) linked. The phone reaches this computer at {link.PhoneAddress}.";
            }
            catch (Exception) { PhoneLinkText = ""; }

            try { ShowRemoteAccess(await _phoneLink.GetRemoteAccessAsync()); }
            catch (Exception) { RemoteAccessText = ""; }

            try { ShowPhoneSales(await _api.GetPhoneSalesAsync()); }
            catch (Exception) { PhoneSalesText = ""; }

            // Print queues are listed only while the list is empty; later refreshes keep the first
            // list.
            if (Printers.Count == 0)
            {
                try
                {
                    // If listing fails the list stays empty, so the next load tries again.
                    foreach (var queue in new System.Printing.LocalPrintServer().GetPrintQueues())
                        Printers.Add(queue.FullName);
                }
                catch (Exception) { /* no printers to list */ }
            }
            // Clears the loading message when everything above succeeded.
            ShowStatus("");
        }
        catch (Exception ex)
        {
            ShowError("Could not load the settings. " + Describe(ex));
        }
        finally
        {
            IsBusy = false;
        }

        // The panels load beside this one; each shows its own problems.
        if (Tills is not null) await Tills.LoadAsync();
        // Each panel is awaited in turn, after IsBusy is cleared; they load even when this
        // screen's own load failed, but not when LoadAsync returned early because it was busy.
        if (Backup is not null) await Backup.LoadAsync();
        if (MobileMoney is not null) await MobileMoney.LoadAsync();
        if (Fiscal is not null) await Fiscal.LoadAsync();
    }

    private void ShowSelling(SellingSettingsDto selling)
    {
        StopSalesWhenOutOfStock = selling.StopSalesWhenOutOfStock;
        QuotationsEnabled = selling.QuotationsEnabled;
        CustomerCreditAllowed = selling.CustomerCreditAllowed;
        CashiersMayReturn = selling.CashiersMayReturn;
        // The whole number becomes text for the box; SaveSellingAsync parses it back.
        ReturnDays = selling.ReturnDays.ToString();
        TaxStatus = selling.TaxStatus;
        BarFocus = selling.BarFocus;
    }

    private async Task SaveBusinessAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            // A blank business name is sent as null; phone and town are sent trimmed, even when
            // empty.
            var saved = await _api.SaveBusinessAsync(Phone.Trim(), Town.Trim(),
                string.IsNullOrWhiteSpace(BusinessName) ? null : BusinessName.Trim());
            // The profile's name changes only when the server answers with a non-blank one.
            if (!string.IsNullOrWhiteSpace(saved.BusinessName)) _business.Name = saved.BusinessName;
            ShowStatus("Business details saved.");
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
        finally { IsBusy = false; }
    }

    private async Task SaveSellingAsync()
    {
        if (IsBusy) return;
        // Checked before IsBusy is set. "30" gives 30; "thirty" or "30 days" shows the error and
        // nothing is sent.
        if (!int.TryParse(ReturnDays.Trim(), out var days))
        {
            ShowError("Type the number of days a sale may be returned, e.g. 30.");
            return;
        }
        IsBusy = true;
        try
        {
            var saved = await _api.SaveSellingAsync(StopSalesWhenOutOfStock, QuotationsEnabled,
                CustomerCreditAllowed, CashiersMayReturn, days, TaxStatus, IsBar ? BarFocus : null);
            ShowSelling(saved);
            // The till follows the saved rules straight away.
            BusinessRules.QuotationsEnabled = saved.QuotationsEnabled;
            // Only these four saved values are copied to BusinessRules; the stock, return and
            // cashier-return rules are not copied here.
            BusinessRules.CustomerCreditAllowed = saved.CustomerCreditAllowed;
            BusinessRules.TaxStatus = saved.TaxStatus;
            BusinessRules.BarFocus = saved.BarFocus;
            // A message from the server takes the place of the plain confirmation.
            ShowStatus(string.IsNullOrEmpty(saved.Message) ? "Selling settings saved." : saved.Message);
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
        finally { IsBusy = false; }
    }

    private async Task ChooseLogoAsync()
    {
        // Null means the picker was cancelled.
        var path = _dialogs.PickImageFile("Choose the business logo");
        if (path is null) return;
        try
        {
            var bytes = await File.ReadAllBytesAsync(path);
            // Decodes the bytes before anything is uploaded; if this throws, the catch reports it
            // and the server and profile keep the old logo.
            ImageTools.ToBitmap(bytes);
            await _api.UploadLogoAsync(bytes);
            // The profile is changed only after the upload succeeded.
            _business.Logo = bytes;
            OnPropertyChanged(nameof(HasLogo));
            OnPropertyChanged(nameof(Logo));
            ShowStatus("Logo saved. Receipts and invoices carry it from now on.");
        }
        catch (Exception ex) { ShowError("The logo was not saved. " + Describe(ex)); }
    }

    private async Task RemoveLogoAsync()
    {
        // Nothing happens when there is no logo or the owner answers no.
        if (!HasLogo || !_dialogs.Confirm("Remove the logo?", "Logo")) return;
        try
        {
            await _api.DeleteLogoAsync();
            _business.Logo = null;
            OnPropertyChanged(nameof(HasLogo));
            OnPropertyChanged(nameof(Logo));
            ShowStatus("Logo removed.");
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
    }

    private void SavePrinters()
    {
        try
        {
            // Saved on this computer only; no server call. The error shows ex.Message instead of
            // Describe.
            _printers.Save();
            ShowStatus("Printers saved for this computer.");
        }
        catch (Exception ex) { ShowError("The printers were not saved. " + ex.Message); }
    }

    private async Task SampleDataAsync(bool add)
    {
        if (IsBusy) return;
        // Only removing asks first; adding runs at once.
        if (!add && !_dialogs.Confirm("Remove the sample products? Those already sold are hidden instead.", "Sample products")) return;
        IsBusy = true;
        try
        {
            var result = add ? await _api.AddSampleDataAsync() : await _api.RemoveSampleDataAsync();
            // Reset before LoadAsync, which returns at once while IsBusy is true.
            IsBusy = false;
            await LoadAsync();
            // Shown after the reload, because LoadAsync ends by clearing the status.
            ShowStatus(result.Message);
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
        finally { IsBusy = false; }
    }

    private async Task LinkPhoneAsync()
    {
        try
        {
            var link = await _phoneLink.CreateAsync();
            // This code shows link.QrText, while the sales-phone pairing below shows the pairing
            // code itself.
            _dialogs.ShowQr("Link your phone",
                "Open the ZalveRex app on your phone and scan this code, or type the code " + link.Code + ".",
                link.QrText,
                $"The code works until {link.ExpiresAt.ToLocalTime():HH:mm}.");
            // Reloads once the dialog call returns.
            await LoadAsync();
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
    }

    private async Task RemovePhoneAsync(LinkedPhoneDto phone)
    {
        if (!_dialogs.Confirm($"Remove {phone.DeviceName}? It has to be linked again.", "Phones")) return;
        try
        {
            await _phoneLink.RemovePhoneAsync(phone.Id);
            await LoadAsync();
            ShowStatus(phone.DeviceName + " removed.");
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
    }

    private void ShowRemoteAccess(RemoteAccessDto remote)
    {
        // Every reload puts the server's address into the box, so an address typed but not saved
        // is lost on any reload.
        RemoteAccessText = remote.Message;
        PhoneAddress = remote.PhoneAddress;
    }

    private async Task SavePhoneAddressAsync()
    {
        try
        {
            await _phoneLink.SaveAddressAsync(PhoneAddress.Trim());
            await LoadAsync();
            ShowStatus("Phone address saved.");
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
    }

    /// <summary>Turn on (by hand or through Daltano) or off; each answers the new state.</summary>
    private async Task RemoteAccessAsync(Func<Task<RemoteAccessDto>> call)
    {
        try
        {
            var remote = await call();
            // Only cleared after a successful call; after a failure the token stays for another
            // try.
            RemoteAccessToken = "";
            await LoadAsync();
            // Shown after the reload, because LoadAsync clears the status.
            ShowStatus(remote.Message);
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
    }

    private async Task TurnOffRemoteAccessAsync()
    {
        // Only turning off asks first; both ways of turning on run at once.
        if (!_dialogs.Confirm("Turn remote access off? Phones no longer reach this computer over the internet, and the phone address is cleared.", "Remote access")) return;
        await RemoteAccessAsync(() => _phoneLink.TurnOffRemoteAccessAsync());
    }

    private void ShowPhoneSales(PhoneSalesOverviewDto overview)
    {
        // Radius and price hours are shown as text and parsed back in SavePhoneSalesAsync.
        PhoneSalesEnabled = overview.Settings.Enabled;
        PhoneSalesFrom = overview.Settings.From;
        PhoneSalesTo = overview.Settings.To;
        PhoneSalesRadius = overview.Settings.RadiusMetres.ToString();
        PhoneSalesPriceHours = overview.Settings.PriceHours.ToString();
        SalesPhones.Clear();
        foreach (var phone in overview.Phones) SalesPhones.Add(phone);
        PhoneSalesToCheck.Clear();
        // Each sale becomes one line such as "No. 41 (phone receipt 7) · Front phone · 3 Mar 14:05
        // · K 120.00 · " followed by its flags; the served-by part appears only when ServedBy is
        // not null.
        foreach (var sale in overview.ToCheck)
            PhoneSalesToCheck.Add($"No. {sale.Number} (phone receipt {sale.PhoneReceipt})  ·  {sale.PhoneName}"
                + (sale.ServedBy is { } by ? $"  ·  {by}" : "")
                + $"  ·  {sale.CreatedAt.ToLocalTime():d MMM HH:mm}  ·  K {sale.Total:N2}  ·  {sale.Flags}");
        // With 3 sales worth 450 and nothing to check this reads "Today: 3 phone sale(s), K
        // 450.00. No phone sales to check."
        PhoneSalesText = $"Today: {overview.SalesToday} phone sale(s), K {overview.TotalToday:N2}. "
            + (overview.ToCheck.Count == 0 ? "No phone sales to check." : $"{overview.ToCheck.Count} phone sale(s) to check:");
    }

    private async Task PairSalesPhoneAsync()
    {
        try
        {
            // The pairing code itself is the QR content and is also typed by hand.
            var pairing = await _api.CreatePhonePairingAsync();
            _dialogs.ShowQr("Pair a sales phone",
                "Inside the shop, with Location on, open the ZalveRex app on the staff phone and scan this code, or type the code " + pairing.Code + ".",
                pairing.Code,
                $"The code works until {pairing.ExpiresAt.ToLocalTime():HH:mm}. Where the phone is paired is the centre of its selling area.");
            await LoadAsync();
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
    }

    private async Task SavePhoneSalesAsync()
    {
        if (IsBusy) return;
        // Both must be whole numbers: "300" and "24" pass, "300 m" or "1.5" fail. From and To are
        // not checked here.
        if (!int.TryParse(PhoneSalesRadius.Trim(), out var radius) || !int.TryParse(PhoneSalesPriceHours.Trim(), out var hours))
        {
            ShowError("Type the area in metres and the price hours as whole numbers, e.g. 300 and 24.");
            return;
        }
        IsBusy = true;
        try
        {
            // Shows the server's answer, not the typed values, so whatever the server stores is
            // what appears.
            ShowPhoneSales(await _api.SavePhoneSalesAsync(
                new PhoneSalesSettingsDto(PhoneSalesEnabled, PhoneSalesFrom.Trim(), PhoneSalesTo.Trim(), radius, hours)));
            ShowStatus("Phone sales settings saved.");
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
        finally { IsBusy = false; }
    }

    /// <summary>A change to one phone; each answers the whole overview.</summary>
    private async Task SalesPhoneAsync(Func<Task<PhoneSalesOverviewDto>> call, string? done = null)
    {
        try
        {
            // Redraws only the sales-phone section from the returned overview; the rest of the
            // screen is not reloaded and IsBusy is not used.
            ShowPhoneSales(await call());
            if (done is not null) ShowStatus(done);
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
    }

    private async Task RenameSalesPhoneAsync(SalesPhoneDto phone)
    {
        // Null means the dialog was cancelled, and nothing is sent.
        var name = _dialogs.AskText("Rename phone", "The phone's name:", phone.Name, required: true, okText: "Rename");
        if (name is null) return;
        // No message is passed, so a rename leaves the status as it was.
        await SalesPhoneAsync(() => _api.RenameSalesPhoneAsync(phone.Id, name.Trim()));
    }

    private Task ToggleSalesPhoneAsync(SalesPhoneDto phone) =>
        SalesPhoneAsync(() => _api.SetSalesPhoneActiveAsync(phone.Id, !phone.IsActive),
            phone.Name + (phone.IsActive ? " switched off." : " switched on."));

    private async Task RemoveSalesPhoneAsync(SalesPhoneDto phone)
    {
        // Nothing is sent unless the owner confirms.
        if (!_dialogs.Confirm($"Remove {phone.Name}? It has to be paired again to sell.", "Sales phones")) return;
        await SalesPhoneAsync(() => _api.RemoveSalesPhoneAsync(phone.Id), phone.Name + " removed.");
    }
}
