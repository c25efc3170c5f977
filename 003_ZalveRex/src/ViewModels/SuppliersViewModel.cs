/*
 * Backs the Suppliers page: searching loads the supplier list from the suppliers API, and choosing
 * a supplier copies it into the editable form fields and loads that supplier's purchases. Saving
 * sends either a create or an update, depending on whether `_editingSupplier` is set, then reloads
 * the list and selects the saved supplier. `_editingSupplier` is the shared state that decides
 * between create and update and feeds the title, button text and balance, so it is changed only
 * through `SetEditing`. `IsBusy` keeps `LoadAsync` and `SaveAsync` from overlapping. A payment
 * runs through a dialog, reloads the list on success and opens a receipt preview.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using ZalveRex.Services;
using ZalveRex.Commands;
using System.Windows.Input;

namespace ZalveRex.ViewModels;

/// <summary>
/// The Suppliers page - the people we owe money to. The supplier list, the
/// selected supplier's details (which double as the add / edit form), that
/// supplier's purchases, and a Pay button for settling what we owe.
/// </summary>
public sealed class SuppliersViewModel : ViewModelBase
{
    private readonly SuppliersApiClient _suppliersApi;
    private readonly PurchasesApiClient _purchasesApi;
    private readonly IDialogService _dialogs;
    private readonly BusinessProfile _business;
    private SupplierDto? _selectedSupplier;
    /// <summary>
    /// `_selectedSupplier` is the list selection, while `_editingSupplier` is the supplier the form
    /// is bound to save over; `Fill` sets both together, and `StartNew` clears both.
    /// </summary>
    private SupplierDto? _editingSupplier;
    private string _searchText = "";
    /// <summary>
    /// Form values are kept as strings so text boxes bind to them directly; only the credit limit
    /// is converted, and only when saving.
    /// </summary>
    private string _formName = "", _formContactName = "", _formPhone = "", _formMobile = "", _formEmail = "";
    private string _formAddressLine1 = "", _formAddressLine2 = "", _formTownship = "", _formCity = "", _formCountry = "";
    private string _formCreditLimit = "", _formNotes = "";
    private bool _formIsActive = true;

    public SuppliersViewModel(
        SuppliersApiClient suppliersApi,
        PurchasesApiClient purchasesApi,
        IDialogService dialogs,
        BusinessProfile business,
        ShopSession shopSession)
    {
        ShopSession = shopSession;
        _suppliersApi = suppliersApi;
        _purchasesApi = purchasesApi;
        _dialogs = dialogs;
        _business = business;
        SearchCommand = new RelayCommand(async _ => await LoadAsync());
        NewSupplierCommand = new RelayCommand(_ => StartNew());
        SaveCommand = new RelayCommand(async _ => await SaveAsync());
        MakePaymentCommand = new RelayCommand(async _ => await MakePaymentAsync());

        // Only a `PurchaseSummaryDto` parameter raises the event; any other parameter is ignored.
        OpenPurchaseCommand = new RelayCommand(p =>
        {
            if (p is PurchaseSummaryDto summary) OpenPurchaseRequested?.Invoke(summary.Id);
        });
    }

    /// <summary>Some purchase was clicked - the view switches to Purchases and
    /// shows it there.</summary>
    public event Action<Guid>? OpenPurchaseRequested;

    public ShopSession ShopSession { get; }

    public ObservableCollection<SupplierDto> Suppliers { get; } = new();
    public ObservableCollection<PurchaseSummaryDto> Purchases { get; } = new();

    public ICommand SearchCommand { get; }
    public ICommand NewSupplierCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand MakePaymentCommand { get; }
    public ICommand OpenPurchaseCommand { get; }

    public string SearchText
    {
        get => _searchText;
        set => SetField(ref _searchText, value);
    }

    public SupplierDto? SelectedSupplier
    {
        get => _selectedSupplier;
        set
        {
            // `SetField` reports whether the value changed, so setting the same supplier again
            // neither refills the form nor reloads purchases.
            if (!SetField(ref _selectedSupplier, value))
            {
                return;
            }

            // A null selection leaves the form text as it is, but the purchases list below is
            // still cleared.
            if (value is not null)
            {
                Fill(value);
            }

            // Not awaited; `LoadPurchasesAsync` catches and reports its own errors.
            _ = LoadPurchasesAsync();
        }
    }

    // true while the form holds a supplier that already exists.
    public bool IsEditing => _editingSupplier is not null;
    /// <summary>
    /// The `!` is covered by `IsEditing`, which is true only when `_editingSupplier` is not null.
    /// </summary>
    public string FormTitle => IsEditing ? _editingSupplier!.Name : "Add supplier";
    public string SaveButtonText => IsEditing ? "Save changes" : "Add supplier";

    /// <summary>What this supplier is owed - read off the list, nothing is posted here.</summary>
    public decimal FormBalance => _editingSupplier?.Balance ?? 0;

    public string FormName { get => _formName; set => SetField(ref _formName, value); }
    public string FormContactName { get => _formContactName; set => SetField(ref _formContactName, value); }
    public string FormPhone { get => _formPhone; set => SetField(ref _formPhone, value); }
    public string FormMobile { get => _formMobile; set => SetField(ref _formMobile, value); }
    public string FormEmail { get => _formEmail; set => SetField(ref _formEmail, value); }
    public string FormAddressLine1 { get => _formAddressLine1; set => SetField(ref _formAddressLine1, value); }
    public string FormAddressLine2 { get => _formAddressLine2; set => SetField(ref _formAddressLine2, value); }
    public string FormTownship { get => _formTownship; set => SetField(ref _formTownship, value); }
    public string FormCity { get => _formCity; set => SetField(ref _formCity, value); }
    public string FormCountry { get => _formCountry; set => SetField(ref _formCountry, value); }
    public string FormCreditLimit { get => _formCreditLimit; set => SetField(ref _formCreditLimit, value); }
    public string FormNotes { get => _formNotes; set => SetField(ref _formNotes, value); }
    public bool FormIsActive { get => _formIsActive; set => SetField(ref _formIsActive, value); }

    public async Task LoadAsync()
    {
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        ShowStatus("Loading suppliers...");
        try
        {
            // The Id is kept because the reload replaces every item with a new object; reselecting
            // by Id swaps in the new copy, which refills the form. If the supplier no longer
            // matches the search, the selection becomes null and its purchases are cleared.
            var selectedId = SelectedSupplier?.Id;
            var result = await _suppliersApi.GetSuppliersAsync(SearchText);
            Suppliers.Clear();
            foreach (var supplier in result)
            {
                Suppliers.Add(supplier);
            }

            if (selectedId is not null)
            {
                SelectedSupplier = Suppliers.FirstOrDefault(s => s.Id == selectedId);   // drop the stale copy
            }

            // For example, balances of 120.50 and 79.50 give "2 suppliers. We owe: K 200.00."; the
            // N2 format follows the current culture.
            ShowStatus($"{result.Count} suppliers. We owe: K {result.Sum(s => s.Balance):N2}.");
        }
        catch (Exception ex)
        {
            ShowError("Could not load suppliers. " + Describe(ex));
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadPurchasesAsync()
    {
        Purchases.Clear();
        if (SelectedSupplier is null)
        {
            return;
        }

        try
        {
            foreach (var purchase in await _purchasesApi.GetPurchasesAsync(supplierId: SelectedSupplier.Id))
            {
                Purchases.Add(purchase);
            }
        }
        catch (Exception ex)
        {
            ShowError("Could not load purchases. " + Describe(ex));
        }
    }

    // --- form ---------------------------------------------------------

    private void Fill(SupplierDto supplier)
    {
        SetEditing(supplier);
        FormName = supplier.Name;
        FormContactName = supplier.ContactName ?? "";
        FormPhone = supplier.Phone ?? "";
        FormMobile = supplier.Mobile ?? "";
        FormEmail = supplier.Email ?? "";
        FormAddressLine1 = supplier.AddressLine1 ?? "";
        FormAddressLine2 = supplier.AddressLine2 ?? "";
        FormTownship = supplier.Township ?? "";
        FormCity = supplier.City ?? "";
        FormCountry = supplier.Country ?? "";
        // Formatted with the current culture so that `SaveAsync` can parse it back with the same
        // culture.
        FormCreditLimit = supplier.CreditLimit?.ToString("0.00", CultureInfo.CurrentCulture) ?? "";
        FormNotes = supplier.Notes ?? "";
        FormIsActive = supplier.IsActive;
    }

    private void StartNew()
    {
        // Clearing the editing state first makes the next save a create; setting the selection to
        // null then clears purchases without calling `Fill`.
        SetEditing(null);
        SelectedSupplier = null;
        FormName = "";
        FormContactName = "";
        FormPhone = "";
        FormMobile = "";
        FormEmail = "";
        FormAddressLine1 = "";
        FormAddressLine2 = "";
        FormTownship = "";
        FormCity = "";
        FormCountry = "Zambia";
        FormCreditLimit = "";
        FormNotes = "";
        FormIsActive = true;
    }

    private async Task SaveAsync()
    {
        if (IsBusy)
        {
            return;
        }

        // Empty or whitespace means no credit limit, so null is sent. Text that does not parse,
        // such as "abc", stops here, before `IsBusy` is set or any API call is made. With an
        // English culture, "1,500.00" parses to 1500.00 because `NumberStyles.Number` allows
        // thousands separators.
        decimal? creditLimit = null;
        if (!string.IsNullOrWhiteSpace(FormCreditLimit))
        {
            if (!decimal.TryParse(FormCreditLimit, NumberStyles.Number, CultureInfo.CurrentCulture, out var parsed))
            {
                ShowError("Credit limit must be a number, or empty.");
                return;
            }

            creditLimit = parsed;
        }

        IsBusy = true;
        ShowStatus("Saving supplier...");
        try
        {
            var input = new SaveSupplierDto(
                FormName,
                FormContactName,
                FormPhone,
                FormMobile,
                FormEmail,
                FormAddressLine1,
                FormAddressLine2,
                FormTownship,
                FormCity,
                FormCountry,
                creditLimit,
                FormNotes,
                FormIsActive);

            // A null `_editingSupplier` means the form holds a new supplier.
            var saved = _editingSupplier is null
                ? await _suppliersApi.CreateSupplierAsync(input)
                : await _suppliersApi.UpdateSupplierAsync(_editingSupplier.Id, input);

            IsBusy = false; // LoadAsync sets it again and guards against re-entry
            await LoadAsync();
            // Selecting by the returned Id means a newly created supplier becomes selected, which
            // fills the form and switches it to editing mode. The next status line replaces the
            // count message `LoadAsync` just showed.
            SelectedSupplier = Suppliers.FirstOrDefault(s => s.Id == saved.Id);
            ShowStatus($"Saved \"{saved.Name}\".");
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

    // --- payment -------------------------------------------------------

    /// <summary>
    /// Settle what we owe this supplier.
    /// </summary>
    private async Task MakePaymentAsync()
    {
        // The dialog gets the selected supplier's Id, or null when nothing is selected.
        var choice = _dialogs.ShowAccountPayment(AccountPaymentViewModel.ForSupplier(_suppliersApi, SelectedSupplier?.Id));
        // The method returns unless the dialog gives back a pair; only the payment part is used.
        if (choice is not var (payment, _))
        {
            return;
        }

        // Reloading refreshes the balances after the payment. The status is set afterwards so it
        // replaces the load message.
        await LoadAsync();
        ShowStatus($"Paid {payment.PartyName} K {payment.Amount:N2} ({PaymentMethods.DisplayName(payment.Method)}). " +
                   $"We still owe K {payment.BalanceAfter:N2}.");

        // In the file name, spaces in the party name become hyphens and the time is local. For
        // example, "Acme Hardware" paid at 14:05 gives "Supplier-payment-Acme-Hardware-", then the
        // date, then "-1405.pdf".
        _dialogs.PreviewDocument(
            Documents.PaymentReceiptDocument.Create(_business, payment, 0m),
            "Payment - " + payment.PartyName,
            $"Supplier-payment-{payment.PartyName.Replace(' ', '-')}-{payment.At.ToLocalTime():yyyy-MM-dd-HHmm}.pdf");
    }

    /// <summary>
    /// `IsEditing`, `FormTitle`, `SaveButtonText` and `FormBalance` are computed from
    /// `_editingSupplier` and have no setters, so they are announced here for bound controls to
    /// re-read them.
    /// </summary>
    private void SetEditing(SupplierDto? supplier)
    {
        _editingSupplier = supplier;
        OnPropertyChanged(nameof(IsEditing));
        OnPropertyChanged(nameof(FormTitle));
        OnPropertyChanged(nameof(SaveButtonText));
        OnPropertyChanged(nameof(FormBalance));
    }
}
