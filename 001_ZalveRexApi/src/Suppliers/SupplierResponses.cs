/*
 * Immutable records returned for a supplier payment, pairing the supplier's balance before and
 * after with its allocation lines.
 */
namespace ZalveRex.Api.Suppliers;

/// <summary>
/// Each line names a purchase by both its Guid and its number.
/// </summary>
public sealed record SupplierPaymentAllocationResponse(
    Guid PurchaseId,
    long PurchaseNumber,
    decimal Amount,
    decimal BalanceAfter);

public sealed record SupplierPaymentResponse(
    Guid SupplierId,
    string SupplierName,
    string Method,
    decimal Amount,
    string? Reference,
    DateTimeOffset PaidAt,
    decimal BalanceBefore,
    decimal BalanceAfter,
    IReadOnlyList<SupplierPaymentAllocationResponse> Allocations);
