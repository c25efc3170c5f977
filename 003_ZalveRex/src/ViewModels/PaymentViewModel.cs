using System.Collections.ObjectModel;
using System.Windows.Input;
using ZalveRex.Commands;
using ZalveRex.Services;

namespace ZalveRex.ViewModels;

/// <summary>
/// The payment step of a sale: one or more payments toward the total, then complete.
///
/// A payment is a method, an amount, and optionally the transaction ID or receipt number to prove it
/// was paid. Credit is deliberate, not the default: it is only reachable
/// by choosing a customer and pressing "On account". Completing stays disabled until
/// every kwacha is paid or deliberately put on the customer's account.
/// </summary>
public sealed partial class PaymentViewModel : ViewModelBase
{
    /// <summary>
    /// Gets the customer id (null for walk-in) and the payments to send, and returns the saved
    /// sale; it may throw, which CompleteAsync shows as an error.
    /// </summary>
    private readonly Func<Guid?, IReadOnlyList<PaymentDto>, Task<SaleDto>> _completeSale;

    /// <summary>Fires with the completed sale, so the window can hand it to the receipt.</summary>
    public event Action<SaleDto>? Completed;

    public PaymentViewModel(decimal total,
        IEnumerable<CustomerOption> customers,
        CustomerOption selectedCustomer,
        Func<Guid?, IReadOnlyList<PaymentDto>, Task<SaleDto>> completeSale,
        IEnumerable<PendingPayment>? alreadyPaid = null)
    {
        Total = total;
        _completeSale = completeSale;
        // Payments carried in, such as a deposit, count toward Paid from the start, so Remaining
        // already leaves them out.
        foreach (var c in alreadyPaid ?? [])
            Payments.Add(c);
        foreach (var c in customers) CustomerOptions.Add(c);
        // A selected customer not in the list falls back to walk-in, so Customer is never null and
        // never points outside CustomerOptions.
        _customer = CustomerOptions.FirstOrDefault(c => c == selectedCustomer) ?? CustomerOption.WalkIn;

        SelectMethodCommand = new RelayCommand(p => { if (p is string m) SelectMethod(m); });
        KeyCommand = new RelayCommand(p => { if (p is string k) AmountText += k; });
        BackspaceCommand = new RelayCommand(_ => { if (AmountText.Length > 0) AmountText = AmountText[..^1]; });
        ClearCommand = new RelayCommand(_ => AmountText = "");
        // Uses the current culture because AddPayment parses with it; with an invariant format, a
        // comma-decimal culture would misread "150.50".
        ExactCommand = new RelayCommand(_ => AmountText = Remaining.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture));
        AddNoteCommand = new RelayCommand(p => { if (p is decimal n) AddNote(n); });
        AddPaymentCommand = new RelayCommand(_ => AddPayment());
        RemovePaymentCommand = new RelayCommand(p =>
        {
            if (p is not PendingPayment row) return;
            if (row.IsDeposit) { ShowError("The deposit was already paid and can't be removed."); return; }
            // A mobile money payment that went through is the customer's money taken, the moment they
            // approved it: removing it here would not refund them but sell the goods for free.
            if (row.MobileMoneyRequestId is not null)
            {
                ShowError("This mobile money payment went through: the customer has paid. Complete the sale with it (or refund the customer from the Flutterwave dashboard).");
                return;
            }
            Payments.Remove(row);
            Raise();
        });
        CompleteCommand = new RelayCommand(async _ => await CompleteAsync());
        RequestMobileMoneyCommand = new RelayCommand(async _ => await RequestMobileMoneyAsync());
        StopWaitingCommand = new RelayCommand(_ => StopWaiting());
        TypeReferenceInsteadCommand = new RelayCommand(_ => { _typeReference = !_typeReference; RaiseMobileMoney(); });
        SetLayoutCommand = new RelayCommand(p => { if (p is string l) Layout = l; });
        // A quick amount is always cash and added at once; AddPayment charges only what is due, so
        // a K 200 note on K 163 leaves K 37 change.
        QuickAmountCommand = new RelayCommand(p => { if (p is not decimal a) return; Method = "Cash"; AmountText = a.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture); AddPayment(); });
    }

    /// <summary>How the payment step is laid out (tiles, quick cash or split); remembered per user.</summary>
    public string Layout { get => _layout; set { if (!SetField(ref _layout, value)) return; PaymentLayouts.Save(AuthSession.CurrentUserId, value); OnPropertyChanged(nameof(IsTiles)); OnPropertyChanged(nameof(IsQuickCash)); OnPropertyChanged(nameof(IsSplit)); } }
    public bool IsTiles => Layout == "Tiles";
    public bool IsQuickCash => Layout == "QuickCash";
    public bool IsSplit => Layout == "Split";
    public ICommand SetLayoutCommand { get; }
    public ICommand QuickAmountCommand { get; }

    /// <summary>
    /// The starting layout is read once per view model, for the user signed in at that moment.
    /// </summary>
    private string _layout = PaymentLayouts.For(AuthSession.CurrentUserId);

    public decimal Total { get; }

    /// <summary>The payments taken so far.</summary>
    public ObservableCollection<PendingPayment> Payments { get; } = new();

    public ObservableCollection<CustomerOption> CustomerOptions { get; } = new();

    public ICommand SelectMethodCommand { get; }
    public ICommand KeyCommand { get; }
    public ICommand BackspaceCommand { get; }
    public ICommand ClearCommand { get; }
    public ICommand ExactCommand { get; }
    public ICommand AddNoteCommand { get; }
    public ICommand AddPaymentCommand { get; }
    public ICommand RemovePaymentCommand { get; }
    public ICommand CompleteCommand { get; }

    private string _method = "Cash";
    /// <summary>Carries the payment method, as DTOs do (see <see cref="PaymentMethods"/>).</summary>
    public string Method
    {
        get => _method;
        set
        {
            if (!SetField(ref _method, value)) return;
            OnPropertyChanged(nameof(MethodDisplay));
            OnPropertyChanged(nameof(IsReferenceUseful));
            OnPropertyChanged(nameof(IsCash));
            OnPropertyChanged(nameof(IsMobileMoney));
            OnPropertyChanged(nameof(IsCard));
            OnPropertyChanged(nameof(AddText));
            RaiseMobileMoney();
        }
    }

    /// <summary>What the method is called on screen.</summary>
    public string MethodDisplay => PaymentMethods.DisplayName(Method);
    public bool IsReferenceUseful => Method != "Cash";

    private string _amountText = "";
    public string AmountText
    {
        get => _amountText;
        set { if (SetField(ref _amountText, value)) { OnPropertyChanged(nameof(CompleteText)); OnPropertyChanged(nameof(AddText)); OnPropertyChanged(nameof(RequestButtonText)); } }
    }

    private string _reference = "";
    /// <summary>Transaction ID or receipt number; optional.</summary>
    public string Reference { get => _reference; set => SetField(ref _reference, value); }

    private CustomerOption _customer;
    public CustomerOption Customer
    {
        get => _customer;
        set
        {
            // Null becomes walk-in, so the rest of the class can read Customer.Id without a null
            // check.
            if (!SetField(ref _customer, value ?? CustomerOption.WalkIn)) return;
            if (Customer.Id is null)
            {
                // Credit goes to a known customer's account. Payments already added on account would
                // otherwise be sent with no customer and the sale refused; so they are taken back.
                foreach (var p in Payments.Where(p => p.Method == "Account").ToList())
                    Payments.Remove(p);
                // Leaves no Account method selected that the next AddPayment would turn away.
                if (Method == "Account") Method = "Cash";
                Raise();
            }
            OnPropertyChanged(nameof(CanUseAccount));
            OnPropertyChanged(nameof(AccountButtonText));
            OnPropertyChanged(nameof(CreditNotice));
        }
    }

    /// <summary>The button turns into a warning when the business doesn't sell on credit.</summary>
    public string AccountButtonText => BusinessRules.CustomerCreditAllowed
        ? (Customer.Id is null ? "On account (choose customer)" : "On account")
        : "On account (no credit)";

    /// <summary>How much has been put on account.</summary>
    public decimal OnAccount => Payments.Where(p => p.Method == "Account").Sum(p => p.Amount);

    /// <summary>Credit can go on an account: the business sells on credit and a customer is chosen.</summary>
    public bool CanUseAccount => BusinessRules.CustomerCreditAllowed && Customer.Id is not null;

    /// <summary>Total payment amounts so far.</summary>
    public decimal Paid => Payments.Sum(p => p.Amount);

    /// <summary>What is still owing; the sale can only complete when this is zero.</summary>
    public decimal Remaining => Math.Max(0, Total - Paid);

    /// <summary>Change owed back: cash tendered over cash paid.</summary>
    public decimal Change => Payments.Where(p => p.Method == "Cash").Sum(p => p.Tendered - p.Amount);

    public string CreditNotice =>
        OnAccount > 0
            ? $"K {OnAccount:N2} goes on {Customer.Name}'s account." + (Remaining > 0 ? $" K {Remaining:N2} still due." : "")
            : Remaining > 0
                // The wording depends on whether this business sells on credit at all (Settings → Business).
                ? (BusinessRules.CustomerCreditAllowed
                    ? (Customer.Id is null
                        ? $"K {Remaining:N2} still due. Add a payment, or choose a customer and use On account."
                        : $"K {Remaining:N2} still due. Add a payment, or press On account to put it on {Customer.Name}'s account.")
                    : $"K {Remaining:N2} still due. This shop doesn't sell on credit: take the full amount.")
                : "";

    // --- selection helpers ---

    private void SelectMethod(string method)
    {
        if (method == "Account" && !BusinessRules.CustomerCreditAllowed)
        {
            ShowError("This shop doesn't sell on credit (Settings → Business).");
            return;
        }
        if (method == "Account" && Customer.Id is null)
        {
            ShowError("Choose the customer first: only a known customer can buy on account.");
            return;
        }
        Method = method;
        // Choosing the method replaces the prompt "Choose a payment method" (and the message of a
        // failed attempt, which read as that prompt still waiting for a choice); it is not kept.
        ShowStatus("");
        // Only with an empty amount box, so a typed part amount is not replaced by the whole rest.
        if (method == "Account" && AmountText.Length == 0 && Remaining > 0)
        {
            // Putting the rest on the account is one press, not a number to type first.
            AmountText = Remaining.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture);
            AddPayment();
            // Goes back to cash so the next key press is not put on account by accident.
            Method = "Cash";
        }
    }

    private void AddNote(decimal note)
    {
        Method = "Cash";
        // A failed parse leaves current at 0, so a note pressed on an unreadable box starts from
        // the note alone.
        decimal.TryParse(AmountText, System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.CurrentCulture, out var current);
        AmountText = (current + note).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
    }

    private void AddPayment()
    {
        // The Round check turns away more than two decimals: 150.505 is refused, 150.50 is
        // accepted.
        if (!decimal.TryParse(AmountText, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.CurrentCulture, out var tendered)
            || tendered <= 0 || decimal.Round(tendered, 2) != tendered)
        { ShowError("Enter an amount, e.g. 150 or 150.50."); return; }
        // Stops a further payment once the total is covered, so Paid never grows past Total
        // through here.
        if (Remaining <= 0) { ShowError("Nothing left to pay."); return; }

        decimal amount;
        if (Method == "Cash")
        {
            // Extra cash is change; only what is still due is charged.
            amount = Math.Min(tendered, Remaining);
        }
        else
        {
            if (Method == "Account" && Customer.Id is null)
            { ShowError("Choose the customer first: only a known customer can buy on account."); return; }
            // With a mobile money connection, the request button takes the payment, not a typed amount.
            if (ShowsMobileMoneyRequest)
            { ShowError("Send the payment request to the customer's phone (or choose \"Type a transaction ID instead\")."); return; }
            // Card and mobile money take exactly what is due: taking more would need change handed back
            // from a card terminal or mobile money account, which is not how either works.
            if (tendered > Remaining)
            { ShowError($"{MethodDisplay} can't be more than the K {Remaining:N2} due."); return; }
            amount = tendered;
        }

        var reference = string.IsNullOrWhiteSpace(Reference) ? null : Reference.Trim();
        // Tendered is kept beside the amount so Change can give back cash over the amount due: 200
        // tendered on 163 due is stored as 163/200, change 37.
        Payments.Add(new PendingPayment(Method, amount, reference, tendered));
        AmountText = "";
        Reference = "";
        // An earlier message must not linger past this payment.
        ShowStatus("");
        Raise();
    }

    private async Task CompleteAsync()
    {
        if (IsBusy) return;
        if (AmountText.Length > 0)
        {
            // A half-typed amount is added rather than ignored.
            AddPayment();
            // If the half-typed amount is turned down, the sale is not completed on the payments
            // before it.
            if (HasError) return;
        }
        // Checked after the typed amount is added, so an exact last payment completes in one
        // press.
        if (Remaining > 0)
        {
            ShowError(CreditNotice);
            return;
        }

        // IsBusy is set before the await and checked at the start, so a double press does not
        // complete the sale twice.
        IsBusy = true;
        ShowStatus("Completing sale...");
        try
        {
            // Account rows are not sent as payments; the unpaid part goes on the account with the
            // customer id, and the check above keeps that id for known customers only.
            var sale = await _completeSale(Customer.Id,
                Payments.Where(p => p.Method != "Account")
                    .Select(p => new PaymentDto(p.Method, p.Amount, p.Reference,
                        p.IsDeposit ? true : null, p.MobileMoneyRequestId))
                    .ToList());
            Completed?.Invoke(sale);
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
        finally { IsBusy = false; }
    }

    // --- mobile money: the payment is requested on the customer's phone, where they approve it with their PIN.

    /// <summary>The mobile money API (test or live), when one is connected. Null leaves the old behaviour.</summary>
    public MobileMoneyApiClient? MobileMoney { get; init; }

    /// <summary>Whether that connection is in test mode.</summary>
    public bool MobileMoneyIsTest { get; init; }

    /// <summary>Whether that connection is a practice sandbox, where no real money moves.</summary>
    public bool MobileMoneyIsPractice { get; init; }

    /// <summary>The text next to the Mobile Money tile, so nobody confuses a practice charge with a real one.</summary>
    public string MobileMoneyBadge => MobileMoneyIsPractice
        ? "PRACTICE: 0971111111 pays, 0975555555 has no money"
        : "TEST MODE";

    /// <summary>Whether the ask-the-customer panel shows for mobile money (a connection exists, no manual reference).</summary>
    public bool ShowsMobileMoneyRequest => IsMobileMoney && MobileMoney is not null && !_typeReference;

    /// <summary>Whether the reference box shows: card always, mobile money only when there is no API, or staff chose to type instead.</summary>
    public bool ShowsReferenceBox => IsReferenceUseful && !ShowsMobileMoneyRequest;

    /// <summary>Whether the link back to the request shows (only when staff chose to type instead).</summary>
    public bool CanSwitchToRequest => IsMobileMoney && MobileMoney is not null && _typeReference;

    private bool _typeReference;

    private string _customerPhone = "";
    /// <summary>The customer's mobile money number, as they say it.</summary>
    public string CustomerPhone
    {
        get => _customerPhone;
        set { if (SetField(ref _customerPhone, value ?? "")) { OnPropertyChanged(nameof(PhoneNetworkText)); OnPropertyChanged(nameof(RequestButtonText)); } }
    }

    /// <summary>The network the number belongs to, so a wrong '260' vs '0' mix-up shows before the request is sent.</summary>
    public string PhoneNetworkText
    {
        get
        {
            var digits = new string(CustomerPhone.Where(char.IsDigit).ToArray());
            if (digits.StartsWith("260")) digits = "0" + digits[3..];
            // Nine digits is a number without its leading 0, so 0971234567, 971234567 and
            // 260971234567 all come out with the network digit at index 2.
            if (digits.Length == 9) digits = "0" + digits;
            return digits.Length < 3 ? ""
                : digits[2] switch { '6' => "MTN", '7' => "Airtel", '5' => "Zamtel", _ => "" };
        }
    }

    /// <summary>What the request button sends, in the words the cashier says ('Ask for K150 on the customer's phone').</summary>
    public string RequestButtonText
    {
        get
        {
            var amount = RequestAmount();
            return amount is null ? "Ask on the customer's phone" : $"Ask for K {amount.Value:N2} on the customer's phone";
        }
    }

    private bool _isWaitingForPin;
    /// <summary>A request is out and the customer's phone has the prompt: the panel shows the wait.</summary>
    public bool IsWaitingForPin
    {
        get => _isWaitingForPin;
        private set { if (SetField(ref _isWaitingForPin, value)) OnPropertyChanged(nameof(IsNotWaitingForPin)); }
    }

    /// <summary>Inverse of <see cref="IsWaitingForPin"/>, driving the visibility of the other panels.</summary>
    public bool IsNotWaitingForPin => !IsWaitingForPin;

    private string _mobileMoneyText = "";
    public string MobileMoneyText { get => _mobileMoneyText; private set => SetField(ref _mobileMoneyText, value); }

    public ICommand RequestMobileMoneyCommand { get; }
    public ICommand StopWaitingCommand { get; }
    public ICommand TypeReferenceInsteadCommand { get; }

    private void RaiseMobileMoney()
    {
        OnPropertyChanged(nameof(ShowsMobileMoneyRequest));
        OnPropertyChanged(nameof(ShowsReferenceBox));
        OnPropertyChanged(nameof(CanSwitchToRequest));
        OnPropertyChanged(nameof(RequestButtonText));
    }

    /// <summary>What the request asks for: the typed amount, or the whole rest when the amount box is empty. Null = nothing to ask.</summary>
    private decimal? RequestAmount()
    {
        if (AmountText.Length == 0)
            return Remaining > 0 ? Remaining : null;
        if (!decimal.TryParse(AmountText, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.CurrentCulture, out var typed) || typed <= 0)
            return null;
        return typed;
    }

    private async Task RequestMobileMoneyAsync()
    {
        // Only one request runs at a time; _waiting belongs to that request.
        if (IsWaitingForPin || MobileMoney is null) return;

        var phone = CustomerPhone.Trim();
        // Only digits are counted, so spaces and dashes in the number are allowed.
        var digits = phone.Count(char.IsDigit);
        // '260971234567', '260-97-123-4567', '0971234567' and '971234567' are all right.
        if (digits is not (10 or 12 or 9))
        { ShowError("Type the customer's mobile money number, e.g. 0971234567."); return; }

        // The request goes for exactly what is still due, or the typed amount when one payment is a part-payment.
        if (RequestAmount() is not decimal amount || decimal.Round(amount, 2) != amount)
        {
            ShowError($"Enter the amount, e.g. 150 or 150.50 (empty = what is still due).");
            return;
        }
        // Checked here as well as in AddPayment because this path adds the payment itself and
        // never goes through AddPayment.
        if (amount > Remaining)
        {
            ShowError($"Mobile money can't be more than the K {Remaining:N2} due.");
            return;
        }

        // Made before the first await, so Stop waiting can cut the poll short from the first delay
        // on.
        _waiting = new CancellationTokenSource();
        var stop = _waiting.Token;
        IsWaitingForPin = true;
        ShowStatus("");
        MobileMoneyText = $"Sending the request to {phone}...";

        try
        {
            var request = await MobileMoney.StartAsync(phone, amount);
            var started = DateTime.Now;
            // Polls every three seconds for as long as the request is pending; there is no time
            // limit, and after three minutes only the wording changes.
            while (request.IsPending && !stop.IsCancellationRequested)
            {
                var waited = DateTime.Now - started;
                MobileMoneyText = waited < TimeSpan.FromMinutes(3)
                    ? $"Waiting for {request.Phone} ({request.Network}) to enter their PIN...  {waited:m\\:ss}"
                    : $"Still no answer after {waited:m\\:ss}. The prompt may not have reached the phone: "
                      + "stop waiting, then try again or use another way to pay.";
                try { await Task.Delay(TimeSpan.FromSeconds(3), stop); }
                catch (OperationCanceledException) { break; }
                // A failed poll keeps the last state and tries again at the next turn instead of
                // ending the wait.
                try { request = await MobileMoney.GetAsync(request.Id); } catch { /* keep the last known state */ }
            }

            // Pending here means the staff stopped waiting; the cancel result then takes the place
            // of request, so a payment that went through just in time is still recorded below.
            if (request.IsPending)
            {
                // Stop waiting does not leave a payment running in the customer's phone.
                request = await MobileMoney.CancelAsync(request.Id);
            }

            if (request.IsSuccessful)
            {
                // The amount is taken from the provider's result, not the typed one, and the
                // request id is kept so the row can't be removed and is sent with the sale.
                Payments.Add(new PendingPayment("MobileMoney", request.Amount,
                    request.ProviderReference, request.Amount,
                    MobileMoneyRequestId: request.Id));
                AmountText = "";
                CustomerPhone = "";
                ShowStatus($"Paid: K {request.Amount:N2} from {request.Phone}."
                    + (request.Message is null ? "" : " " + request.Message)
                    // Say it where the cashier is looking, so nobody reads a test charge as a real one.
                    + (request.IsPractice ? " (Practice: no real money.)" : request.IsTestMode ? " (Test mode: no real money.)" : ""));
                Raise();
                return;
            }

            // Any status other than Failed that ends here, such as a stopped wait, is shown as a
            // status and not an error.
            if (request.Status == "Failed")
                ShowError("Not paid: " + (request.Message ?? "the customer did not approve the payment."));
            else
                ShowStatus("Stopped waiting. If the customer approves it later, asking the same number for the same amount uses that payment instead of charging again.");
        }
        catch (Exception ex) { ShowError(Describe(ex)); }
        finally
        {
            // Runs on every way out, errors included, so the panel never stays stuck on waiting.
            IsWaitingForPin = false;
            MobileMoneyText = "";
            _waiting = null;
        }
    }

    private CancellationTokenSource? _waiting;

    public void StopWaiting() => _waiting?.Cancel();

    /// <summary>
    /// Every value worked out from Payments or AmountText is raised here; a new property of that
    /// kind must be added to this list or the view goes stale.
    /// </summary>
    private void Raise()
    {
        OnPropertyChanged(nameof(Paid));
        OnPropertyChanged(nameof(Remaining));
        OnPropertyChanged(nameof(Change));
        OnPropertyChanged(nameof(OnAccount));
        OnPropertyChanged(nameof(CreditNotice));
        OnPropertyChanged(nameof(HasChange));
        OnPropertyChanged(nameof(IsPaidUp));
        OnPropertyChanged(nameof(HasRemaining));
        OnPropertyChanged(nameof(HasPayments));
        OnPropertyChanged(nameof(RestText));
        OnPropertyChanged(nameof(QuickAmounts));
        OnPropertyChanged(nameof(CompleteText));
        OnPropertyChanged(nameof(RequestButtonText));
    }

    public bool IsCash => Method == "Cash";
    public bool IsMobileMoney => Method == "MobileMoney";
    public bool IsCard => Method == "Card";
    public bool HasChange => Change > 0;
    public bool IsPaidUp => Remaining <= 0;
    public bool HasRemaining => Remaining > 0;
    public bool HasPayments => Payments.Count > 0;
    public string RestText => $"Rest: K {Remaining:N2}";

    public IReadOnlyList<QuickAmount> QuickAmounts
    {
        get
        {
            if (Remaining <= 0) return Array.Empty<QuickAmount>();
            var found = new SortedSet<decimal>();
            foreach (var n in new decimal[] { 10, 20, 50, 100, 200, 500, 1000 })
            {
                // Rounds up to each note size: on K 163 it gives 170, 200, 500 and 1000, and the
                // lowest four are kept.
                var a = Math.Ceiling(Remaining / n) * n;
                // An exact match is left out, because it would give no change and Exact already
                // covers it.
                if (a > Remaining) found.Add(a);
            }
            return found.Take(4).Select(a => new QuickAmount(a, $"K {a:N0}", $"change K {a - Remaining:N2}")).ToList();
        }
    }
    public string CompleteText => Remaining <= 0 || AmountText.Length > 0 ? "Complete sale" : $"Complete sale · K {Remaining:N2} to pay";
    public string AddText => decimal.TryParse(AmountText, System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.CurrentCulture, out var n) && n > 0
        ? $"Add K {n:N2} {MethodDisplay.ToLowerInvariant()}"
        : "Add " + MethodDisplay.ToLowerInvariant();
}
