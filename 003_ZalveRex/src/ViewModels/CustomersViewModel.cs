/*
 * Lists customers, keeps a form for adding or editing one, and records payments against the
 * selected customer's unpaid sales. Selecting a customer fills the form, marks it as the one being
 * edited and starts a background load of its unpaid sales. Saving and paying each call the API and
 * then reload the list through LoadAsync, which selects the same customer again by id. IsBusy
 * keeps these operations from overlapping, so each one clears it before calling LoadAsync, which
 * would otherwise return at once.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using ZalveRex.Commands;
using ZalveRex.Services;

namespace ZalveRex.ViewModels;

public sealed class CustomersViewModel : ViewModelBase
{
    private readonly CustomersApiClient _customersApi;
    private readonly SalesApiClient _salesApi;
    private CustomerDto? _selectedCustomer;
    private CustomerDto? _editingCustomer;
    private SaleSummaryDto? _selectedSale;
    private PaymentMethodOption _paymentMethod;
    private string _searchText = "";
    private string _formName = "";
    private string _formPhone = "";
    private string _formEmail = "";
    private string _formNotes = "";
    private bool _formIsActive = true;
    private string _paymentAmountText = "";
    private string _paymentReference = "";
    /// <summary>
    /// Each unpaid-sales load takes the next number from this counter, and a load drops its result
    /// if a newer load has started while it waited.
    /// </summary>
    private int _unpaidSalesLoad;

    public CustomersViewModel(CustomersApiClient customersApi, SalesApiClient salesApi)
    {
        _customersApi = customersApi;
        _salesApi = salesApi;

        PaymentMethodOptions =
        [
            new PaymentMethodOption("Cash", "Cash"),
            new PaymentMethodOption("MobileMoney", "Mobile money"),
            new PaymentMethodOption("Card", "Card")
        ];
        // Payments default to the first option, and the PaymentMethod setter falls back to that
        // same option when it is given null.
        _paymentMethod = PaymentMethodOptions[0];

        SearchCommand = new RelayCommand(async _ => await LoadAsync());
        NewCustomerCommand = new RelayCommand(_ => StartNew());
        SaveCommand = new RelayCommand(async _ => await SaveAsync());
        RecordPaymentCommand = new RelayCommand(async _ => await RecordPaymentAsync());
    }

    public ObservableCollection<CustomerDto> Customers { get; } = [];
    public ObservableCollection<SaleSummaryDto> UnpaidSales { get; } = [];
    public PaymentMethodOption[] PaymentMethodOptions { get; }

    public ICommand SearchCommand { get; }
    public ICommand NewCustomerCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand RecordPaymentCommand { get; }

    public string SearchText { get => _searchText; set => SetField(ref _searchText, value); }

    public CustomerDto? SelectedCustomer
    {
        get => _selectedCustomer;
        set
        {
            // Nothing more happens unless the value really changes. On null the form keeps its
            // contents, but the unpaid list is still emptied by LoadUnpaidSalesAsync.
            if (!SetField(ref _selectedCustomer, value)) return;
            if (value != null)
            {
                SetEditing(value);
                FormName = value.Name;
                FormPhone = value.Phone ?? "";
                FormEmail = value.Email ?? "";
                FormNotes = value.Notes ?? "";
                FormIsActive = value.IsActive;
            }
            // Not awaited; LoadUnpaidSalesAsync catches and shows its own errors.
            _ = LoadUnpaidSalesAsync();
        }
    }

    public bool IsEditing => _editingCustomer != null;
    public string FormTitle => IsEditing ? "Edit customer" : "Add customer";
    public string SaveButtonText => IsEditing ? "Save changes" : "Add customer";

    public string FormName { get => _formName; set => SetField(ref _formName, value); }
    public string FormPhone { get => _formPhone; set => SetField(ref _formPhone, value); }
    public string FormEmail { get => _formEmail; set => SetField(ref _formEmail, value); }
    public string FormNotes { get => _formNotes; set => SetField(ref _formNotes, value); }
    public bool FormIsActive { get => _formIsActive; set => SetField(ref _formIsActive, value); }

    public SaleSummaryDto? SelectedSale
    {
        get => _selectedSale;
        // Fills the amount with the sale's full balance in the current culture, so 125.5 shows as
        // "125.50". RecordPaymentAsync parses it back with the same culture.
        set { if (SetField(ref _selectedSale, value) && value != null) PaymentAmountText = value.Balance.ToString("0.00", CultureInfo.CurrentCulture); }
    }

    public PaymentMethodOption PaymentMethod { get => _paymentMethod; set => SetField(ref _paymentMethod, value ?? PaymentMethodOptions[0]); }
    public string PaymentAmountText { get => _paymentAmountText; set => SetField(ref _paymentAmountText, value); }
    public string PaymentReference { get => _paymentReference; set => SetField(ref _paymentReference, value); }

    public async Task LoadAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        ShowStatus("Loading customers...");

        try
        {
            // Only the id is kept because the list is rebuilt. Selecting again through the setter
            // refills the form and reloads unpaid sales, and the selection becomes null if the
            // customer no longer matches the search.
            var selectedId = SelectedCustomer?.Id;
            var customers = await _customersApi.GetCustomersAsync(SearchText);
            Customers.Clear();
            foreach (var customer in customers) Customers.Add(customer);

            if (selectedId.HasValue)
            {
                SelectedCustomer = Customers.FirstOrDefault(c => c.Id == selectedId.Value);
            }

            // Sums only the customers this search returned, not every customer.
            var owed = customers.Sum(c => c.Balance);
            ShowStatus($"{customers.Count} customers. Total owed: K {owed:N2}.");
        }
        catch (Exception ex)
        {
            ShowError("Could not load customers. " + Describe(ex));
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadUnpaidSalesAsync()
    {
        var load = ++_unpaidSalesLoad;
        // The list is cleared before the null check, so removing the selection also empties it.
        UnpaidSales.Clear();
        if (SelectedCustomer == null) return;

        try
        {
            var sales = await _salesApi.GetSalesAsync(SelectedCustomer.Id, true);
            // If the selection changed during the call, a newer load exists and this result is
            // dropped. For example, load 3 returning after load 4 has begun adds nothing.
            if (load != _unpaidSalesLoad) return;
            foreach (var sale in sales) UnpaidSales.Add(sale);
        }
        catch (Exception ex)
        {
            ShowError("Could not load unpaid sales. " + Describe(ex));
        }
    }

    private void StartNew()
    {
        // A null selection leaves the form alone, so the fields are reset one by one after editing
        // is cleared.
        SetEditing(null);
        SelectedCustomer = null;
        FormName = "";
        FormPhone = "";
        FormEmail = "";
        FormNotes = "";
        FormIsActive = true;
    }

    private async Task SaveAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        ShowStatus("Saving customer...");

        try
        {
            var dto = new SaveCustomerDto(FormName, FormPhone, FormEmail, FormNotes, FormIsActive);
            // A customer in the form means an update of that id; otherwise a new customer is
            // created.
            var saved = _editingCustomer is { } editing
                ? await _customersApi.UpdateCustomerAsync(editing.Id, dto)
                : await _customersApi.CreateCustomerAsync(dto);

            // LoadAsync returns at once while IsBusy is true, so the flag must drop before the
            // reload. The finally block clears it again on failure.
            IsBusy = false;
            await LoadAsync();
            // Selects the saved customer so a newly added one becomes the customer being edited.
            SelectedCustomer = Customers.FirstOrDefault(c => c.Id == saved.Id);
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

    private async Task RecordPaymentAsync()
    {
        if (IsBusy) return;
        if (SelectedSale == null)
        {
            ShowError("Select an unpaid sale to pay.");
            return;
        }

        // Empty or non-numeric text stops here; the amount is not checked against the balance in
        // this method.
        if (!decimal.TryParse(PaymentAmountText, NumberStyles.Number, CultureInfo.CurrentCulture, out var amount))
        {
            ShowError("Enter a payment amount.");
            return;
        }

        // Captured before the await so the payment stays with the sale chosen when the command
        // ran.
        var saleSummary = SelectedSale;
        IsBusy = true;
        ShowStatus("Recording payment...");

        try
        {
            // The Value of the chosen option is what gets sent as the method, and a blank
            // reference is sent as null.
            var saleDto = new PaymentDto(
                PaymentMethod.Value, amount,
                string.IsNullOrWhiteSpace(PaymentReference) ? null : PaymentReference.Trim());
            var result = await _salesApi.AddPaymentAsync(saleSummary.Id, saleDto);

            PaymentAmountText = "";
            PaymentReference = "";
            IsBusy = false;

            await LoadAsync();
            // Balance and number come from the API's reply, not from the reloaded list.
            ShowStatus($"Payment recorded on sale #{result.Number}. Remaining on that sale: K {result.Balance:N2}.");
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

    private void SetEditing(CustomerDto? customer)
    {
        _editingCustomer = customer;
        // These three properties derive from _editingCustomer, so the view is told that each has
        // changed.
        OnPropertyChanged(nameof(IsEditing));
        OnPropertyChanged(nameof(FormTitle));
        OnPropertyChanged(nameof(SaveButtonText));
    }
}
