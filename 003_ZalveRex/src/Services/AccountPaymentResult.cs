namespace ZalveRex.Services;

/// <summary>
/// The slip for a payment recorded against an account — a customer's or a
/// supplier's. What the slip says — who, how, how much, what exactly it paid
/// off and what is left — is the same for both, so the slip is the same too.
/// </summary>
public sealed record AccountPaymentResult(
    /// <summary>True for a supplier payment, false for a customer payment — so
    /// the slip can say "Supplier payment" rather than "Payment received".</summary>
    bool IsSupplier,

    Guid     PartyId,
    string   PartyName,

    string   Method,
    decimal  Amount,

    /// <summary>Cheque number or supplier reference; null when not given.</summary>
    string?  Reference,

    DateTimeOffset At,
    decimal  BalanceBefore,
    decimal  BalanceAfter,

    /// <summary>What it exactly paid off.</summary>
    IReadOnlyList<AccountAllocation> Allocations)
{
    /// <summary>Built from a payment already recorded by the API.</summary>
    public static AccountPaymentResult From(CustomerPaymentResultDto r) => new(
        IsSupplier:     false,
        PartyId:        r.CustomerId,
        PartyName:      r.CustomerName,
        Method:         r.Method,
        Amount:         r.Amount,
        Reference:      r.Reference,
        At:             r.ReceivedAt,
        BalanceBefore:  r.BalanceBefore,
        BalanceAfter:   r.BalanceAfter,
        Allocations:    r.Allocations.Select(a => new AccountAllocation(a.SaleNumber, a.Amount, a.BalanceAfter)).ToList());

    /// <summary>
    /// The supplier slip keys its allocations by purchase number where the customer slip uses the
    /// sale number; both land in the same Number field, so readers of Allocations see no
    /// difference.
    /// </summary>
    public static AccountPaymentResult From(SupplierPaymentResultDto r) => new(
        IsSupplier:     true,
        PartyId:        r.SupplierId,
        PartyName:      r.SupplierName,
        Method:         r.Method,
        Amount:         r.Amount,
        Reference:      r.Reference,
        At:             r.PaidAt,
        BalanceBefore:  r.BalanceBefore,
        BalanceAfter:   r.BalanceAfter,
        Allocations:    r.Allocations.Select(a => new AccountAllocation(a.PurchaseNumber, a.Amount, a.BalanceAfter)).ToList());
}

/// <summary>How much of a payment one bill took.</summary>
public sealed record AccountAllocation(long Number, decimal Amount, decimal BalanceAfter);
