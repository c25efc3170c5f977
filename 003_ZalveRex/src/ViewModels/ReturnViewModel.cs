using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using ZalveRex.Commands;
using ZalveRex.Services;

namespace ZalveRex.ViewModels;

/// <summary>
/// Takes goods back from a sale: what was paid is handed back, the rest comes off what is
/// still owed on it.
/// </summary>
public sealed class ReturnViewModel : ViewModelBase
{
    /// <summary>
    /// Nothing comes back: the value is worked off what the customer owes, or kept for new
    /// goods off this same slip.
    /// </summary>
    public const string Exchange = "Exchange";

    private readonly SalesApiClient _api;

    private ReturnReasonDto? _reason;
    private string _method;
    private string _note = "";
    private string _reference = "";
    private string _managerName = "";

    public ReturnViewModel(SalesApiClient api, ReturnableSaleDto sale)
    {
        _api = api;
        Sale = sale;

        // Lines with nothing left to return are never shown, so a fully returned line cannot be
        // picked again.
        foreach (var line in sale.Lines.Where(l => l.Remaining > 0))
        {
            var row = new ReturnLineRow(line);
            // Any change on a row, quantity or restock, refreshes the total and the refund text.
            row.PropertyChanged += (_, _) => Raise();
            Lines.Add(row);
        }

        // What a shopkeeper does nine times out of ten: hands the money back.
        _method = sale.PaidNet > 0 ? "Cash" : "Account";

        // Fills every row with all that remains on it; each row then prices itself at exactly what
        // is left of the line.
        AllCommand = new RelayCommand(_ => { foreach (var row in Lines) row.QuantityText = row.Remaining.ToString("0.###", CultureInfo.CurrentCulture); });
        SelectMethodCommand = new RelayCommand(p => { if (p is string m) Method = m; });
        // Async void through the command: a failure is caught inside ReturnAsync and shown, not
        // thrown to the caller.
        ReturnCommand = new RelayCommand(async _ => await ReturnAsync());
    }

    /// <summary>
    /// The return has been recorded. <c>true</c> when its value goes towards new goods.
    /// </summary>
    public event Action<ReturnDto, bool>? Completed;

    public ReturnableSaleDto Sale { get; }
    public string Title => $"Return from sale #{Sale.Number}";

    public string SaleText
    {
        get
        {
            // Times come from the sale in UTC and are shown in the till's local time.
            var text = $"Sold {Sale.CreatedAt.ToLocalTime():g}"
                     + (Sale.CustomerName is null ? "" : " to " + Sale.CustomerName)
                     + $". Total K {Sale.Total:N2}"
                     + (Sale.Returned > 0 ? $", K {Sale.Returned:N2} already returned" : "")
                     + (Sale.Balance > 0 ? $", K {Sale.Balance:N2} still owed." : ".");
            return text;
        }
    }

    public IReadOnlyList<ReturnReasonDto> Reasons => Sale.Reasons;

    public ReturnReasonDto? Reason
    {
        get => _reason;
        set => SetField(ref _reason, value);
    }

    public string Note
    {
        get => _note;
        set => SetField(ref _note, value ?? "");
    }

    public string Method
    {
        get => _method;
        set
        {
            // Only a real change to the method updates the reference flag and the refund text.
            if (!SetField(ref _method, value)) return;
            OnPropertyChanged(nameof(IsReferenceUseful));
            Raise();
        }
    }

    /// <summary>
    /// Only a card or a phone needs a receipt number worth writing down.
    /// </summary>
    public bool IsReferenceUseful => Method is "MobileMoney" or "Card";

    public string Reference
    {
        get => _reference;
        set => SetField(ref _reference, value ?? "");
    }

    /// <summary>
    /// The value can be taken off what the customer still owes.
    /// </summary>
    public bool CanTakeOffAccount => Sale.Balance > 0;

    public bool CanHandMoneyBack => Sale.PaidNet > 0;

    public decimal Total => Lines.Sum(l => l.Value);
    public string TotalText => $"K {Total:N2}";

