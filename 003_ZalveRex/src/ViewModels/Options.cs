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
