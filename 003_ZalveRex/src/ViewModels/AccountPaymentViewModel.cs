/*
 * Lets staff settle an account balance by picking a party from a filtered list and typing an
 * amount on a numpad, then records the payment through a delegate. Two factories build it for
 * customers or for suppliers, and each supplies a list loader and a pay call adapted to the shared
 * AccountParty and AccountPaymentResult shapes. LoadAsync fills Parties and restores the
 * selection, and the numpad commands edit AmountText. PayAsync checks the amount against the
 * selected party's balance, works out any change, calls the pay delegate and raises Completed with
 * the result.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using ZalveRex.Commands;
using ZalveRex.Services;

namespace ZalveRex.ViewModels;

/// <summary>
/// Records money that changes hands on an account, rather than over a counter: a customer paying
/// us off (<see cref="IsSupplier"/> = false) or us paying a supplier (it is true). One view model
/// serves both so the two can't drift apart.
/// </summary>
public sealed class AccountPaymentViewModel : ViewModelBase
{
    /// <summary>
    /// Given trimmed search text, or null when the box is blank, returns the matching parties;
    /// LoadAsync does its own filtering and ordering on what comes back.
    /// </summary>
    private readonly Func<string?, Task<IReadOnlyList<AccountParty>>> _loadParties;
    /// <summary>
    /// Takes the party id and the payment and returns the recorded outcome; an exception it throws
    /// is caught in PayAsync and shown as an error.
    /// </summary>
    private readonly Func<Guid, PaymentDto, Task<AccountPaymentResult>> _pay;

    public ObservableCollection<AccountParty> Parties { get; } = new();

    /// <summary>
    /// Private, so the only way to build one is through ForCustomer or ForSupplier, each pairing
    /// IsSupplier with the matching loader and pay call.
    /// </summary>
    private AccountPaymentViewModel(
        bool isSupplier,
        Func<string?, Task<IReadOnlyList<AccountParty>>> loadParties,
        Func<Guid, PaymentDto, Task<AccountPaymentResult>> pay,
        Guid? preselectedId)
    {
        IsSupplier = isSupplier;
        _loadParties = loadParties;
        _pay = pay;
        PreselectedId = preselectedId;

        // Command parameters arrive from the view as objects; a parameter of the wrong type is
        // ignored rather than thrown on.
        SelectMethodCommand = new RelayCommand(p => { if (p is string m) Method = m; });
        KeyCommand = new RelayCommand(p => { if (p is string key) TypeKey(key); });
        AddNoteCommand = new RelayCommand(p =>
        {
            if (p is not decimal note) return;
            Method = PaymentMethods.Cash; // a note is cash
            // An empty or unparseable amount leaves typed at 0, so the note starts a fresh total:
            // with AmountText "12.5" and a 50 note the box becomes "62.5", and with "" it becomes
            // "50".
            decimal.TryParse(AmountText, NumberStyles.Number, CultureInfo.InvariantCulture, out var typed);
            AmountText = (typed + note).ToString("0.##", CultureInfo.InvariantCulture);
        });
        // Removes the last character; on an empty box nothing happens.
        BackspaceCommand = new RelayCommand(_ => { if (AmountText.Length > 0) AmountText = AmountText[..^1]; });
        ClearCommand = new RelayCommand(_ => AmountText = "");
        // Fills in the whole balance with two decimals, e.g. 120 becomes "120.00", which passes
        // the two-decimal check in PayAsync.
        FullAmountCommand = new RelayCommand(_ => { if (Party is not null) AmountText = Party.Balance.ToString("0.00", CultureInfo.InvariantCulture); });

        SearchCommand = new RelayCommand(async _ => await LoadAsync());
        PayCommand = new RelayCommand(async _ => await PayAsync());
    }

    /// <summary>
    /// Customers are mapped with their phone as the contact, and payments go through
    /// ReceivePaymentAsync.
    /// </summary>
    public static AccountPaymentViewModel ForCustomer(CustomersApiClient api, Guid? preselectedId) =>
        new AccountPaymentViewModel(
            false,
            async search => (await api.GetCustomersAsync(search))
                .Select(c => new AccountParty(c.Id, c.Name, c.Phone, c.IsActive, c.Balance))
                .ToList(),
            async (id, payment) => AccountPaymentResult.From(await api.ReceivePaymentAsync(id, payment)),
            preselectedId);

    /// <summary>
    /// Suppliers use ContactNumber as the contact, and payments go through PayAsync on the supplier
    /// client.
    /// </summary>
    public static AccountPaymentViewModel ForSupplier(SuppliersApiClient api, Guid? preselectedId) =>
        new AccountPaymentViewModel(
            true,
            async search => (await api.GetSuppliersAsync(search))
                .Select(s => new AccountParty(s.Id, s.Name, s.ContactNumber, s.IsActive, s.Balance))
                .ToList(),
            async (id, payment) => AccountPaymentResult.From(await api.PayAsync(id, payment)),
            preselectedId);

    public bool IsSupplier { get; }

    /// <summary>The party to select once the list has loaded.</summary>
    public Guid? PreselectedId { get; }

    public string Title => IsSupplier ? "Supplier payment" : "Customer payment";

    public string Intro => IsSupplier
        ? "Money we pay a supplier. It pays off our oldest unpaid purchases first."
        : "Money received on account. It pays off the oldest unpaid sales first.";

    public string PartyLabel => IsSupplier ? "Supplier" : "Customer";
    public string OwedLabel => IsSupplier ? "We owe" : "Owed";
    public string PayButtonText => IsSupplier ? "Pay supplier" : "Receive payment";
    public string ShowAllText => IsSupplier ? "Show suppliers we owe nothing" : "Show customers who owe nothing";

    // ------------------------------------------------------------------ the numpad

    public ICommand SelectMethodCommand { get; }
    public ICommand KeyCommand { get; }
    public ICommand AddNoteCommand { get; }
    public ICommand BackspaceCommand { get; }
    public ICommand ClearCommand { get; }
    public ICommand FullAmountCommand { get; }
    public ICommand SearchCommand { get; }
    public ICommand PayCommand { get; }

    // ------------------------------------------------------------------ fields

    private string _searchText = "";
    public string SearchText { get => _searchText; set => SetField(ref _searchText, value); }

    private bool _showAll;
    public bool ShowAll
    {
        get => _showAll;
        // Toggling reloads at once without awaiting; failures are still caught and shown inside
        // LoadAsync.
        set { if (SetField(ref _showAll, value)) _ = LoadAsync(); }
    }

    private AccountParty? _party;
    public AccountParty? Party
    {
        get => _party;
        set
        {
            // Only when SetField reports a change is the owed figure refreshed and the typed
            // amount cleared, so an amount typed for one party is not carried over to another.
            if (!SetField(ref _party, value)) return;
            OnPropertyChanged(nameof(Owed));
            AmountText = "";
        }
    }

    public decimal Owed => Party?.Balance ?? 0m;

    private string _method = PaymentMethods.Cash;
    public string Method
    {
        get => _method;
        set
        {
            if (!SetField(ref _method, value)) return;
            OnPropertyChanged(nameof(MethodDisplay));
            // Both derived properties are computed from Method, so the view is told that they
            // changed too.
            OnPropertyChanged(nameof(IsReferenceUseful));
        }
    }

    public string MethodDisplay => PaymentMethods.DisplayName(Method);

    /// <summary>Cash takes no reference, so the box isn't offered then.</summary>
    public bool IsReferenceUseful => Method != PaymentMethods.Cash;

    private string _amountText = "";
    public string AmountText { get => _amountText; set => SetField(ref _amountText, value); }

    private string _reference = "";
    public string Reference { get => _reference; set => SetField(ref _reference, value); }

    /// <summary>Hands over the payment and, when the tendered amount overpays, the change too.</summary>
    public event Action<AccountPaymentResult, decimal>? Completed;

    public async Task LoadAsync()
    {
        try
        {
            // The current choice wins over the preselected id, so a new search or a ShowAll toggle
            // keeps the party the user already picked.
            var selectedId = Party?.Id ?? PreselectedId;
            var list = await _loadParties(string.IsNullOrWhiteSpace(SearchText) ? null : SearchText.Trim());
            Parties.Clear();
            // Only active parties are listed. Unless ShowAll is on, those owing nothing are
            // hidden, except the selected one, which stays. The largest balance comes first, and
            // ties are ordered by name.
            foreach (var p in list
                .Where(p => p.IsActive && (ShowAll || p.Balance > 0 || p.Id == selectedId))
                .OrderByDescending(p => p.Balance).ThenBy(p => p.Name))
                Parties.Add(p);

            // Picks the same party again from the fresh list, or null if it is no longer there;
            // this goes through the Party setter.
            Party = Parties.FirstOrDefault(p => p.Id == selectedId);
            if (Parties.Count == 0)
                ShowStatus(ShowAll ? "Nothing found." : IsSupplier ? "We owe no supplier anything." : "No customer owes money.");
            else if (Party is null)
                ShowStatus(IsSupplier ? "Choose the supplier to pay." : "Choose the customer who is paying.");
            else
                ShowStatus("");
        }
        catch (Exception ex) { ShowError("Could not load the list. " + Describe(ex)); }
    }

    private void TypeKey(string key)
    {
        if (key == "." && AmountText.Contains('.')) return;       // only one point
        // Example: with "12.3" the point is at index 2 and 4 - 2 = 2, so one more digit is
        // accepted; with "12.34", 5 - 2 = 3 and further keys are dropped.
        var dotAt = AmountText.IndexOf('.');
        if (dotAt >= 0 && AmountText.Length - dotAt > 2) return;  // at most two decimals
        AmountText += key;
    }

    /// <summary>
    /// A customer can hand over more than is owed, for which only cash gives the change. A
    /// supplier is never overpaid.
    /// </summary>
    private async Task PayAsync()
    {
        // Stops a second tap from sending another payment while one is still in progress.
        if (IsBusy) return;

        var party = Party;
        if (party is null)
        {
            ShowError(IsSupplier ? "Choose the supplier to pay." : "Choose the customer who is paying.");
            return;
        }
        // Rejects empty, unparseable, zero and negative amounts, and any with more than two
        // decimals: 1.005 rounds to 1.00, differs from itself, and is refused.
        if (!decimal.TryParse(AmountText, NumberStyles.Number, CultureInfo.InvariantCulture, out var tendered)
            || tendered <= 0 || decimal.Round(tendered, 2) != tendered)
        {
            ShowError("Enter an amount, e.g. 150 or 150.50.");
            return;
        }
        // A party with no positive balance can't be paid against, even though ShowAll or an
        // existing selection can keep it listed.
        if (party.Balance <= 0)
        {
            ShowError(IsSupplier ? "We owe " + party.Name + " nothing." : party.Name + " owes nothing.");
            return;
        }

        var paid = tendered;
        var change = 0m;
        // Only a customer paying cash may overpay. With 120 owed and 150 tendered, 120 is recorded
        // and 30 is handed back as change; any other overpayment is refused.
        if (tendered > party.Balance)
        {
            if (IsSupplier || Method != PaymentMethods.Cash)
            {
                ShowError($"{MethodDisplay} can't be more than the K {party.Balance:N2} owed.");
                return;
            }
            paid = party.Balance;
            change = tendered - paid;
        }

        // A reference is sent only for non-cash methods and only when something other than
        // whitespace was typed; otherwise null is sent.
        var reference = IsReferenceUseful && !string.IsNullOrWhiteSpace(Reference) ? Reference.Trim() : null;

        // IsBusy is cleared in finally, so a failed call doesn't leave the screen locked.
        IsBusy = true;
        ShowStatus("Recording payment...");
        try
        {
            var result = await _pay(party.Id, new PaymentDto(Method, paid, reference));
            // Listeners get the server's result and the change to hand back, which stays 0 unless
            // a customer overpaid in cash.
            Completed?.Invoke(result, change);
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
        finally { IsBusy = false; }
    }
}
