using ZalveRex.Services;

namespace ZalveRex.ViewModels;

/// <summary>A payment method, either one of the always-on built-ins or one configured for this business.</summary>
public sealed record PaymentMethodOption(string Value, string DisplayName);

/// <summary>
/// Tendered above Amount is shown on the line as the cash handed over; the surplus is not part of
/// Amount.
/// </summary>
public sealed record PendingPayment(string Method, decimal Amount, string Reference, decimal Tendered, bool IsDeposit = false, Guid? MobileMoneyRequestId = null)
{
    public string DisplayText => $"{(IsDeposit ? "Deposit paid earlier, " : "")}{PaymentMethods.DisplayName(Method)}: K {Amount:N2}" + (Tendered > Amount ? $" (tendered K {Tendered:N2})" : "") + (string.IsNullOrEmpty(Reference) ? "" : " ref " + Reference);
}

public sealed record CustomerOption(Guid? Id, string Name)
{
    /// <summary>
    /// A null Id is how the walk-in customer is told apart from saved customers.
    /// </summary>
    public static CustomerOption WalkIn { get; } = new(null, "Select customer (walk-in)");
}

/// <summary>One entry in a pick list: what is handed back, and the text shown and filtered on.</summary>
public sealed record PickListItem(object? Value, string Text);

/// <summary>A choice in a drop-down filter; a null Value means no filter.</summary>
public sealed record FilterOption(string? Value, string Text);

/// <summary>A tax choice for the product form; a null Id means "no tax category".</summary>
public sealed record TaxOption(Guid? Id, string Name)
{
    public static TaxOption None { get; } = new(null, "(none)");
}

/// <summary>A tick box in a list (a day number or an id as its Value).</summary>
public sealed class CheckOption(object value, string text) : Bindable
{
    private bool _isChecked;
    public object Value { get; } = value;
    public string Text { get; } = text;
    public bool IsChecked { get => _isChecked; set => Set(ref _isChecked, value); }
}

/// <summary>A category's print station on the bar setup screen; changed until saved.</summary>
public sealed class StationRow(StationDto station) : Bindable
{
    private string _station = station.Station ?? "";
    private string _saved = station.Station ?? "";

    public Guid CategoryId { get; } = station.CategoryId;
    public string CategoryName { get; } = station.CategoryName;

    public string Station
    {
        get => _station;
        set { Set(ref _station, value ?? ""); Raise(nameof(IsChanged)); }
    }

    /// <summary>The station as last saved.</summary>
    public string Saved
    {
        get => _saved;
        set { Set(ref _saved, value ?? ""); Raise(nameof(IsChanged)); }
    }

    public bool IsChanged => _station != _saved;
}