    public string RefundText
    {
        get
        {
            // Zero when nothing valid is typed, because rows with bad quantities count as zero.
            if (Total <= 0) return "Choose what is coming back.";

            var refunds = Refunds();
            // Null from Refunds means the value does not fit: with Account, it is more than is
            // owed; otherwise, what is not covered by the payment is more than is owed.
            if (refunds is null)
                return Method != "Account"
                    ? $"Only K {Sale.PaidNet:N2} was paid for this sale."
                    : $"Only K {Sale.Balance:N2} is owed on this sale. Hand the rest back.";

            return string.Join(", ", refunds.Select(r => r.Method == "Account"
                    ? $"K {r.Amount:N2} off what they owe"
                    : Method == Exchange
                        ? $"K {r.Amount:N2} towards new goods"
                        : $"K {r.Amount:N2} back by {PaymentMethods.DisplayName(r.Method).ToLowerInvariant()}"))
                      + ".";
        }
    }

    public bool NeedsApproval => Sale.ApprovalReason is not null;
    public string ApprovalText => Sale.ApprovalReason ?? "";

    public string ManagerName
    {
        get => _managerName;
        set => SetField(ref _managerName, value ?? "");
    }

    /// <summary>
    /// A manager's password, typed in here. Never a bound property.
    /// </summary>
    public string ManagerPassword { private get; set; } = "";

    public ObservableCollection<ReturnLineRow> Lines { get; } = new();

    public ICommand AllCommand { get; }
    public ICommand SelectMethodCommand { get; }
    public ICommand ReturnCommand { get; }

    private void Raise()
    {
        OnPropertyChanged(nameof(Total));
        OnPropertyChanged(nameof(TotalText));
        OnPropertyChanged(nameof(RefundText));
    }

    /// <summary>
    /// How the value is handed back. Null when there is not enough on the slip to
    /// take off, or enough paid to hand back.
    /// </summary>
    private List<RefundDto>? Refunds()
    {
        var total = Total;

        var result = new List<RefundDto>();

        if (Method == "Account")
        {
            // On account the whole value must fit inside the balance, or nothing is taken off at
            // all.
            if (total > Sale.Balance) return null;
            result.Add(new RefundDto("Account", total, null));
            return result;
        }

        // What was paid goes back first; the rest comes off what is still owed.
        var paid = Math.Min(total, Math.Max(0, Sale.PaidNet));
        var toAccount = total - paid;

        // The part not covered by the payment must fit within the balance; past that, the return
        // is refused.
        if (toAccount > Sale.Balance) return null;

        // An exchange is handed back as cash, marked as an exchange.
        var handMethod = Method == Exchange ? "Cash" : Method;
        // The reference is sent only for card or mobile money and only when one was typed; an
        // exchange always carries the Exchange marker.
        var handReference = Method == Exchange ? Exchange
            : IsReferenceUseful && !string.IsNullOrWhiteSpace(Reference) ? Reference.Trim()
            : null;

        // Zero amounts are left out, so a refund list never holds an empty entry.
        if (paid > 0) result.Add(new RefundDto(handMethod, paid, handReference));
        if (toAccount > 0) result.Add(new RefundDto("Account", toAccount, null));

        return result;
    }

    private async Task ReturnAsync()
    {
        // Stops a second press from recording the same return twice while the first is still
        // running.
        if (IsBusy) return;

        // Errors are checked first, since a bad quantity reads as zero and would otherwise look
        // like nothing chosen.
        var invalid = Lines.FirstOrDefault(l => l.Error is not null);
        if (invalid is not null)
        {
            ShowError(invalid.Name + ": " + invalid.Error);
            return;
        }

        var chosen = Lines.Where(l => l.Quantity > 0).ToList();
        if (chosen.Count == 0)
        {
            ShowError("Type how many of each item come back (or press Everything).");
            return;
        }

        if (Reason is null)
        {
            ShowError("Choose why the goods came back.");
            return;
        }

        // Reason code 07 is only accepted with a note.
        if (Reason.Code == "07" && string.IsNullOrWhiteSpace(Note))
        {
            ShowError("Say why in the note.");
            return;
        }

        // Worked out again here because the method or the quantities may have changed since the
        // text was last shown.
        var refunds = Refunds();
        if (refunds is null)
        {
            ShowError(RefundText);
            return;
        }

        // The password is only checked for being empty, not blank, so spaces in it are kept as
        // typed.
        if (NeedsApproval && (string.IsNullOrWhiteSpace(ManagerName) || string.IsNullOrEmpty(ManagerPassword)))
        {
            ShowError("A manager must approve: their user name and password.");
            return;
        }

        IsBusy = true;
        ShowStatus("Recording the return...");
        try
        {
            var result = await _api.CreateReturnAsync(Sale.SaleId, new CreateReturnDto(
                Reason.Code,
                string.IsNullOrWhiteSpace(Note) ? null : Note.Trim(),
                chosen.Select(l => new ReturnLineRequestDto(l.SaleLineId, l.Quantity, l.Restock)).ToList(),
                refunds,
                NeedsApproval ? ManagerName.Trim() : null,
                NeedsApproval ? ManagerPassword : null));

            // Called only after the server accepts the return; the flag tells the caller whether
            // the value goes towards new goods.
            Completed?.Invoke(result, Method == Exchange);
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

/// <summary>
/// One line of the sale on the return screen.
/// </summary>
public sealed class ReturnLineRow : INotifyPropertyChanged
{
    private readonly ReturnableLineDto _line;
    private bool _restock;
    private string _quantityText = "";

    public ReturnLineRow(ReturnableLineDto line)
    {
        _line = line;
        // Goods go back into stock by default; services never do.
        _restock = !line.IsService;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public Guid SaleLineId => _line.SaleLineId;
    public string Name => _line.ProductName;
    public decimal Sold => _line.Sold;
    public decimal Remaining => _line.Remaining;
    public bool IsService => _line.IsService;

    /// <summary>
    /// A service is work that was done: there is nothing to put back in the stock.
    /// </summary>
    public bool CanRestock => !_line.IsService;

    public string SoldText => _line.Returned > 0
        ? $"{_line.Sold:0.###} ({_line.Returned:0.###} back)"
        : _line.Sold.ToString("0.###", CultureInfo.CurrentCulture);

    public string QuantityText
    {
        get => _quantityText;
        set
        {
            _quantityText = value ?? "";
            Changed(nameof(QuantityText));
            Changed(nameof(Quantity));
            Changed(nameof(Value));
            Changed(nameof(ValueText));
            Changed(nameof(Error));
        }
    }

    public bool Restock
    {
        get => _restock;
        set
        {
            _restock = value;
            Changed(nameof(Restock));
        }
    }

    /// <summary>
    /// Anything unparsable, zero, negative or over what remains counts as zero, so it adds nothing
    /// to the total.
    /// </summary>
    public decimal Quantity => decimal.TryParse(QuantityText, NumberStyles.Number, CultureInfo.CurrentCulture, out var v)
                               && v > 0 && v <= Remaining
        ? v
        : 0;

    public string? Error
    {
        get
        {
            // An empty box is no error: the line is simply not coming back.
            if (QuantityText.Trim().Length == 0) return null;

            if (!decimal.TryParse(QuantityText, NumberStyles.Number, CultureInfo.CurrentCulture, out var v) || v < 0)
                return "type a number";
            if (v > Remaining)
                return $"only {Remaining:0.###} can come back";
            // Quantities are kept to three decimals, the same as they are shown.
            return decimal.Round(v, 3) != v ? "at most 3 decimals" : null;
        }
    }

    /// <summary>
    /// The value of the units coming back: returning all that remains takes what rounding
    /// left over, so that the whole line comes back exactly.
    /// </summary>
    public decimal Value
    {
        get
        {
            var qty = Quantity;
            if (qty <= 0) return 0;
            // For example, a K 100 line of 3 sold is K 33.33 for one; the last unit takes whatever
            // the earlier returns left, so the amounts add up to exactly 100.
            return qty == Remaining
                ? _line.LineTotal - _line.ReturnedValue
                : decimal.Round(_line.LineTotal * qty / _line.Sold, 2, MidpointRounding.AwayFromZero);
        }
    }

    public string ValueText => Value > 0 ? $"K {Value:N2}" : "";

    private void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
